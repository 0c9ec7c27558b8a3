/*
 * Supplies the fixed wording of the kitchen screen's dish serving card in many languages, with one
 * immutable record instance per language. A static table keyed by lowercase language tags holds
 * all the instances, and each one is built by position from 21 strings through the private helper
 * T. Of turns an incoming locale string into one of those instances: it tries the full tag, then
 * the primary subtag, then English. Unit maps the unit codes pcs, g, kg, ml and l (matched
 * exactly, case-sensitively) to that instance's abbreviations, returns an empty string for null,
 * and passes any other code through unchanged. Texts are returned exactly as stored, so the {n}
 * and {w} markers in some labels are not replaced here.
 */
using System;
using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>
/// Fixed texts for the kitchen screen's dish serving card, one set per language.
/// </summary>
public sealed record KdsServingLabels(
    string Prep,
    string Title,
    string Composition,
    string Gross,
    string Net,
    string ForPortions,
    string Addons,
    string Output,
    string CookingTime,
    string Description,
    string Videos,
    string NoComposition,
    string Loading,
    string Unavailable,
    string ReadOnly,
    string Close,
    string Pcs,
    string G,
    string Kg,
    string Ml,
    string L)
{
    /// <summary>
    /// Every key is a lowercase tag and the comparer is ordinal, so lookups are case-sensitive. Of
    /// lowercases its input before reading the table, so a key added with any uppercase letter
    /// could never be found. The rows use indexer initializers, so a repeated key silently replaces
    /// the earlier row instead of throwing. Each row lists its strings in the record's parameter
    /// order, from Prep through to L; a string out of place lands on the wrong label with no error.
    /// The "en" row must stay, because Of reads it unconditionally as the last fallback. Of hands
    /// the stored instance itself to every caller.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, KdsServingLabels> Locales =
        new Dictionary<string, KdsServingLabels>(StringComparer.Ordinal)
        {
            ["en"] = T("Prep", "How to serve", "Recipe", "Gross", "Net", "for {n} servings",
                "Add-ons", "Yield {w}", "{n} min", "Description", "Plating videos",
                "No recipe card for this dish", "Loading…", "Recipe card unavailable — no connection or no access",
                "Read only — the recipe is edited in Menu", "Close", "pcs", "g", "kg", "ml", "l"),
            ["ru"] = T("Заготовки", "Как подавать", "Техкарта", "Брутто", "Нетто", "на {n} порц.",
                "Добавки", "Выход {w}", "{n} мин", "Описание", "Видео подачи", "У блюда нет техкарты",
                "Загрузка…", "Техкарта недоступна — нет связи или доступа",
                "Только просмотр — техкарта правится в «Меню»", "Закрыть", "шт", "г", "кг", "мл", "л"),
            ["ka"] = T("მზადება", "როგორ მივაწოდოთ", "ტექნოლოგიური ბარათი", "ბრუტო", "ნეტო",
                "{n} პორციაზე", "დანამატები", "გამოსავალი {w}", "{n} წთ", "აღწერა",
                "მიწოდების ვიდეო", "კერძს ტექნოლოგიური ბარათი არ აქვს", "იტვირთება…",
                "ბარათი მიუწვდომელია — კავშირი ან წვდომა არ არის",
                "მხოლოდ ნახვა — ბარათი რედაქტირდება „მენიუში“", "დახურვა", "ც", "გ", "კგ", "მლ", "ლ"),
            ["tr"] = T("Hazırlık", "Nasıl servis edilir", "Reçete", "Brüt", "Net", "{n} porsiyon için",
                "Ekstralar", "Çıktı {w}", "{n} dk", "Açıklama", "Sunum videoları",
                "Bu ürünün reçetesi yok", "Yükleniyor…", "Reçete kullanılamıyor — bağlantı veya erişim yok",
                "Yalnızca görüntüleme — reçete Menü'de düzenlenir", "Kapat", "adet", "g", "kg", "ml", "l"),
            ["hy"] = T("Նախապատրաստում", "Ինչպես մատուցել", "Տեխնոլոգիական քարտ", "Բրուտտո", "Նետտո",
                "{n} չափաբաժնի համար", "Հավելումներ", "Ելք {w}", "{n} ր", "Նկարագրություն",
                "Մատուցման տեսանյութեր", "Ուտեստը տեխնոլոգիական քարտ չունի", "Բեռնվում է…",
                "Քարտը հասանելի չէ — կապ կամ մուտք չկա", "Միայն դիտում — քարտը խմբագրվում է «Մենյու»-ում",
                "Փակել", "հտ", "գ", "կգ", "մլ", "լ"),
            ["zh"] = T("备料", "如何出餐", "配方卡", "毛重", "净重", "共 {n} 份", "加料", "成品 {w}", "{n} 分钟",
                "描述", "出餐视频", "此菜品没有配方卡", "加载中…", "配方卡不可用 — 无网络或无权限",
                "仅查看 — 配方在“菜单”中编辑", "关闭", "份", "克", "千克", "毫升", "升"),
            ["hi"] = T("तैयारी", "कैसे परोसें", "रेसिपी कार्ड", "सकल", "शुद्ध", "{n} सर्विंग के लिए",
                "ऐड-ऑन", "उपज {w}", "{n} मिनट", "विवरण", "परोसने के वीडियो", "इस व्यंजन का रेसिपी कार्ड नहीं है",
                "लोड हो रहा है…", "रेसिपी कार्ड उपलब्ध नहीं — कनेक्शन या पहुँच नहीं",
                "केवल देखने के लिए — रेसिपी मेन्यू में बदली जाती है", "बंद करें", "नग", "ग्रा", "किग्रा", "मिली", "ली"),
            ["es"] = T("Preparación", "Cómo emplatar", "Ficha técnica", "Bruto", "Neto", "para {n} raciones",
                "Extras", "Rendimiento {w}", "{n} min", "Descripción", "Vídeos de emplatado",
                "Este plato no tiene ficha técnica", "Cargando…", "Ficha no disponible: sin conexión o sin acceso",
                "Solo lectura: la ficha se edita en Menú", "Cerrar", "ud", "g", "kg", "ml", "l"),
            ["fr"] = T("Mise en place", "Comment dresser", "Fiche technique", "Brut", "Net",
                "pour {n} portions", "Suppléments", "Rendement {w}", "{n} min", "Description",
                "Vidéos de dressage", "Ce plat n’a pas de fiche technique", "Chargement…",
                "Fiche indisponible — pas de connexion ou pas d’accès",
                "Lecture seule — la fiche se modifie dans Menu", "Fermer", "pce", "g", "kg", "ml", "l"),
            ["ar"] = T("التحضير", "طريقة التقديم", "بطاقة الوصفة", "إجمالي", "صافي", "لـ {n} حصص",
                "الإضافات", "الناتج {w}", "{n} د", "الوصف", "فيديوهات التقديم",
                "لا توجد بطاقة وصفة لهذا الطبق", "جارٍ التحميل…", "بطاقة الوصفة غير متاحة — لا اتصال أو لا صلاحية",
                "للعرض فقط — تُعدَّل الوصفة في القائمة", "إغلاق", "قطعة", "غ", "كغ", "مل", "ل"),
            ["bn"] = T("প্রস্তুতি", "কীভাবে পরিবেশন করবেন", "রেসিপি কার্ড", "মোট", "নিট", "{n} পরিবেশনের জন্য",
                "অ্যাড-অন", "ফলন {w}", "{n} মিনিট", "বিবরণ", "পরিবেশনের ভিডিও",
                "এই খাবারের রেসিপি কার্ড নেই", "লোড হচ্ছে…", "রেসিপি কার্ড পাওয়া যাচ্ছে না — সংযোগ বা অনুমতি নেই",
                "শুধু দেখার জন্য — রেসিপি মেনুতে বদলানো হয়", "বন্ধ", "টি", "গ্রা", "কেজি", "মিলি", "লি"),
            ["pt"] = T("Preparo", "Como servir", "Ficha técnica", "Bruto", "Líquido", "para {n} porções",
                "Adicionais", "Rendimento {w}", "{n} min", "Descrição", "Vídeos de montagem",
                "Este prato não tem ficha técnica", "Carregando…", "Ficha indisponível — sem conexão ou sem acesso",
                "Somente leitura — a ficha é editada em Cardápio", "Fechar", "un", "g", "kg", "ml", "l"),
            ["id"] = T("Persiapan", "Cara penyajian", "Kartu resep", "Bruto", "Neto", "untuk {n} porsi",
                "Tambahan", "Hasil {w}", "{n} mnt", "Deskripsi", "Video penyajian",
                "Hidangan ini tidak punya kartu resep", "Memuat…", "Kartu resep tidak tersedia — tanpa koneksi atau akses",
                "Hanya lihat — resep diubah di Menu", "Tutup", "pcs", "g", "kg", "ml", "l"),
            ["ur"] = T("تیاری", "کیسے پیش کریں", "ترکیب کارڈ", "مجموعی", "خالص", "{n} سرونگز کے لیے",
                "اضافے", "پیداوار {w}", "{n} منٹ", "تفصیل", "پیشکش کی ویڈیوز", "اس ڈش کا ترکیب کارڈ نہیں ہے",
                "لوڈ ہو رہا ہے…", "ترکیب کارڈ دستیاب نہیں — کنکشن یا رسائی نہیں",
                "صرف دیکھنے کے لیے — ترکیب مینو میں بدلی جاتی ہے", "بند کریں", "عدد", "گرام", "کلو", "ملی", "لیٹر"),
            ["de"] = T("Vorbereitung", "Wie anrichten", "Rezeptkarte", "Brutto", "Netto", "für {n} Portionen",
                "Extras", "Ausbeute {w}", "{n} Min.", "Beschreibung", "Anrichte-Videos",
                "Für dieses Gericht gibt es keine Rezeptkarte", "Wird geladen…",
                "Rezeptkarte nicht verfügbar — keine Verbindung oder kein Zugriff",
                "Nur Ansicht — das Rezept wird im Menü bearbeitet", "Schließen", "Stk.", "g", "kg", "ml", "l"),
            ["ja"] = T("仕込み", "盛り付け方", "レシピカード", "総量", "正味", "{n} 人前", "トッピング",
                "仕上がり {w}", "{n} 分", "説明", "盛り付け動画", "この料理にはレシピカードがありません",
                "読み込み中…", "レシピカードを表示できません — 接続または権限がありません",
                "閲覧のみ — レシピは「メニュー」で編集します", "閉じる", "個", "g", "kg", "ml", "L"),
            ["ko"] = T("준비", "플레이팅 방법", "레시피 카드", "총량", "순량", "{n}인분", "추가 옵션",
                "완성량 {w}", "{n}분", "설명", "플레이팅 영상", "이 메뉴에는 레시피 카드가 없습니다",
                "불러오는 중…", "레시피 카드를 볼 수 없습니다 — 연결 또는 권한 없음",
                "보기 전용 — 레시피는 메뉴에서 수정합니다", "닫기", "개", "g", "kg", "ml", "L"),
            ["vi"] = T("Sơ chế", "Cách trình bày", "Thẻ công thức", "Tổng", "Tịnh", "cho {n} phần",
                "Món thêm", "Thành phẩm {w}", "{n} phút", "Mô tả", "Video trình bày",
                "Món này chưa có thẻ công thức", "Đang tải…", "Không xem được thẻ công thức — không có kết nối hoặc quyền",
                "Chỉ xem — công thức được sửa trong Thực đơn", "Đóng", "cái", "g", "kg", "ml", "l"),
            ["it"] = T("Preparazione", "Come impiattare", "Scheda tecnica", "Lordo", "Netto", "per {n} porzioni",
                "Aggiunte", "Resa {w}", "{n} min", "Descrizione", "Video di impiattamento",
                "Questo piatto non ha una scheda tecnica", "Caricamento…", "Scheda non disponibile — nessuna connessione o accesso",
                "Sola lettura — la scheda si modifica in Menu", "Chiudi", "pz", "g", "kg", "ml", "l"),
            ["pl"] = T("Przygotowanie", "Jak podawać", "Karta technologiczna", "Brutto", "Netto", "na {n} porcji",
                "Dodatki", "Wydajność {w}", "{n} min", "Opis", "Filmy z podania",
                "To danie nie ma karty technologicznej", "Ładowanie…", "Karta niedostępna — brak połączenia lub dostępu",
                "Tylko podgląd — kartę edytuje się w Menu", "Zamknij", "szt.", "g", "kg", "ml", "l"),
            ["uk"] = T("Заготовки", "Як подавати", "Техкарта", "Брутто", "Нетто", "на {n} порц.",
                "Добавки", "Вихід {w}", "{n} хв", "Опис", "Відео подачі", "У страви немає техкарти",
                "Завантаження…", "Техкарта недоступна — немає зв’язку або доступу",
                "Лише перегляд — техкарта редагується в «Меню»", "Закрити", "шт", "г", "кг", "мл", "л"),
            ["fa"] = T("آماده\u200Cسازی", "نحوه سرو", "کارت دستور پخت", "ناخالص", "خالص", "برای {n} پرس",
                "افزودنی\u200Cها", "بازده {w}", "{n} دقیقه", "توضیحات", "ویدئوهای سرو", "این غذا کارت دستور پخت ندارد",
                "در حال بارگذاری…", "کارت در دسترس نیست — اتصال یا دسترسی وجود ندارد",
                "فقط مشاهده — دستور پخت در منو ویرایش می\u200Cشود", "بستن", "عدد", "گرم", "کیلوگرم", "میلی\u200Cلیتر", "لیتر"),
            ["he"] = T("הכנות", "איך להגיש", "כרטיס מתכון", "ברוטו", "נטו", "ל־{n} מנות",
                "תוספות", "תפוקה {w}", "{n} דק׳", "תיאור", "סרטוני הגשה", "למנה זו אין כרטיס מתכון",
                "טוען…", "כרטיס המתכון אינו זמין — אין חיבור או הרשאה",
                "צפייה בלבד — המתכון נערך בתפריט", "סגירה", "יח׳", "גר׳", "ק״ג", "מ״ל", "ל׳"),
            ["az"] = T("Hazırlıq", "Necə təqdim etməli", "Texnoloji kart", "Brutto", "Netto", "{n} porsiya üçün",
                "Əlavələr", "Çıxış {w}", "{n} dəq", "Təsvir", "Təqdimat videoları",
                "Bu yeməyin texnoloji kartı yoxdur", "Yüklənir…", "Kart əlçatan deyil — bağlantı və ya giriş yoxdur",
                "Yalnız baxış — kart «Menyu»da redaktə olunur", "Bağla", "əd", "q", "kq", "ml", "l"),
            ["kk"] = T("Дайындама", "Қалай ұсыну", "Техкарта", "Брутто", "Нетто", "{n} порцияға",
                "Қосымшалар", "Шығымы {w}", "{n} мин", "Сипаттама", "Ұсыну бейнелері", "Тағамның техкартасы жоқ",
                "Жүктелуде…", "Техкарта қолжетімсіз — байланыс не рұқсат жоқ",
                "Тек қарау — техкарта «Мәзірде» өңделеді", "Жабу", "дана", "г", "кг", "мл", "л"),
            ["uz"] = T("Tayyorgarlik", "Qanday tortish", "Texnologik karta", "Brutto", "Netto", "{n} porsiya uchun",
                "Qo‘shimchalar", "Chiqish {w}", "{n} daq", "Tavsif", "Tortish videolari",
                "Bu taomning texnologik kartasi yo‘q", "Yuklanmoqda…", "Karta mavjud emas — aloqa yoki ruxsat yo‘q",
                "Faqat ko‘rish — karta «Menyu»da tahrirlanadi", "Yopish", "dona", "g", "kg", "ml", "l"),
            ["ab"] = T("Аҽазара", "Ишԥаԥхьаҳәатәу", "Атехкарта", "Брутто", "Нетто", "{n} порциа рзы",
                "Иацҵатәқәа", "Аалҵшәа {w}", "{n} мин", "Ахцәажәара", "Аԥхьаҳәара авидео",
                "Афатә атехкарта амаӡам", "Иадкылахоит…", "Атехкарта ахархәара ауам — аимадара ма азин ыӡам",
                "Ахәаԥшра мацара — атехкарта «Амениу» аҟны ипсахуп", "Аркра", "ахыԥх.", "г", "кг", "мл", "л"),
            ["sq"] = T("Përgatitja", "Si të shërbehet", "Karta teknologjike", "Bruto", "Neto", "për {n} porcione",
                "Shtesat", "Rendimenti {w}", "{n} min", "Përshkrimi", "Video të servirjes",
                "Kjo pjatë nuk ka kartë teknologjike", "Po ngarkohet…", "Karta nuk është e disponueshme — pa lidhje ose qasje",
                "Vetëm shikim — karta ndryshohet te Menyja", "Mbyll", "copë", "g", "kg", "ml", "l"),
            ["sr"] = T("Припрема", "Како сервирати", "Технолошка картица", "Бруто", "Нето", "за {n} порција",
                "Додаци", "Принос {w}", "{n} мин", "Опис", "Видео сервирања", "Ово јело нема технолошку картицу",
                "Учитавање…", "Картица није доступна — нема везе или приступа",
                "Само преглед — картица се мења у Менију", "Затвори", "ком", "г", "кг", "мл", "л"),
            ["mk"] = T("Подготовка", "Како да се сервира", "Технолошка картичка", "Бруто", "Нето",
                "за {n} порции", "Додатоци", "Принос {w}", "{n} мин", "Опис", "Видеа за сервирање",
                "Ова јадење нема технолошка картичка", "Се вчитува…", "Картичката не е достапна — нема врска или пристап",
                "Само преглед — картичката се менува во Мени", "Затвори", "парч.", "г", "кг", "мл", "л"),
            ["bg"] = T("Заготовки", "Как да се сервира", "Технологична карта", "Бруто", "Нето", "за {n} порции",
                "Добавки", "Добив {w}", "{n} мин", "Описание", "Видео за сервиране",
                "Ястието няма технологична карта", "Зареждане…", "Картата не е достъпна — няма връзка или достъп",
                "Само преглед — картата се редактира в „Меню“", "Затвори", "бр.", "г", "кг", "мл", "л"),
            ["ro"] = T("Pregătire", "Cum se servește", "Fișă tehnică", "Brut", "Net", "pentru {n} porții",
                "Extra", "Randament {w}", "{n} min", "Descriere", "Videoclipuri de servire",
                "Acest preparat nu are fișă tehnică", "Se încarcă…", "Fișa nu este disponibilă — fără conexiune sau acces",
                "Doar vizualizare — fișa se editează în Meniu", "Închide", "buc", "g", "kg", "ml", "l"),
            ["el"] = T("Προετοιμασία", "Πώς σερβίρεται", "Κάρτα συνταγής", "Μικτό", "Καθαρό", "για {n} μερίδες",
                "Πρόσθετα", "Απόδοση {w}", "{n} λεπ.", "Περιγραφή", "Βίντεο σερβιρίσματος",
                "Αυτό το πιάτο δεν έχει κάρτα συνταγής", "Φόρτωση…", "Η κάρτα δεν είναι διαθέσιμη — χωρίς σύνδεση ή πρόσβαση",
                "Μόνο προβολή — η συνταγή αλλάζει στο Μενού", "Κλείσιμο", "τεμ.", "γρ.", "κιλά", "ml", "λ"),
            ["nl"] = T("Mise-en-place", "Hoe opdienen", "Receptkaart", "Bruto", "Netto", "voor {n} porties",
                "Extra’s", "Opbrengst {w}", "{n} min", "Beschrijving", "Opdienvideo’s",
                "Dit gerecht heeft geen receptkaart", "Laden…", "Receptkaart niet beschikbaar — geen verbinding of toegang",
                "Alleen bekijken — het recept wordt in Menu bewerkt", "Sluiten", "st.", "g", "kg", "ml", "l"),
            ["mt"] = T("Preparazzjoni", "Kif isservi", "Karta tar-riċetta", "Gross", "Nett", "għal {n} porzjonijiet",
                "Żidiet", "Rendiment {w}", "{n} min", "Deskrizzjoni", "Vidjows tas-servizz",
                "Dan id-dixx m’għandux karta tar-riċetta", "Qed jillowdja…", "Il-karta mhix disponibbli — l-ebda konnessjoni jew aċċess",
                "Qari biss — ir-riċetta tinbidel fil-Menu", "Agħlaq", "biċċa", "g", "kg", "ml", "l"),
            ["sv"] = T("Förberedelse", "Hur man serverar", "Receptkort", "Brutto", "Netto", "för {n} portioner",
                "Tillval", "Utbyte {w}", "{n} min", "Beskrivning", "Serveringsvideor",
                "Rätten har inget receptkort", "Laddar…", "Receptkortet är inte tillgängligt — ingen anslutning eller åtkomst",
                "Endast visning — receptet ändras i Meny", "Stäng", "st", "g", "kg", "ml", "l"),
            ["no"] = T("Forberedelse", "Hvordan servere", "Oppskriftskort", "Brutto", "Netto", "for {n} porsjoner",
                "Tillegg", "Utbytte {w}", "{n} min", "Beskrivelse", "Serveringsvideoer",
                "Retten har ikke oppskriftskort", "Laster…", "Oppskriftskortet er ikke tilgjengelig — ingen tilkobling eller tilgang",
                "Kun visning — oppskriften endres i Meny", "Lukk", "stk", "g", "kg", "ml", "l"),
            ["da"] = T("Forberedelse", "Sådan serveres", "Opskriftskort", "Brutto", "Netto", "til {n} portioner",
                "Tilvalg", "Udbytte {w}", "{n} min", "Beskrivelse", "Serveringsvideoer",
                "Retten har intet opskriftskort", "Indlæser…", "Opskriftskortet er ikke tilgængeligt — ingen forbindelse eller adgang",
                "Kun visning — opskriften redigeres i Menu", "Luk", "stk", "g", "kg", "ml", "l"),
            ["fi"] = T("Esivalmistelu", "Miten tarjoillaan", "Reseptikortti", "Brutto", "Netto", "{n} annokselle",
                "Lisukkeet", "Saanto {w}", "{n} min", "Kuvaus", "Tarjoiluvideot", "Annoksella ei ole reseptikorttia",
                "Ladataan…", "Reseptikortti ei ole saatavilla — ei yhteyttä tai oikeuksia",
                "Vain katselu — reseptiä muokataan Menussa", "Sulje", "kpl", "g", "kg", "ml", "l"),
            ["cs"] = T("Příprava", "Jak servírovat", "Technologická karta", "Brutto", "Netto", "na {n} porcí",
                "Přílohy navíc", "Výtěžnost {w}", "{n} min", "Popis", "Videa servírování",
                "Toto jídlo nemá technologickou kartu", "Načítání…", "Karta není dostupná — chybí připojení nebo přístup",
                "Jen náhled — karta se upravuje v Menu", "Zavřít", "ks", "g", "kg", "ml", "l"),
            ["hu"] = T("Előkészítés", "Hogyan tálaljuk", "Receptkártya", "Bruttó", "Nettó", "{n} adagra",
                "Feltétek", "Kihozatal {w}", "{n} perc", "Leírás", "Tálalási videók",
                "Ennek az ételnek nincs receptkártyája", "Betöltés…", "A receptkártya nem érhető el — nincs kapcsolat vagy hozzáférés",
                "Csak megtekintés — a recept a Menüben szerkeszthető", "Bezárás", "db", "g", "kg", "ml", "l"),
            ["hr"] = T("Priprema", "Kako servirati", "Tehnološka kartica", "Bruto", "Neto", "za {n} porcija",
                "Dodaci", "Prinos {w}", "{n} min", "Opis", "Videozapisi serviranja", "Ovo jelo nema tehnološku karticu",
                "Učitavanje…", "Kartica nije dostupna — nema veze ili pristupa",
                "Samo pregled — kartica se uređuje u Izborniku", "Zatvori", "kom", "g", "kg", "ml", "l"),
            ["lt"] = T("Paruošimas", "Kaip patiekti", "Technologinė kortelė", "Bruto", "Neto", "{n} porcijoms",
                "Priedai", "Išeiga {w}", "{n} min", "Aprašymas", "Patiekimo vaizdo įrašai",
                "Šis patiekalas neturi technologinės kortelės", "Įkeliama…", "Kortelė nepasiekiama — nėra ryšio arba prieigos",
                "Tik peržiūra — kortelė redaguojama Meniu", "Uždaryti", "vnt.", "g", "kg", "ml", "l"),
            ["th"] = T("เตรียมของ", "วิธีจัดเสิร์ฟ", "การ์ดสูตร", "น้ำหนักรวม", "น้ำหนักสุทธิ", "สำหรับ {n} ที่",
                "ท็อปปิ้ง", "ได้ {w}", "{n} นาที", "คำอธิบาย", "วิดีโอการจัดเสิร์ฟ",
                "เมนูนี้ไม่มีการ์ดสูตร", "กำลังโหลด…", "ดูการ์ดสูตรไม่ได้ — ไม่มีการเชื่อมต่อหรือสิทธิ์",
                "ดูอย่างเดียว — แก้สูตรได้ที่เมนู", "ปิด", "ชิ้น", "ก.", "กก.", "มล.", "ล."),
            ["ms"] = T("Persediaan", "Cara hidangan", "Kad resipi", "Kasar", "Bersih", "untuk {n} hidangan",
                "Tambahan", "Hasil {w}", "{n} min", "Penerangan", "Video penghidangan",
                "Hidangan ini tiada kad resipi", "Memuatkan…", "Kad resipi tidak tersedia — tiada sambungan atau akses",
                "Lihat sahaja — resipi disunting dalam Menu", "Tutup", "pcs", "g", "kg", "ml", "l"),
        };

    /// <summary>The unit chip: pcs / g / kg / ml / l, anything else verbatim.</summary>
    public string Unit(string? u) => u switch
    {
        "pcs" => Pcs,
        "g"   => G,
        "kg"  => Kg,
        "ml"  => Ml,
        "l"   => L,
        null  => "",
        _     => u,
    };

    /// <summary>Exact tag, then the primary subtag, then English.</summary>
    public static KdsServingLabels Of(string? locale)
    {
        // A null locale is treated as "en". Lowercasing with the invariant culture keeps the
        // result independent of the device's current culture. For example, "EN-US" becomes
        // "en-us", and "HI" becomes "hi" even when the current culture is Turkish, where
        // culture-aware lowering would give a dotless "hı" that matches no key.
        var l = (locale ?? "en").ToLowerInvariant();
        // Only the exact tag "ge" is redirected to the "ka" row, and this happens before any
        // splitting. An input such as "ge-GE" becomes "ge-ge", which is left as it is here, misses
        // the exact lookup, splits to "ge", finds no key, and ends on English.
        if (l == "ge") l = "ka";
        // The exact match comes first, so a full tag stored as its own key would win over its
        // primary subtag. With the keys as listed, only bare tags succeed here: "FR" becomes "fr"
        // and returns the French row directly, and "ge" returns the "ka" row. Anything with a
        // region or script part goes on to the split.
        if (Locales.TryGetValue(l, out var exact)) return exact;
        // Splitting on both '-' and '_' accepts hyphen-style and underscore-style tags alike. For
        // example, "pt-BR" becomes "pt-br" and then "pt", and "zh_Hans_CN" becomes "zh". When no
        // separator occurs, Split returns the whole string as its single element, so element 0
        // always exists and a bare unknown tag simply reaches the fallback.
        var primary = l.Split('-', '_')[0];
        // A primary subtag with a row resolves to it: "de-AT" misses the exact lookup as "de-at",
        // then "de" returns the German row. A primary subtag with no row, such as "sw" from
        // "sw-KE", falls back to English. The indexer throws KeyNotFoundException if "en" is ever
        // missing from the table.
        return Locales.TryGetValue(primary, out var bare) ? bare : Locales["en"];
    }

    /// <summary>
    /// Builds a record from an argument list by position: s[0] goes to Prep, s[15] to Close, and
    /// s[16] through s[20] to the unit abbreviations Pcs, G, Kg, Ml and L. The params keyword lets
    /// each table row pass its strings as a plain argument list. Fewer than 21 arguments throws
    /// IndexOutOfRangeException. Because T runs inside the static initializer of Locales, that
    /// failure surfaces as a TypeInitializationException on the first use of the type's static
    /// members. Arguments beyond the 21st are ignored without any error.
    /// </summary>
    private static KdsServingLabels T(params string[] s) => new(
        s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13], s[14], s[15],
        s[16], s[17], s[18], s[19], s[20]);
}
