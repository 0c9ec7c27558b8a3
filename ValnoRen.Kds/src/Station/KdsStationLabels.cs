/*
 * Supplies the fixed setup-screen text for a kitchen display station in many languages and picks
 * one set from a locale string. The table of all sets is built once, when the type is first used;
 * each entry is made by one positional helper that turns fourteen strings into a record. Lookup
 * lowercases the locale, tries it whole, then tries only its language part, and otherwise uses
 * English. Several strings hold brace placeholders such as {location}, {level}, {date} and {code},
 * which this type never fills in. Because the table and its records are built once and shared,
 * every caller of the same locale gets the same record instance.
 */
using System;
using System.Collections.Generic;

namespace ValnoRen.Station
{
    /// <summary>
    /// All user-visible text of the station setup screen, keyed by the station
    /// locale.
    /// </summary>
    public sealed record KdsStationLabels(
        string Title, string NotProvisioned, string Prepare, string Active, string Key,
        string CertUntil, string Revoked, string Refused, string Clock, string SignIn,
        string Close, string Failed, string HandoffSignIn, string ChooseLocation)
    {
        /// <summary>
        /// Maps fourteen strings by position onto the record's parameters in declared order: Title,
        /// NotProvisioned, Prepare, Active, Key, CertUntil, Revoked, Refused, Clock, SignIn, Close,
        /// Failed, HandoffSignIn, ChooseLocation. Nothing checks meaning, so two swapped arguments
        /// compile and simply show the wrong text. Fewer than fourteen arguments throws
        /// IndexOutOfRangeException while the static table is being built, and that error surfaces
        /// as a TypeInitializationException on the first use of the type. Any arguments past the
        /// fourteenth are ignored. Every table entry below depends on this order, so adding a
        /// record parameter means updating this helper and all entries.
        /// </summary>
        private static KdsStationLabels L(params string[] s) => new(s[0], s[1], s[2], s[3], s[4], s[5],
            s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13]);

        /// <summary>
        /// Resolves a locale string in three steps, stopping at the first hit: the whole normalized
        /// key, then its language part, then English. It never returns null and never throws for
        /// any input, as long as the "en" entry stays in the table. Examples: "de" matches exactly;
        /// "pt-BR" becomes "pt-br", misses, and then matches "pt"; "EN_us" becomes "en_us" and then
        /// matches "en"; "xx" ends at English. The returned record is the shared instance from the
        /// table, not a copy.
        /// </summary>
        public static KdsStationLabels Of(string locale)
        {
            // A null locale is treated as "en" before lowercasing, so the null case never reaches
            // the lookups. ToLowerInvariant matters because every table key is lowercase and the
            // table compares ordinally. Lowercasing by the current culture could break matches:
            // under a Turkish culture "ID" would become "ıd", with a dotless i, and miss the "id"
            // entry. An empty string is not replaced here. It goes on as "", misses both lookups
            // and ends at English.
            var key = (locale ?? "en").ToLowerInvariant();
            // Only a key that is exactly "ge" is rewritten to the "ka" entry. The rewrite runs
            // before both lookups, so a bare "GE" or "ge" finds the "ka" text. A longer tag such
            // as "ge-ge" is left as it is: its language part is "ge", which has no entry, so it
            // resolves to English instead.
            if (key == "ge")
                key = "ka";
            // The exact match is tried first, so any key stored as a full tag would beat the
            // language-only fallback. With the current table, where every key is a bare lowercase
            // language code, this step catches plain inputs such as "fr" or "JA" without splitting
            // anything.
            if (Locales.TryGetValue(key, out var exact))
                return exact;
            // Splits on either '-' or '_' so both "zh-CN" and "zh_CN" reduce to "zh". Split always
            // returns at least one element, so index 0 never fails: "" gives [""] and "-x" gives
            // ["", "x"]. In both of those cases the part taken is the empty string, which has no
            // entry and falls through to English.
            var language = key.Split('-', '_')[0];
            // The English entry is read with the indexer, not TryGetValue, so it is the one entry
            // the table must contain. Without it this line throws KeyNotFoundException for any
            // locale that misses both earlier lookups.
            return Locales.TryGetValue(language, out var byLanguage) ? byLanguage : Locales["en"];
        }

        /// <summary>
        /// Built once, during static initialization, before Of or any other use of the type can
        /// run. Keys must be lowercase because lookups are ordinal and Of lowercases its input
        /// first. Each entry uses index-initializer syntax, which calls the dictionary's indexer
        /// setter; a repeated key would therefore overwrite the earlier entry instead of throwing.
        /// The field is typed as a read-only dictionary, so callers can read it but have no Add or
        /// indexer setter to call through that type. Each entry passes its fourteen strings to L in
        /// record-parameter order. Keep any placeholder, such as {location}, {level}, {date} or
        /// {code}, in the same slot across languages so that whatever fills them finds them in
        /// every locale.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, KdsStationLabels> Locales =
            new Dictionary<string, KdsStationLabels>(StringComparer.Ordinal)
            {
                ["ka"] = L("KDS სადგური", "ეკრანი არ არის მომზადებული შესვლის გარეშე სამუშაოდ", "სადგურის მომზადება",
                    "მუშაობს შესვლის გარეშე · {location}", "გასაღები: {level}", "სერტიფიკატი მოქმედებს {date}-მდე",
                    "სადგური გაუქმებულია — მოამზადეთ ხელახლა", "ღრუბელი სადგურს არ ცნობს — შედით და მოამზადეთ ხელახლა",
                    "პლანშეტის საათი არ არის შემოწმებული — ნიშნები ინახება, ველოდებით შემოწმებას", "შესვლა პარამეტრებისთვის", "დახურვა", "ვერ მოხერხდა: {code}",
                    "გაცემა — სალაროდან ან შესვლის შემდეგ", "ჯერ აირჩიეთ ობიექტი ობიექტების მენიუში"),
                ["en"] = L("KDS station", "This screen is not prepared to work without sign-in", "Prepare station",
                    "Works without sign-in · {location}", "Key: {level}", "Certificate valid until {date}",
                    "Station revoked — prepare it again", "The cloud does not recognize this station — sign in and prepare it again",
                    "Tablet clock is not verified — marks are kept, waiting for a time check", "Sign in for settings", "Close", "Failed: {code}",
                    "Hand-over is done at the POS or after sign-in", "First choose the location in the locations menu"),
                ["ru"] = L("Станция KDS", "Экран не подготовлен к работе без входа", "Подготовить станцию",
                    "Работает без входа · {location}", "Ключ: {level}", "Сертификат действует до {date}",
                    "Станция отозвана — подготовьте заново", "Облако не признаёт станцию — войдите и подготовьте заново",
                    "Часы планшета не сверены — отметки сохраняются, ждём сверки", "Войти для настроек", "Закрыть", "Не удалось: {code}",
                    "Выдача — с кассы или после входа", "Сначала выберите точку в меню точек"),
                ["tr"] = L("KDS istasyonu", "Bu ekran oturum açmadan çalışmaya hazır değil", "İstasyonu hazırla",
                    "Oturum açmadan çalışıyor · {location}", "Anahtar: {level}", "Sertifika {date} tarihine kadar geçerli",
                    "İstasyon iptal edildi — yeniden hazırlayın", "Bulut bu istasyonu tanımıyor — oturum açıp yeniden hazırlayın",
                    "Tablet saati doğrulanmadı — işaretler saklanıyor, doğrulama bekleniyor", "Ayarlar için oturum aç", "Kapat", "Başarısız: {code}",
                    "Teslim, kasadan veya oturum açtıktan sonra yapılır", "Önce konum menüsünden konumu seçin"),
                ["hy"] = L("KDS կայան", "Էկրանը պատրաստված չէ առանց մուտքի աշխատանքի", "Պատրաստել կայանը",
                    "Աշխատում է առանց մուտքի · {location}", "Բանալի՝ {level}", "Վկայագիրը գործում է մինչև {date}",
                    "Կայանը չեղարկված է — պատրաստեք նորից", "Ամպը չի ճանաչում կայանը — մուտք գործեք և պատրաստեք նորից",
                    "Պլանշետի ժամացույցը ստուգված չէ — նշումները պահպանվում են, սպասում ենք ստուգման", "Մուտք կարգավորումների համար", "Փակել", "Չհաջողվեց՝ {code}",
                    "Հանձնումը՝ դրամարկղից կամ մուտքից հետո", "Նախ ընտրեք կետը կետերի ցանկում"),
                ["zh"] = L("KDS 工作站", "此屏幕尚未准备好免登录运行", "准备工作站",
                    "免登录运行 · {location}", "密钥：{level}", "证书有效期至 {date}",
                    "工作站已被撤销 — 请重新准备", "云端不认可此工作站 — 请登录并重新准备",
                    "平板时钟未校验 — 标记已保存，等待校时", "登录以进行设置", "关闭", "失败：{code}",
                    "出餐交付请在收银台完成或登录后操作", "请先在门店菜单中选择门店"),
                ["hi"] = L("KDS स्टेशन", "यह स्क्रीन बिना साइन-इन काम करने के लिए तैयार नहीं है", "स्टेशन तैयार करें",
                    "बिना साइन-इन काम कर रहा है · {location}", "कुंजी: {level}", "प्रमाणपत्र {date} तक मान्य",
                    "स्टेशन रद्द किया गया — फिर से तैयार करें", "क्लाउड इस स्टेशन को नहीं पहचानता — साइन इन करके फिर से तैयार करें",
                    "टैबलेट की घड़ी सत्यापित नहीं — निशान सहेजे जा रहे हैं, समय जाँच की प्रतीक्षा", "सेटिंग्स के लिए साइन इन करें", "बंद करें", "विफल: {code}",
                    "सौंपना POS से या साइन-इन के बाद होता है", "पहले लोकेशन मेनू में लोकेशन चुनें"),
                ["es"] = L("Estación KDS", "Esta pantalla no está preparada para funcionar sin iniciar sesión", "Preparar estación",
                    "Funciona sin iniciar sesión · {location}", "Clave: {level}", "Certificado válido hasta {date}",
                    "Estación revocada: prepárela de nuevo", "La nube no reconoce esta estación: inicie sesión y prepárela de nuevo",
                    "El reloj de la tableta no está verificado: las marcas se guardan a la espera de la verificación", "Iniciar sesión para ajustes", "Cerrar", "Error: {code}",
                    "La entrega se hace desde la caja o tras iniciar sesión", "Primero elija el local en el menú de locales"),
                ["fr"] = L("Station KDS", "Cet écran n’est pas prêt à fonctionner sans connexion", "Préparer la station",
                    "Fonctionne sans connexion · {location}", "Clé : {level}", "Certificat valable jusqu’au {date}",
                    "Station révoquée — préparez-la à nouveau", "Le cloud ne reconnaît pas cette station — connectez-vous et préparez-la à nouveau",
                    "L’horloge de la tablette n’est pas vérifiée — les marques sont conservées en attendant la vérification", "Se connecter pour les réglages", "Fermer", "Échec : {code}",
                    "La remise se fait à la caisse ou après connexion", "Choisissez d’abord l’établissement dans le menu des établissements"),
                ["ar"] = L("محطة KDS", "هذه الشاشة غير مهيأة للعمل دون تسجيل الدخول", "تهيئة المحطة",
                    "تعمل دون تسجيل الدخول · {location}", "المفتاح: {level}", "الشهادة صالحة حتى {date}",
                    "تم إلغاء المحطة — هيّئها من جديد", "السحابة لا تتعرف على المحطة — سجّل الدخول وهيّئها من جديد",
                    "ساعة الجهاز غير متحقق منها — تُحفظ العلامات بانتظار التحقق", "سجّل الدخول للإعدادات", "إغلاق", "تعذّر: {code}",
                    "التسليم يتم من نقطة البيع أو بعد تسجيل الدخول", "اختر الموقع أولاً من قائمة المواقع"),
                ["bn"] = L("KDS স্টেশন", "এই স্ক্রিন সাইন-ইন ছাড়া কাজের জন্য প্রস্তুত নয়", "স্টেশন প্রস্তুত করুন",
                    "সাইন-ইন ছাড়া চলছে · {location}", "কী: {level}", "সার্টিফিকেট {date} পর্যন্ত বৈধ",
                    "স্টেশন বাতিল — আবার প্রস্তুত করুন", "ক্লাউড এই স্টেশন চেনে না — সাইন ইন করে আবার প্রস্তুত করুন",
                    "ট্যাবলেটের ঘড়ি যাচাই হয়নি — চিহ্ন সংরক্ষিত হচ্ছে, যাচাইয়ের অপেক্ষা", "সেটিংসের জন্য সাইন ইন", "বন্ধ", "ব্যর্থ: {code}",
                    "হস্তান্তর POS থেকে বা সাইন-ইনের পরে", "প্রথমে লোকেশন মেনু থেকে লোকেশন বেছে নিন"),
                ["pt"] = L("Estação KDS", "Esta tela não está preparada para funcionar sem login", "Preparar estação",
                    "Funciona sem login · {location}", "Chave: {level}", "Certificado válido até {date}",
                    "Estação revogada — prepare novamente", "A nuvem não reconhece esta estação — faça login e prepare novamente",
                    "O relógio do tablet não foi verificado — as marcações são guardadas até a verificação", "Entrar para configurações", "Fechar", "Falhou: {code}",
                    "A entrega é feita no caixa ou após o login", "Primeiro escolha o local no menu de locais"),
                ["id"] = L("Stasiun KDS", "Layar ini belum siap bekerja tanpa masuk", "Siapkan stasiun",
                    "Bekerja tanpa masuk · {location}", "Kunci: {level}", "Sertifikat berlaku hingga {date}",
                    "Stasiun dicabut — siapkan ulang", "Cloud tidak mengenali stasiun ini — masuk dan siapkan ulang",
                    "Jam tablet belum diverifikasi — tanda disimpan, menunggu pemeriksaan waktu", "Masuk untuk pengaturan", "Tutup", "Gagal: {code}",
                    "Serah terima dilakukan di kasir atau setelah masuk", "Pilih lokasi terlebih dahulu di menu lokasi"),
                ["ur"] = L("KDS اسٹیشن", "یہ اسکرین سائن اِن کے بغیر کام کے لیے تیار نہیں", "اسٹیشن تیار کریں",
                    "سائن اِن کے بغیر چل رہا ہے · {location}", "کلید: {level}", "سرٹیفکیٹ {date} تک درست",
                    "اسٹیشن منسوخ — دوبارہ تیار کریں", "کلاؤڈ اس اسٹیشن کو نہیں پہچانتا — سائن اِن کر کے دوبارہ تیار کریں",
                    "ٹیبلٹ کی گھڑی کی تصدیق نہیں — نشانات محفوظ ہیں، تصدیق کا انتظار", "ترتیبات کے لیے سائن اِن", "بند کریں", "ناکام: {code}",
                    "حوالگی POS سے یا سائن اِن کے بعد", "پہلے لوکیشن مینو میں لوکیشن منتخب کریں"),
                ["de"] = L("KDS-Station", "Dieser Bildschirm ist nicht für den Betrieb ohne Anmeldung vorbereitet", "Station vorbereiten",
                    "Läuft ohne Anmeldung · {location}", "Schlüssel: {level}", "Zertifikat gültig bis {date}",
                    "Station widerrufen – bitte neu vorbereiten", "Die Cloud erkennt diese Station nicht – anmelden und neu vorbereiten",
                    "Tablet-Uhr nicht geprüft – Markierungen werden gespeichert, Zeitabgleich ausstehend", "Für Einstellungen anmelden", "Schließen", "Fehlgeschlagen: {code}",
                    "Die Ausgabe erfolgt an der Kasse oder nach der Anmeldung", "Wählen Sie zuerst den Standort im Standortmenü"),
                ["ja"] = L("KDS ステーション", "この画面はサインインなしで動作する準備ができていません", "ステーションを準備",
                    "サインインなしで稼働中 · {location}", "鍵: {level}", "証明書の有効期限 {date}",
                    "ステーションは失効しました — 再度準備してください", "クラウドがこのステーションを認識していません — サインインして再度準備してください",
                    "タブレットの時計が未確認です — マークは保存され、時刻確認を待っています", "設定にはサインイン", "閉じる", "失敗: {code}",
                    "受け渡しはレジまたはサインイン後に行います", "先に店舗メニューで店舗を選択してください"),
                ["ko"] = L("KDS 스테이션", "이 화면은 로그인 없이 작동하도록 준비되지 않았습니다", "스테이션 준비",
                    "로그인 없이 작동 중 · {location}", "키: {level}", "인증서 유효 기간 {date}",
                    "스테이션이 철회됨 — 다시 준비하세요", "클라우드가 이 스테이션을 인식하지 않습니다 — 로그인 후 다시 준비하세요",
                    "태블릿 시계가 확인되지 않음 — 표시는 저장되며 시간 확인을 기다립니다", "설정하려면 로그인", "닫기", "실패: {code}",
                    "전달은 POS에서 또는 로그인 후에 합니다", "먼저 지점 메뉴에서 지점을 선택하세요"),
                ["vi"] = L("Trạm KDS", "Màn hình này chưa sẵn sàng hoạt động không cần đăng nhập", "Chuẩn bị trạm",
                    "Hoạt động không cần đăng nhập · {location}", "Khóa: {level}", "Chứng chỉ hiệu lực đến {date}",
                    "Trạm đã bị thu hồi — hãy chuẩn bị lại", "Đám mây không nhận ra trạm này — đăng nhập và chuẩn bị lại",
                    "Đồng hồ máy tính bảng chưa được xác minh — dấu được lưu, đang chờ đối chiếu giờ", "Đăng nhập để cài đặt", "Đóng", "Không thành công: {code}",
                    "Giao món thực hiện tại quầy thu ngân hoặc sau khi đăng nhập", "Trước tiên hãy chọn địa điểm trong menu địa điểm"),
                ["it"] = L("Stazione KDS", "Questo schermo non è pronto per funzionare senza accesso", "Prepara stazione",
                    "Funziona senza accesso · {location}", "Chiave: {level}", "Certificato valido fino al {date}",
                    "Stazione revocata — preparala di nuovo", "Il cloud non riconosce questa stazione — accedi e preparala di nuovo",
                    "L’orologio del tablet non è verificato — i segni vengono conservati in attesa della verifica", "Accedi per le impostazioni", "Chiudi", "Non riuscito: {code}",
                    "La consegna si fa dalla cassa o dopo l’accesso", "Scegli prima la sede nel menu delle sedi"),
                ["pl"] = L("Stacja KDS", "Ten ekran nie jest przygotowany do pracy bez logowania", "Przygotuj stację",
                    "Działa bez logowania · {location}", "Klucz: {level}", "Certyfikat ważny do {date}",
                    "Stacja odwołana — przygotuj ją ponownie", "Chmura nie rozpoznaje tej stacji — zaloguj się i przygotuj ją ponownie",
                    "Zegar tabletu niezweryfikowany — oznaczenia są zapisywane, czekamy na sprawdzenie czasu", "Zaloguj się do ustawień", "Zamknij", "Niepowodzenie: {code}",
                    "Wydanie odbywa się przy kasie lub po zalogowaniu", "Najpierw wybierz lokal w menu lokali"),
                ["uk"] = L("Станція KDS", "Екран не підготовлено до роботи без входу", "Підготувати станцію",
                    "Працює без входу · {location}", "Ключ: {level}", "Сертифікат дійсний до {date}",
                    "Станцію відкликано — підготуйте знову", "Хмара не визнає станцію — увійдіть і підготуйте знову",
                    "Годинник планшета не звірено — позначки зберігаються, чекаємо звірки", "Увійти для налаштувань", "Закрити", "Не вдалося: {code}",
                    "Видача — з каси або після входу", "Спочатку виберіть точку в меню точок"),
                ["fa"] = L("ایستگاه KDS", "این صفحه برای کار بدون ورود آماده نشده است", "آماده‌سازی ایستگاه",
                    "بدون ورود کار می‌کند · {location}", "کلید: {level}", "گواهی تا {date} معتبر است",
                    "ایستگاه لغو شد — دوباره آماده کنید", "ابر این ایستگاه را نمی‌شناسد — وارد شوید و دوباره آماده کنید",
                    "ساعت تبلت تأیید نشده — علامت‌ها نگه داشته می‌شوند تا زمان بررسی شود", "ورود برای تنظیمات", "بستن", "ناموفق: {code}",
                    "تحویل از صندوق یا پس از ورود انجام می‌شود", "ابتدا شعبه را از منوی شعبه‌ها انتخاب کنید"),
                ["he"] = L("עמדת KDS", "המסך אינו מוכן לעבודה ללא התחברות", "הכנת העמדה",
                    "פועל ללא התחברות · {location}", "מפתח: {level}", "התעודה בתוקף עד {date}",
                    "העמדה בוטלה — יש להכין מחדש", "הענן אינו מזהה את העמדה — התחברו והכינו מחדש",
                    "שעון הטאבלט לא אומת — הסימונים נשמרים עד לאימות השעה", "התחברות להגדרות", "סגירה", "נכשל: {code}",
                    "המסירה מתבצעת בקופה או לאחר התחברות", "קודם בחרו את הסניף בתפריט הסניפים"),
                ["az"] = L("KDS stansiyası", "Ekran girişsiz işləməyə hazırlanmayıb", "Stansiyanı hazırla",
                    "Girişsiz işləyir · {location}", "Açar: {level}", "Sertifikat {date} tarixinədək etibarlıdır",
                    "Stansiya ləğv edilib — yenidən hazırlayın", "Bulud stansiyanı tanımır — daxil olub yenidən hazırlayın",
                    "Planşetin saatı yoxlanılmayıb — işarələr saxlanılır, yoxlama gözlənilir", "Ayarlar üçün daxil ol", "Bağla", "Alınmadı: {code}",
                    "Təhvil kassadan və ya girişdən sonra", "Əvvəlcə məkanlar menyusunda məkanı seçin"),
                ["kk"] = L("KDS станциясы", "Экран кірусіз жұмысқа дайындалмаған", "Станцияны дайындау",
                    "Кірусіз жұмыс істейді · {location}", "Кілт: {level}", "Сертификат {date} дейін жарамды",
                    "Станция кері қайтарылды — қайта дайындаңыз", "Бұлт станцияны танымайды — кіріп, қайта дайындаңыз",
                    "Планшет сағаты тексерілмеген — белгілер сақталады, тексеру күтілуде", "Баптаулар үшін кіру", "Жабу", "Сәтсіз: {code}",
                    "Беру — кассадан немесе кіргеннен кейін", "Алдымен нүктелер мәзірінен нүктені таңдаңыз"),
                ["uz"] = L("KDS stansiyasi", "Ekran kirishsiz ishlashga tayyorlanmagan", "Stansiyani tayyorlash",
                    "Kirishsiz ishlamoqda · {location}", "Kalit: {level}", "Sertifikat {date} gacha amal qiladi",
                    "Stansiya bekor qilindi — qayta tayyorlang", "Bulut stansiyani tanimaydi — kirib, qayta tayyorlang",
                    "Planshet soati tekshirilmagan — belgilar saqlanadi, tekshiruv kutilmoqda", "Sozlamalar uchun kirish", "Yopish", "Bajarilmadi: {code}",
                    "Topshirish — kassadan yoki kirishdan keyin", "Avval joylar menyusidan joyni tanlang"),
                ["ab"] = L("Станция KDS", "Экран не подготовлен к работе без входа", "Подготовить станцию",
                    "Работает без входа · {location}", "Ключ: {level}", "Сертификат действует до {date}",
                    "Станция отозвана — подготовьте заново", "Облако не признаёт станцию — войдите и подготовьте заново",
                    "Часы планшета не сверены — отметки сохраняются, ждём сверки", "Войти для настроек", "Закрыть", "Не удалось: {code}",
                    "Выдача — с кассы или после входа", "Раԥхьаӡа иалышәх атәыԥ атәыԥқәа рыхкы аҟны"),
                ["sq"] = L("Stacioni KDS", "Ky ekran nuk është përgatitur të punojë pa hyrje", "Përgatit stacionin",
                    "Punon pa hyrje · {location}", "Çelësi: {level}", "Certifikata e vlefshme deri më {date}",
                    "Stacioni u revokua — përgatiteni sërish", "Cloud-i nuk e njeh këtë stacion — hyni dhe përgatiteni sërish",
                    "Ora e tabletit nuk është verifikuar — shenjat ruhen në pritje të verifikimit", "Hyr për cilësimet", "Mbyll", "Dështoi: {code}",
                    "Dorëzimi bëhet nga arka ose pas hyrjes", "Fillimisht zgjidhni lokalin në menynë e lokaleve"),
                ["sr"] = L("KDS stanica", "Ovaj ekran nije pripremljen za rad bez prijave", "Pripremi stanicu",
                    "Radi bez prijave · {location}", "Ključ: {level}", "Sertifikat važi do {date}",
                    "Stanica je opozvana — pripremite je ponovo", "Oblak ne prepoznaje ovu stanicu — prijavite se i pripremite je ponovo",
                    "Sat tableta nije proveren — oznake se čuvaju dok se vreme ne proveri", "Prijavite se za podešavanja", "Zatvori", "Nije uspelo: {code}",
                    "Predaja se obavlja na kasi ili nakon prijave", "Прво изаберите локацију у менију локација"),
                ["mk"] = L("KDS станица", "Екранот не е подготвен за работа без најава", "Подготви станица",
                    "Работи без најава · {location}", "Клуч: {level}", "Сертификатот важи до {date}",
                    "Станицата е одземена — подгответе ја повторно", "Облакот не ја препознава станицата — најавете се и подгответе ја повторно",
                    "Часовникот на таблетот не е проверен — ознаките се чуваат додека не се провери времето", "Најава за поставки", "Затвори", "Неуспешно: {code}",
                    "Предавањето е на каса или по најава", "Прво изберете локација во менито со локации"),
                ["bg"] = L("KDS станция", "Екранът не е подготвен за работа без вход", "Подготви станцията",
                    "Работи без вход · {location}", "Ключ: {level}", "Сертификатът е валиден до {date}",
                    "Станцията е отменена — подгответе я отново", "Облакът не разпознава станцията — влезте и я подгответе отново",
                    "Часовникът на таблета не е проверен — отметките се пазят до проверка на времето", "Вход за настройки", "Затвори", "Неуспешно: {code}",
                    "Предаването е от касата или след вход", "Първо изберете обекта от менюто с обекти"),
                ["ro"] = L("Stație KDS", "Acest ecran nu este pregătit să funcționeze fără autentificare", "Pregătește stația",
                    "Funcționează fără autentificare · {location}", "Cheie: {level}", "Certificat valabil până la {date}",
                    "Stație revocată — pregătiți-o din nou", "Cloudul nu recunoaște această stație — autentificați-vă și pregătiți-o din nou",
                    "Ceasul tabletei nu este verificat — marcajele se păstrează până la verificarea orei", "Autentificare pentru setări", "Închide", "Eșuat: {code}",
                    "Predarea se face la casă sau după autentificare", "Mai întâi alegeți locația din meniul locațiilor"),
                ["el"] = L("Σταθμός KDS", "Η οθόνη δεν έχει προετοιμαστεί για λειτουργία χωρίς σύνδεση", "Προετοιμασία σταθμού",
                    "Λειτουργεί χωρίς σύνδεση · {location}", "Κλειδί: {level}", "Το πιστοποιητικό ισχύει έως {date}",
                    "Ο σταθμός ανακλήθηκε — προετοιμάστε τον ξανά", "Το cloud δεν αναγνωρίζει τον σταθμό — συνδεθείτε και προετοιμάστε τον ξανά",
                    "Το ρολόι του tablet δεν έχει επαληθευτεί — οι σημάνσεις φυλάσσονται μέχρι τον έλεγχο της ώρας", "Σύνδεση για ρυθμίσεις", "Κλείσιμο", "Απέτυχε: {code}",
                    "Η παράδοση γίνεται από το ταμείο ή μετά τη σύνδεση", "Επιλέξτε πρώτα το κατάστημα από το μενού καταστημάτων"),
                ["nl"] = L("KDS-station", "Dit scherm is niet voorbereid om zonder aanmelding te werken", "Station voorbereiden",
                    "Werkt zonder aanmelding · {location}", "Sleutel: {level}", "Certificaat geldig tot {date}",
                    "Station ingetrokken — bereid het opnieuw voor", "De cloud herkent dit station niet — meld je aan en bereid het opnieuw voor",
                    "Tabletklok niet geverifieerd — markeringen worden bewaard tot de tijd is gecontroleerd", "Aanmelden voor instellingen", "Sluiten", "Mislukt: {code}",
                    "Uitgifte gebeurt aan de kassa of na aanmelding", "Kies eerst de locatie in het locatiemenu"),
                ["mt"] = L("Stazzjon KDS", "Dan l-iskrin mhuwiex ippreparat biex jaħdem mingħajr dħul", "Ipprepara l-istazzjon",
                    "Jaħdem mingħajr dħul · {location}", "Ċavetta: {level}", "Ċertifikat validu sa {date}",
                    "L-istazzjon ġie revokat — erġa’ pprepara", "Il-cloud ma jagħrafx dan l-istazzjon — idħol u erġa’ pprepara",
                    "L-arloġġ tat-tablet mhuwiex ivverifikat — il-marki jinżammu sakemm jiġi vverifikat il-ħin", "Idħol għas-settings", "Agħlaq", "Falla: {code}",
                    "L-għoti jsir mill-kaxxa jew wara d-dħul", "L-ewwel agħżel il-post mill-menu tal-postijiet"),
                ["sv"] = L("KDS-station", "Skärmen är inte förberedd för att fungera utan inloggning", "Förbered stationen",
                    "Fungerar utan inloggning · {location}", "Nyckel: {level}", "Certifikatet gäller till {date}",
                    "Stationen har återkallats — förbered den igen", "Molnet känner inte igen stationen — logga in och förbered den igen",
                    "Surfplattans klocka är inte verifierad — markeringar sparas tills tiden har kontrollerats", "Logga in för inställningar", "Stäng", "Misslyckades: {code}",
                    "Utlämning sker i kassan eller efter inloggning", "Välj först platsen i platsmenyn"),
                ["no"] = L("KDS-stasjon", "Skjermen er ikke klargjort for å fungere uten pålogging", "Klargjør stasjonen",
                    "Fungerer uten pålogging · {location}", "Nøkkel: {level}", "Sertifikatet er gyldig til {date}",
                    "Stasjonen er tilbakekalt — klargjør den på nytt", "Skyen gjenkjenner ikke stasjonen — logg inn og klargjør den på nytt",
                    "Nettbrettets klokke er ikke bekreftet — markeringer lagres til tiden er kontrollert", "Logg inn for innstillinger", "Lukk", "Mislyktes: {code}",
                    "Utlevering skjer i kassen eller etter pålogging", "Velg først stedet i stedsmenyen"),
                ["da"] = L("KDS-station", "Skærmen er ikke klargjort til at fungere uden login", "Klargør stationen",
                    "Kører uden login · {location}", "Nøgle: {level}", "Certifikatet gælder til {date}",
                    "Stationen er tilbagekaldt — klargør den igen", "Skyen genkender ikke stationen — log ind og klargør den igen",
                    "Tablettens ur er ikke bekræftet — markeringer gemmes, indtil tiden er kontrolleret", "Log ind for indstillinger", "Luk", "Mislykkedes: {code}",
                    "Udlevering sker i kassen eller efter login", "Vælg først stedet i stedmenuen"),
                ["fi"] = L("KDS-asema", "Näyttöä ei ole valmisteltu toimimaan ilman kirjautumista", "Valmistele asema",
                    "Toimii ilman kirjautumista · {location}", "Avain: {level}", "Varmenne voimassa {date} asti",
                    "Asema on peruttu — valmistele se uudelleen", "Pilvi ei tunnista asemaa — kirjaudu ja valmistele se uudelleen",
                    "Tabletin kelloa ei ole tarkistettu — merkinnät tallennetaan, kunnes aika on tarkistettu", "Kirjaudu asetuksia varten", "Sulje", "Epäonnistui: {code}",
                    "Luovutus tehdään kassalta tai kirjautumisen jälkeen", "Valitse ensin toimipiste toimipistevalikosta"),
                ["cs"] = L("Stanice KDS", "Tato obrazovka není připravena na práci bez přihlášení", "Připravit stanici",
                    "Funguje bez přihlášení · {location}", "Klíč: {level}", "Certifikát platí do {date}",
                    "Stanice byla odvolána — připravte ji znovu", "Cloud tuto stanici nerozpoznává — přihlaste se a připravte ji znovu",
                    "Hodiny tabletu nejsou ověřeny — značky se ukládají do ověření času", "Přihlásit se pro nastavení", "Zavřít", "Nezdařilo se: {code}",
                    "Výdej se provádí na pokladně nebo po přihlášení", "Nejprve vyberte provozovnu v nabídce provozoven"),
                ["hu"] = L("KDS-állomás", "A képernyő nincs felkészítve bejelentkezés nélküli működésre", "Állomás előkészítése",
                    "Bejelentkezés nélkül működik · {location}", "Kulcs: {level}", "A tanúsítvány érvényes eddig: {date}",
                    "Az állomást visszavonták — készítse elő újra", "A felhő nem ismeri fel az állomást — jelentkezzen be és készítse elő újra",
                    "A tablet órája nincs ellenőrizve — a jelölések megmaradnak az idő ellenőrzéséig", "Bejelentkezés a beállításokhoz", "Bezárás", "Sikertelen: {code}",
                    "Az átadás a kasszánál vagy bejelentkezés után történik", "Először válassza ki a helyszínt a helyszínek menüjében"),
                ["hr"] = L("KDS stanica", "Ovaj zaslon nije pripremljen za rad bez prijave", "Pripremi stanicu",
                    "Radi bez prijave · {location}", "Ključ: {level}", "Certifikat vrijedi do {date}",
                    "Stanica je opozvana — pripremite je ponovno", "Oblak ne prepoznaje ovu stanicu — prijavite se i pripremite je ponovno",
                    "Sat tableta nije provjeren — oznake se čuvaju dok se vrijeme ne provjeri", "Prijava za postavke", "Zatvori", "Nije uspjelo: {code}",
                    "Predaja se obavlja na blagajni ili nakon prijave", "Najprije odaberite lokaciju u izborniku lokacija"),
                ["lt"] = L("KDS stotis", "Šis ekranas neparuoštas veikti be prisijungimo", "Paruošti stotį",
                    "Veikia be prisijungimo · {location}", "Raktas: {level}", "Sertifikatas galioja iki {date}",
                    "Stotis atšaukta — paruoškite iš naujo", "Debesis neatpažįsta šios stoties — prisijunkite ir paruoškite iš naujo",
                    "Planšetės laikrodis nepatikrintas — žymos saugomos, kol bus patikrintas laikas", "Prisijungti nustatymams", "Uždaryti", "Nepavyko: {code}",
                    "Išdavimas — kasoje arba prisijungus", "Pirmiausia pasirinkite vietą vietų meniu"),
                ["th"] = L("สถานี KDS", "หน้าจอนี้ยังไม่พร้อมทำงานโดยไม่ต้องลงชื่อเข้าใช้", "เตรียมสถานี",
                    "ทำงานโดยไม่ต้องลงชื่อเข้าใช้ · {location}", "คีย์: {level}", "ใบรับรองใช้ได้ถึง {date}",
                    "สถานีถูกเพิกถอน — โปรดเตรียมใหม่", "คลาวด์ไม่รู้จักสถานีนี้ — ลงชื่อเข้าใช้และเตรียมใหม่",
                    "นาฬิกาแท็บเล็ตยังไม่ได้ตรวจสอบ — เก็บเครื่องหมายไว้ระหว่างรอตรวจสอบเวลา", "ลงชื่อเข้าใช้เพื่อการตั้งค่า", "ปิด", "ไม่สำเร็จ: {code}",
                    "การส่งมอบทำที่จุดขายหรือหลังลงชื่อเข้าใช้", "โปรดเลือกสาขาในเมนูสาขาก่อน"),
                ["ms"] = L("Stesen KDS", "Skrin ini belum disediakan untuk berfungsi tanpa log masuk", "Sediakan stesen",
                    "Berfungsi tanpa log masuk · {location}", "Kunci: {level}", "Sijil sah hingga {date}",
                    "Stesen dibatalkan — sediakan semula", "Awan tidak mengenali stesen ini — log masuk dan sediakan semula",
                    "Jam tablet belum disahkan — tanda disimpan sementara menunggu semakan masa", "Log masuk untuk tetapan", "Tutup", "Gagal: {code}",
                    "Penyerahan dibuat di kaunter atau selepas log masuk", "Pilih lokasi dahulu dalam menu lokasi")
            };
    }
}
