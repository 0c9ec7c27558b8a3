/*
 * Holds the ten display strings for the pre-order schedule view: the upcoming list and its empty
 * state, the due and kitchen time lines, the start action, the items toggle, the recall action
 * with its empty message, and the served mark. A static table keyed by lowercase language tag
 * supplies one instance per language. For resolves a tag in three steps: an exact key, then the
 * text before the first hyphen or underscore, then the English entry. Current passes
 * GarvoraLanguage.Current to For on every read, so it reflects a language change without any
 * caching here. Lookups hand back the shared instances from the table and never build new ones;
 * DueAt and RailAt keep a literal {time} token, which this type does not replace.
 */
namespace ValnoRen.Ui;

/// <summary>Сопроводительные подписи плана упреждения. Отсутствующий язык падает на английский, вариант — на базовый тег.</summary>
public sealed record FutureRecallLabels(
    string Upcoming,
    string UpcomingEmpty,
    string DueAt,
    string RailAt,
    string FireNow,
    string RecallView,
    string RecallViewHide,
    string RecallLine,
    string RecallNothing,
    string LineServed)
{
    private static readonly Dictionary<string, FutureRecallLabels> Locales = new()
    {
        ["en"] = new("Upcoming", "No pre-orders waiting", "due {time}", "on the rail at {time}", "Start now", "Items", "Hide items", "Recall item", "Nothing to recall — the items have been served", "served"),
        ["ru"] = new("Будущие", "Предзаказов в ожидании нет", "к {time}", "на кухню в {time}", "Начать сейчас", "Состав", "Скрыть состав", "Вернуть позицию", "Возвращать нечего — позиции уже выданы", "выдано"),
        ["ka"] = new("მომავალი", "მოლოდინში წინასწარი შეკვეთა არ არის", "{time}-ისთვის", "სამზარეულოში {time}-ზე", "ახლავე დაწყება", "შემადგენლობა", "შემადგენლობის დამალვა", "პოზიციის დაბრუნება", "დასაბრუნებელი არაფერია — პოზიციები უკვე გაცემულია", "გაცემულია"),
        ["tr"] = new("Yaklaşan", "Bekleyen ön sipariş yok", "{time} için", "mutfağa {time}", "Şimdi başlat", "İçerik", "İçeriği gizle", "Kalemi geri al", "Geri alınacak bir şey yok — kalemler servis edildi", "servis edildi"),
        ["hy"] = new("Առաջիկա", "Սպասող նախնական պատվերներ չկան", "մինչև {time}", "խոհանոց {time}-ին", "Սկսել հիմա", "Կազմ", "Թաքցնել կազմը", "Վերադարձնել դիրքը", "Վերադարձնելու բան չկա — դիրքերը մատուցված են", "մատուցված"),
        ["zh"] = new("待上线", "没有等待中的预订单", "{time} 前", "{time} 进厨房", "立即开始", "明细", "隐藏明细", "退回单项", "没有可退回的 — 菜品已上桌", "已上桌"),
        ["hi"] = new("आगामी", "कोई प्री-ऑर्डर प्रतीक्षा में नहीं", "{time} तक", "रसोई में {time} पर", "अभी शुरू करें", "आइटम", "आइटम छिपाएँ", "आइटम वापस लें", "वापस लेने को कुछ नहीं — आइटम परोसे जा चुके", "परोसा गया"),
        ["es"] = new("Próximos", "No hay pedidos anticipados en espera", "para las {time}", "a cocina a las {time}", "Empezar ya", "Contenido", "Ocultar contenido", "Recuperar plato", "Nada que recuperar — los platos ya se sirvieron", "servido"),
        ["fr"] = new("À venir", "Aucune précommande en attente", "pour {time}", "en cuisine à {time}", "Lancer maintenant", "Contenu", "Masquer le contenu", "Rappeler l’article", "Rien à rappeler — les articles ont été servis", "servi"),
        ["ar"] = new("القادمة", "لا توجد طلبات مسبقة بالانتظار", "بحلول {time}", "إلى المطبخ في {time}", "ابدأ الآن", "المحتوى", "إخفاء المحتوى", "استرجاع الصنف", "لا شيء للاسترجاع — قُدّمت الأصناف", "قُدّم"),
        ["bn"] = new("আসন্ন", "অপেক্ষমাণ কোনো প্রি-অর্ডার নেই", "{time}-এর মধ্যে", "রান্নাঘরে {time}-এ", "এখনই শুরু", "আইটেম", "আইটেম লুকান", "আইটেম ফেরত", "ফেরানোর কিছু নেই — আইটেম পরিবেশিত", "পরিবেশিত"),
        ["pt"] = new("Próximos", "Nenhuma pré-encomenda em espera", "para as {time}", "para a cozinha às {time}", "Começar agora", "Conteúdo", "Ocultar conteúdo", "Recuperar item", "Nada a recuperar — os itens já foram servidos", "servido"),
        ["id"] = new("Mendatang", "Tidak ada prapesanan yang menunggu", "sebelum {time}", "ke dapur pukul {time}", "Mulai sekarang", "Isi", "Sembunyikan isi", "Tarik kembali item", "Tidak ada yang ditarik kembali — item sudah disajikan", "disajikan"),
        ["ur"] = new("آنے والے", "کوئی پیشگی آرڈر منتظر نہیں", "{time} تک", "باورچی خانے میں {time} پر", "ابھی شروع کریں", "اشیاء", "اشیاء چھپائیں", "آئٹم واپس لیں", "واپس لینے کو کچھ نہیں — اشیاء پیش ہو چکیں", "پیش کیا گیا"),
        ["de"] = new("Geplant", "Keine wartenden Vorbestellungen", "bis {time}", "in die Küche um {time}", "Jetzt starten", "Inhalt", "Inhalt ausblenden", "Position zurückholen", "Nichts zurückzuholen — die Positionen wurden serviert", "serviert"),
        ["ja"] = new("予定", "待機中の予約注文はありません", "{time}まで", "{time}に厨房へ", "今すぐ開始", "内容", "内容を隠す", "品目を戻す", "戻す品目はありません — 提供済みです", "提供済み"),
        ["ko"] = new("예정", "대기 중인 사전 주문 없음", "{time}까지", "{time}에 주방으로", "지금 시작", "구성", "구성 숨기기", "항목 되돌리기", "되돌릴 항목 없음 — 이미 서빙됨", "서빙됨"),
        ["vi"] = new("Sắp tới", "Không có đơn đặt trước đang chờ", "trước {time}", "vào bếp lúc {time}", "Bắt đầu ngay", "Thành phần", "Ẩn thành phần", "Gọi lại món", "Không có gì để gọi lại — món đã được phục vụ", "đã phục vụ"),
        ["it"] = new("In arrivo", "Nessun preordine in attesa", "per le {time}", "in cucina alle {time}", "Inizia ora", "Contenuto", "Nascondi contenuto", "Richiama piatto", "Niente da richiamare — i piatti sono stati serviti", "servito"),
        ["pl"] = new("Nadchodzące", "Brak oczekujących zamówień z wyprzedzeniem", "na {time}", "do kuchni o {time}", "Zacznij teraz", "Skład", "Ukryj skład", "Cofnij pozycję", "Nie ma czego cofnąć — pozycje zostały wydane", "wydano"),
        ["uk"] = new("Майбутні", "Передзамовлень в очікуванні немає", "до {time}", "на кухню о {time}", "Почати зараз", "Склад", "Сховати склад", "Повернути позицію", "Нічого повертати — позиції вже видано", "видано"),
        ["fa"] = new("آینده", "هیچ پیش\u200Cسفارشی در انتظار نیست", "تا {time}", "به آشپزخانه در {time}", "همین حالا شروع کن", "اقلام", "پنهان کردن اقلام", "بازگرداندن قلم", "چیزی برای بازگرداندن نیست — اقلام سرو شده\u200Cاند", "سرو شد"),
        ["he"] = new("עתידיות", "אין הזמנות מוקדמות בהמתנה", "עד {time}", "למטבח ב-{time}", "התחל עכשיו", "פריטים", "הסתרת פריטים", "החזרת פריט", "אין מה להחזיר — הפריטים כבר הוגשו", "הוגש"),
        ["az"] = new("Gələcək", "Gözləyən ön sifariş yoxdur", "{time}-a qədər", "mətbəxə {time}-da", "İndi başla", "Tərkib", "Tərkibi gizlət", "Mövqeyi qaytar", "Qaytarılacaq bir şey yoxdur — mövqelər artıq verilib", "verilib"),
        ["kk"] = new("Алдағы", "Күтудегі алдын ала тапсырыс жоқ", "{time} дейін", "асүйге {time}", "Қазір бастау", "Құрамы", "Құрамын жасыру", "Позицияны қайтару", "Қайтаратын ештеңе жоқ — позициялар берілді", "берілді"),
        ["uz"] = new("Kelgusi", "Kutilayotgan oldindan buyurtma yo‘q", "{time} gacha", "oshxonaga {time} da", "Hozir boshlash", "Tarkib", "Tarkibni yashirish", "Pozitsiyani qaytarish", "Qaytariladigan narsa yo‘q — pozitsiyalar berilgan", "berildi"),
        ["ab"] = new("Иааиуа", "Ишьҭоу ажәалагаразы аҿаҵа ыҟаӡам", "{time} рзы", "ашәарыцаҩ {time} рзы", "Уажәы иалагатәуп", "Ахәҭақәа", "Ахәҭақәа аҵәахра", "Апозициа архынҳәра", "Ирхынҳәтәу ыҟам — апозициақәа ҭиуп", "ҭиуп"),
        ["sq"] = new("Të ardhshme", "Asnjë porosi paraprake në pritje", "deri {time}", "në kuzhinë në {time}", "Fillo tani", "Përbërja", "Fshih përbërjen", "Kthe artikullin", "S’ka çfarë të kthehet — artikujt janë shërbyer", "shërbyer"),
        ["sr"] = new("Предстојеће", "Нема претпоруџбина на чекању", "до {time}", "у кухињу у {time}", "Почни сада", "Састав", "Сакриј састав", "Врати ставку", "Нема шта да се врати — ставке су послужене", "послужено"),
        ["mk"] = new("Претстојни", "Нема претнарачки на чекање", "до {time}", "во кујна во {time}", "Започни сега", "Состав", "Скриј состав", "Врати ставка", "Нема што да се врати — ставките се послужени", "послужено"),
        ["bg"] = new("Предстоящи", "Няма чакащи предварителни поръчки", "до {time}", "в кухнята в {time}", "Започни сега", "Състав", "Скрий състава", "Върни позицията", "Няма какво да се върне — позициите са сервирани", "сервирано"),
        ["ro"] = new("Viitoare", "Nicio precomandă în așteptare", "până la {time}", "în bucătărie la {time}", "Începe acum", "Conținut", "Ascunde conținutul", "Returnează articolul", "Nimic de returnat — articolele au fost servite", "servit"),
        ["el"] = new("Επερχόμενες", "Καμία προπαραγγελία σε αναμονή", "έως {time}", "στην κουζίνα στις {time}", "Έναρξη τώρα", "Περιεχόμενο", "Απόκρυψη περιεχομένου", "Επιστροφή είδους", "Τίποτα για επιστροφή — τα είδη έχουν σερβιριστεί", "σερβιρίστηκε"),
        ["nl"] = new("Gepland", "Geen voorbestellingen in de wacht", "klaar om {time}", "naar de keuken om {time}", "Nu starten", "Inhoud", "Inhoud verbergen", "Gerecht terughalen", "Niets terug te halen — de gerechten zijn uitgeserveerd", "uitgeserveerd"),
        ["mt"] = new("Li ġejjin", "L-ebda ordni bil-quddiem qed tistenna", "sal-{time}", "fil-kċina fil-{time}", "Ibda issa", "Kontenut", "Aħbi l-kontenut", "Erġa’ lura l-oġġett", "M’hemm xejn x’jintbagħat lura — l-oġġetti ġew servuti", "servut"),
        ["sv"] = new("Kommande", "Inga förbeställningar väntar", "klar {time}", "till köket {time}", "Starta nu", "Innehåll", "Dölj innehåll", "Återkalla rätt", "Inget att återkalla — rätterna är serverade", "serverad"),
        ["no"] = new("Kommende", "Ingen forhåndsbestillinger venter", "klar {time}", "til kjøkkenet {time}", "Start nå", "Innhold", "Skjul innhold", "Hent tilbake rett", "Ingenting å hente tilbake — rettene er servert", "servert"),
        ["da"] = new("Kommende", "Ingen forudbestillinger venter", "klar {time}", "til køkkenet {time}", "Start nu", "Indhold", "Skjul indhold", "Hent ret tilbage", "Intet at hente tilbage — retterne er serveret", "serveret"),
        ["fi"] = new("Tulevat", "Ei odottavia ennakkotilauksia", "valmis {time}", "keittiöön klo {time}", "Aloita nyt", "Sisältö", "Piilota sisältö", "Palauta annos", "Ei palautettavaa — annokset on tarjoiltu", "tarjoiltu"),
        ["cs"] = new("Nadcházející", "Žádné předobjednávky nečekají", "do {time}", "do kuchyně v {time}", "Začít teď", "Obsah", "Skrýt obsah", "Vrátit položku", "Není co vrátit — položky už byly vydány", "vydáno"),
        ["hu"] = new("Közelgő", "Nincs várakozó előrendelés", "{time}-ra", "a konyhára {time}-kor", "Indítás most", "Tartalom", "Tartalom elrejtése", "Tétel visszahívása", "Nincs mit visszahívni — a tételek már kimentek", "kiszolgálva"),
        ["hr"] = new("Nadolazeće", "Nema prednarudžbi na čekanju", "do {time}", "u kuhinju u {time}", "Počni sada", "Sastav", "Sakrij sastav", "Vrati stavku", "Nema se što vratiti — stavke su poslužene", "posluženo"),
        ["lt"] = new("Būsimi", "Laukiančių išankstinių užsakymų nėra", "iki {time}", "į virtuvę {time}", "Pradėti dabar", "Sudėtis", "Slėpti sudėtį", "Grąžinti poziciją", "Nėra ką grąžinti — pozicijos jau patiektos", "patiekta"),
        ["th"] = new("ที่จะมาถึง", "ไม่มีพรีออเดอร์ที่รออยู่", "ภายใน {time}", "เข้าครัวเวลา {time}", "เริ่มเลย", "รายการ", "ซ่อนรายการ", "เรียกคืนรายการ", "ไม่มีอะไรให้เรียกคืน — เสิร์ฟรายการแล้ว", "เสิร์ฟแล้ว"),
        ["ms"] = new("Akan datang", "Tiada prapesanan menunggu", "sebelum {time}", "ke dapur pada {time}", "Mula sekarang", "Kandungan", "Sembunyikan kandungan", "Panggil semula item", "Tiada apa untuk dipanggil semula — item telah dihidangkan", "dihidangkan"),
    };

    /// <summary>Подписи для языка; вариант без перевода сходит на базовый тег, неизвестный — на английский.</summary>
    public static FutureRecallLabels For(string locale)
    {
        // A null locale is treated as "en". An empty string is not null and stays empty; it misses
        // both lookups below and ends at the English entry. ToLowerInvariant is used instead of
        // culture-sensitive lowering, so casing does not depend on the machine's culture, where a
        // Turkish culture for example would turn "I" into a dotless i. Example: "TR" becomes "tr"
        // and matches the Turkish entry directly.
        var key = (locale ?? "en").ToLowerInvariant();
        // Returns the table's instance directly when the whole lowered tag is a key. Because the
        // table holds no regional keys, this succeeds only for bare tags such as "de". It misses
        // for "de-at", which falls through to the base-tag step.
        if (Locales.TryGetValue(key, out var exact)) return exact;
        // Split on either separator returns at least one element for any non-null string, so index
        // 0 always exists. It holds the text before the first hyphen or underscore, or the whole
        // key when neither occurs. Example: "pt-BR" is lowered to "pt-br", misses the exact
        // lookup, and yields "pt". "zh_Hant_TW" is lowered to "zh_hant_tw" and yields "zh". A tag
        // with a leading separator, such as "-en", yields an empty string and so falls to English
        // below.
        var baseTag = key.Split('-', '_')[0];
        // When the base tag is also absent, the English instance is returned, so For never returns
        // null for any input. Example: "xx-YY" becomes "xx-yy", misses the exact lookup, reduces
        // to "xx", misses again, and returns the English labels. A key with no separator that
        // misses the exact lookup reduces to itself, so it is looked up a second time with the
        // same result before falling to English.
        return Locales.TryGetValue(baseTag, out var baseLabels) ? baseLabels : Locales["en"];
    }

    /// <summary>Подписи для текущего языка интерфейса.</summary>
    public static FutureRecallLabels Current => For(Garvora.UI.Localization.GarvoraLanguage.Current);
}
