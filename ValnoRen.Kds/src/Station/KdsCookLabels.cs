/*
 * Supplies the cook sign-in screen's text in many languages, one immutable record of sixteen
 * strings per locale code. Each record is built by passing its strings in declaration order to a
 * private helper, which maps them to the record's parameters by position. The records live in a
 * static dictionary keyed by lowercase locale codes. Of resolves a requested locale in three
 * steps: exact code, then the part before the first '-' or '_', then English. Several strings
 * carry placeholders such as {name}, {sec}, {time} and {n}, which the caller must fill in; this
 * code does not substitute them.
 */
namespace ValnoRen.Station;

/// <summary>Word-only localized strings of the cook sign-in.</summary>
/// <param name="PickCook">Prompt to pick the cook.</param>
/// <param name="EnterPin">Placeholder of the PIN field for the given name.</param>
/// <param name="WrongPin">Wrong PIN.</param>
/// <param name="Delayed">Wait status ({sec}).</param>
/// <param name="Locked">Lockout status.</param>
/// <param name="SignedIn">Current cook status ({name}).</param>
/// <param name="ViewOnly">Status in station mode.</param>
/// <param name="SwitchCook">Button: switch cook.</param>
/// <param name="SignOut">Button: sign out.</param>
/// <param name="NeedPin">Mark in list: the cook has no PIN.</param>
/// <param name="NoCooks">Hint: no cook has a PIN.</param>
/// <param name="SetPinHint">Hint: who sets the PIN.</param>
/// <param name="AutoSignOut">Label before the auto sign-out minutes.</param>
/// <param name="Never">Minutes option: never.</param>
/// <param name="Minutes">Minutes option ({n}).</param>
/// <param name="Cancel">Button: cancel.</param>
public sealed record KdsCookLabels(
    string PickCook, string EnterPin, string WrongPin, string Delayed, string Locked, string SignedIn,
    string ViewOnly, string SwitchCook, string SignOut, string NeedPin, string NoCooks, string SetPinHint,
    string AutoSignOut, string Never, string Minutes, string Cancel)
{
    /// <summary>
    /// Builds a record by index, so s[0] becomes PickCook, s[12] AutoSignOut, s[13] Never and s[15]
    /// Cancel. The order of the strings in each call is the only thing that decides which field
    /// they fill. All sixteen fields are strings, so two swapped entries still compile and show the
    /// wrong text. A call with fewer than sixteen strings throws IndexOutOfRangeException when the
    /// type is first initialised, which breaks every lookup. Any strings after the sixteenth are
    /// ignored. A new field in the record needs a new index here and a new string, in the same
    /// position, in every locale entry.
    /// </summary>
    private static KdsCookLabels L(params string[] s) => new(
        s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13], s[14], s[15]);

    public static readonly IReadOnlyDictionary<string, KdsCookLabels> Locales = new Dictionary<string, KdsCookLabels>(StringComparer.Ordinal)
    {
        ["ka"] = L("ვინ ამზადებს? აირჩიეთ თქვენი თავი", "{name}: შეიყვანეთ PIN", "PIN არასწორია", "მოიცადეთ {sec} წმ",
            "შესვლა დაბლოკილია {time}-მდე", "მზარეული: {name}", "მხოლოდ ნახვა — შედით PIN-ით", "მზარეულის შეცვლა", "გასვლა",
            "PIN არ არის", "PIN-იანი მზარეული არ არის — ნიშნები ეკრანის სახელით", "PIN-ს ადმინისტრატორი აყენებს განყოფილებაში «თანამშრომლები»",
            "ავტომატური გასვლა", "არ გავიდეს", "{n} წთ", "გაუქმება"),
        ["en"] = L("Who is cooking? Choose yourself", "{name}: enter PIN", "Wrong PIN", "Wait {sec} s", "Sign-in locked until {time}", "Cook: {name}",
            "View only — sign in with PIN", "Switch cook", "Sign out", "no PIN", "No cooks with a PIN — marks are made on behalf of the screen",
            "The PIN is set by an administrator in Staff", "Auto sign-out", "never", "{n} min", "Cancel"),
        ["ru"] = L("Кто готовит? Выберите себя", "{name}: введите PIN", "Неверный PIN", "Подождите {sec} с", "Вход заблокирован до {time}",
            "Повар: {name}", "Только просмотр — войдите по PIN", "Сменить повара", "Выйти", "нет PIN", "Нет поваров с PIN — отметки от имени экрана",
            "PIN задаёт администратор в разделе «Сотрудники»", "Автовыход", "не выходить", "{n} мин", "Отмена"),
        ["tr"] = L("Kim pişiriyor? Kendinizi seçin", "{name}: PIN girin", "Yanlış PIN", "{sec} sn bekleyin", "Giriş {time} saatine kadar kilitli",
            "Aşçı: {name}", "Yalnızca görüntüleme — PIN ile giriş yapın", "Aşçıyı değiştir", "Çıkış", "PIN yok",
            "PIN'i olan aşçı yok — işaretler ekran adına yapılıyor", "PIN'i yönetici Personel bölümünde belirler", "Otomatik çıkış", "çıkma",
            "{n} dk", "İptal"),
        ["hy"] = L("Ո՞վ է պատրաստում։ Ընտրեք ձեզ", "{name}՝ մուտքագրեք PIN", "Սխալ PIN", "Սպասեք {sec} վ", "Մուտքն արգելափակված է մինչև {time}",
            "Խոհարար՝ {name}", "Միայն դիտում — մուտք գործեք PIN-ով", "Փոխել խոհարարին", "Ելք", "PIN չկա",
            "PIN-ով խոհարար չկա — նշումները էկրանի անունից են", "PIN-ը սահմանում է ադմինիստրատորը «Աշխատակիցներ» բաժնում",
            "Ավտոմատ ելք", "չելնել", "{n} ր", "Չեղարկել"),
        ["zh"] = L("谁在做菜？请选择您自己", "{name}：请输入 PIN", "PIN 错误", "请等待 {sec} 秒", "登录已锁定至 {time}", "厨师：{name}",
            "仅查看 — 请用 PIN 登录", "切换厨师", "退出", "无 PIN", "没有设置 PIN 的厨师 — 标记以本屏幕名义记录",
            "PIN 由管理员在“员工”中设置", "自动退出", "从不", "{n} 分钟", "取消"),
        ["hi"] = L("कौन पका रहा है? खुद को चुनें", "{name}: PIN दर्ज करें", "गलत PIN", "{sec} सेकंड प्रतीक्षा करें", "साइन-इन {time} तक लॉक है",
            "शेफ: {name}", "केवल देखना — PIN से साइन इन करें", "शेफ बदलें", "साइन आउट", "PIN नहीं", "PIN वाला कोई शेफ नहीं — निशान स्क्रीन के नाम से",
            "PIN व्यवस्थापक «कर्मचारी» अनुभाग में सेट करता है", "स्वतः साइन-आउट", "कभी नहीं", "{n} मिनट", "रद्द करें"),
        ["es"] = L("¿Quién cocina? Elíjase", "{name}: introduzca el PIN", "PIN incorrecto", "Espere {sec} s", "Acceso bloqueado hasta las {time}", "Cocinero: {name}",
            "Solo ver: entre con PIN", "Cambiar cocinero", "Salir", "sin PIN", "No hay cocineros con PIN: las marcas se hacen en nombre de la pantalla",
            "El PIN lo define un administrador en Personal", "Salida automática", "nunca", "{n} min", "Cancelar"),
        ["fr"] = L("Qui cuisine ? Choisissez-vous", "{name} : saisissez le PIN", "PIN incorrect", "Patientez {sec} s", "Connexion bloquée jusqu’à {time}",
            "Cuisinier : {name}", "Consultation seule — connectez-vous avec le PIN", "Changer de cuisinier", "Se déconnecter", "pas de PIN",
            "Aucun cuisinier avec PIN — les marques sont faites au nom de l’écran", "Le PIN est défini par un administrateur dans Personnel",
            "Déconnexion auto", "jamais", "{n} min", "Annuler"),
        ["ar"] = L("من يطبخ؟ اختر نفسك", "{name}: أدخل رمز PIN", "رمز PIN غير صحيح", "انتظر {sec} ث", "الدخول مقفل حتى {time}",
            "الطاهي: {name}", "عرض فقط — سجّل الدخول برمز PIN", "تغيير الطاهي", "خروج", "بلا PIN", "لا يوجد طهاة لديهم PIN — العلامات باسم الشاشة",
            "يضبط المسؤول رمز PIN في قسم «الموظفون»", "خروج تلقائي", "أبدًا", "{n} د", "إلغاء"),
        ["bn"] = L("কে রান্না করছেন? নিজেকে বেছে নিন", "{name}: PIN দিন", "ভুল PIN", "{sec} সে. অপেক্ষা করুন", "{time} পর্যন্ত সাইন-ইন লক",
            "রাঁধুনি: {name}", "শুধু দেখা — PIN দিয়ে সাইন ইন করুন", "রাঁধুনি বদলান", "সাইন আউট", "PIN নেই",
            "PIN সহ কোনো রাঁধুনি নেই — চিহ্ন স্ক্রিনের নামে", "PIN প্রশাসক «কর্মী» বিভাগে সেট করেন", "স্বয়ংক্রিয় সাইন-আউট", "কখনো না",
            "{n} মিনিট", "বাতিল"),
        ["pt"] = L("Quem está cozinhando? Escolha você", "{name}: digite o PIN", "PIN incorreto", "Aguarde {sec} s", "Entrada bloqueada até {time}",
            "Cozinheiro: {name}", "Somente visualização — entre com PIN", "Trocar cozinheiro", "Sair", "sem PIN",
            "Nenhum cozinheiro com PIN — as marcações são feitas em nome da tela", "O PIN é definido por um administrador em Equipe", "Saída automática",
            "nunca", "{n} min", "Cancelar"),
        ["id"] = L("Siapa yang memasak? Pilih diri Anda", "{name}: masukkan PIN", "PIN salah", "Tunggu {sec} dtk", "Masuk dikunci hingga {time}",
            "Juru masak: {name}", "Hanya lihat — masuk dengan PIN", "Ganti juru masak", "Keluar", "tanpa PIN",
            "Tidak ada juru masak dengan PIN — tanda dibuat atas nama layar", "PIN diatur administrator di bagian Staf", "Keluar otomatis",
            "tidak pernah", "{n} mnt", "Batal"),
        ["ur"] = L("کون پکا رہا ہے؟ اپنا نام چنیں", "{name}: PIN درج کریں", "غلط PIN", "{sec} سیکنڈ انتظار کریں", "سائن اِن {time} تک مقفل ہے",
            "باورچی: {name}", "صرف دیکھنا — PIN سے سائن اِن کریں", "باورچی بدلیں", "سائن آؤٹ", "PIN نہیں",
            "PIN والا کوئی باورچی نہیں — نشانات اسکرین کے نام سے", "PIN منتظم «عملہ» حصے میں مقرر کرتا ہے", "خودکار سائن آؤٹ", "کبھی نہیں",
            "{n} منٹ", "منسوخ"),
        ["de"] = L("Wer kocht? Wählen Sie sich aus", "{name}: PIN eingeben", "Falsche PIN", "Bitte {sec} s warten", "Anmeldung gesperrt bis {time}",
            "Koch: {name}", "Nur ansehen – mit PIN anmelden", "Koch wechseln", "Abmelden", "keine PIN", "Keine Köche mit PIN – Markierungen im Namen des Bildschirms",
            "Die PIN legt ein Administrator unter „Mitarbeiter“ fest", "Automatisch abmelden", "nie", "{n} Min.", "Abbrechen"),
        ["ja"] = L("調理担当は？ 自分を選んでください", "{name}: PIN を入力", "PIN が違います", "{sec} 秒お待ちください", "{time} までサインインはロックされています",
            "調理担当: {name}", "表示のみ — PIN でサインイン", "担当を交代", "サインアウト", "PIN なし", "PIN を持つ調理担当がいません — マークは画面の名義で記録されます",
            "PIN は管理者が「スタッフ」で設定します", "自動サインアウト", "しない", "{n} 分", "キャンセル"),
        ["ko"] = L("누가 조리하나요? 본인을 선택하세요", "{name}: PIN 입력", "PIN이 틀렸습니다", "{sec}초 기다리세요", "{time}까지 로그인 잠김",
            "조리사: {name}", "보기 전용 — PIN으로 로그인", "조리사 변경", "로그아웃", "PIN 없음", "PIN이 있는 조리사가 없음 — 표시는 화면 명의로 기록",
            "PIN은 관리자가 ‘직원’에서 설정합니다", "자동 로그아웃", "안 함", "{n}분", "취소"),
        ["vi"] = L("Ai đang nấu? Hãy chọn bạn", "{name}: nhập PIN", "PIN sai", "Chờ {sec} giây", "Đăng nhập bị khóa đến {time}",
            "Đầu bếp: {name}", "Chỉ xem — đăng nhập bằng PIN", "Đổi đầu bếp", "Đăng xuất", "chưa có PIN",
            "Không có đầu bếp nào có PIN — dấu được ghi dưới tên màn hình", "PIN do quản trị viên đặt trong mục Nhân viên", "Tự đăng xuất",
            "không bao giờ", "{n} phút", "Hủy"),
        ["it"] = L("Chi cucina? Scegli te stesso", "{name}: inserisci il PIN", "PIN errato", "Attendi {sec} s", "Accesso bloccato fino alle {time}",
            "Cuoco: {name}", "Solo visualizzazione — accedi con il PIN", "Cambia cuoco", "Esci", "nessun PIN",
            "Nessun cuoco con PIN — i segni sono a nome dello schermo", "Il PIN lo imposta un amministratore in Personale", "Uscita automatica",
            "mai", "{n} min", "Annulla"),
        ["pl"] = L("Kto gotuje? Wybierz siebie", "{name}: wpisz PIN", "Błędny PIN", "Poczekaj {sec} s", "Logowanie zablokowane do {time}",
            "Kucharz: {name}", "Tylko podgląd — zaloguj się PIN-em", "Zmień kucharza", "Wyloguj", "brak PIN",
            "Brak kucharzy z PIN — oznaczenia w imieniu ekranu", "PIN ustawia administrator w sekcji Personel", "Automatyczne wylogowanie",
            "nigdy", "{n} min", "Anuluj"),
        ["uk"] = L("Хто готує? Оберіть себе", "{name}: введіть PIN", "Невірний PIN", "Зачекайте {sec} с", "Вхід заблоковано до {time}",
            "Кухар: {name}", "Лише перегляд — увійдіть за PIN", "Змінити кухаря", "Вийти", "немає PIN", "Немає кухарів з PIN — позначки від імені екрана",
            "PIN задає адміністратор у розділі «Співробітники»", "Автовихід", "не виходити", "{n} хв", "Скасувати"),
        ["fa"] = L("چه کسی آشپزی می\u200Cکند؟ خودتان را انتخاب کنید", "{name}: PIN را وارد کنید", "PIN نادرست", "{sec} ثانیه صبر کنید",
            "ورود تا {time} قفل است", "آشپز: {name}", "فقط مشاهده — با PIN وارد شوید", "تغییر آشپز", "خروج", "بدون PIN",
            "آشپزی با PIN نیست — علامت\u200Cها به نام صفحه ثبت می\u200Cشوند", "PIN را مدیر در بخش «کارکنان» تنظیم می\u200Cکند", "خروج خودکار", "هرگز", "{n} دقیقه", "لغو"),
        ["he"] = L("מי מבשל? בחרו את עצמכם", "{name}: הזינו PIN", "PIN שגוי", "המתינו {sec} שנ׳", "הכניסה נעולה עד {time}",
            "טבח: {name}", "צפייה בלבד — התחברו עם PIN", "החלפת טבח", "יציאה", "אין PIN",
            "אין טבחים עם PIN — הסימונים בשם המסך", "את ה-PIN מגדיר מנהל בחלק «עובדים»", "יציאה אוטומטית", "אף פעם", "{n} דק׳", "ביטול"),
        ["az"] = L("Kim bişirir? Özünüzü seçin", "{name}: PIN daxil edin", "Yanlış PIN", "{sec} san gözləyin", "Giriş {time} qədər bloklanıb",
            "Aşpaz: {name}", "Yalnız baxış — PIN ilə daxil olun", "Aşpazı dəyiş", "Çıxış", "PIN yoxdur", "PIN-i olan aşpaz yoxdur — işarələr ekran adından",
            "PIN-i administrator «İşçilər» bölməsində təyin edir", "Avtomatik çıxış", "çıxma", "{n} dəq", "Ləğv et"),
        ["kk"] = L("Кім дайындайды? Өзіңізді таңдаңыз", "{name}: PIN енгізіңіз", "PIN қате", "{sec} с күтіңіз", "Кіру {time} дейін бұғатталған",
            "Аспазшы: {name}", "Тек қарау — PIN арқылы кіріңіз", "Аспазшыны ауыстыру", "Шығу", "PIN жоқ",
            "PIN бар аспазшы жоқ — белгілер экран атынан", "PIN-ді әкімші «Қызметкерлер» бөлімінде орнатады", "Автошығу", "шықпау", "{n} мин", "Бас тарту"),
        ["uz"] = L("Kim pishiryapti? O‘zingizni tanlang", "{name}: PIN kiriting", "PIN noto‘g‘ri", "{sec} s kuting", "Kirish {time} gacha bloklangan",
            "Oshpaz: {name}", "Faqat ko‘rish — PIN bilan kiring", "Oshpazni almashtirish", "Chiqish", "PIN yo‘q",
            "PIN’li oshpaz yo‘q — belgilar ekran nomidan", "PIN’ni administrator «Xodimlar» bo‘limida o‘rnatadi", "Avtomatik chiqish",
            "chiqmaslik", "{n} daq", "Bekor qilish"),
        ["ab"] = L("Кто готовит? Выберите себя", "{name}: введите PIN", "Неверный PIN", "Подождите {sec} с", "Вход заблокирован до {time}",
            "Повар: {name}", "Только просмотр — войдите по PIN", "Сменить повара", "Выйти", "нет PIN", "Нет поваров с PIN — отметки от имени экрана",
            "PIN задаёт администратор в разделе «Сотрудники»", "Автовыход", "не выходить", "{n} мин", "Отмена"),
        ["sq"] = L("Kush po gatuan? Zgjidhni veten", "{name}: shkruani PIN-in", "PIN i gabuar", "Prisni {sec} s", "Hyrja e bllokuar deri në {time}",
            "Kuzhinier: {name}", "Vetëm shikim — hyni me PIN", "Ndrysho kuzhinierin", "Dil", "pa PIN",
            "Asnjë kuzhinier me PIN — shenjat bëhen në emër të ekranit", "PIN-in e vendos administratori te Stafi", "Dalje automatike", "kurrë",
            "{n} min", "Anulo"),
        ["sr"] = L("Ko kuva? Izaberite sebe", "{name}: unesite PIN", "Pogrešan PIN", "Sačekajte {sec} s", "Prijava zaključana do {time}",
            "Kuvar: {name}", "Samo pregled — prijavite se PIN-om", "Promeni kuvara", "Odjava", "nema PIN", "Nema kuvara sa PIN-om — oznake u ime ekrana",
            "PIN postavlja administrator u odeljku Zaposleni", "Automatska odjava", "nikad", "{n} min", "Otkaži"),
        ["mk"] = L("Кој готви? Изберете се себеси", "{name}: внесете PIN", "Погрешен PIN", "Почекајте {sec} с", "Најавата е заклучена до {time}",
            "Готвач: {name}", "Само преглед — најавете се со PIN", "Смени готвач", "Одјава", "нема PIN", "Нема готвачи со PIN — ознаките се во име на екранот",
            "PIN го поставува администратор во „Вработени“", "Автоматска одјава", "никогаш", "{n} мин", "Откажи"),
        ["bg"] = L("Кой готви? Изберете себе си", "{name}: въведете PIN", "Грешен PIN", "Изчакайте {sec} с", "Входът е заключен до {time}",
            "Готвач: {name}", "Само преглед — влезте с PIN", "Смяна на готвача", "Изход", "няма PIN", "Няма готвачи с PIN — отметките са от името на екрана",
            "PIN се задава от администратор в „Служители“", "Автоматичен изход", "никога", "{n} мин", "Отказ"),
        ["ro"] = L("Cine gătește? Alegeți-vă", "{name}: introduceți PIN-ul", "PIN greșit", "Așteptați {sec} s", "Autentificare blocată până la {time}",
            "Bucătar: {name}", "Doar vizualizare — intrați cu PIN", "Schimbă bucătarul", "Ieșire", "fără PIN",
            "Niciun bucătar cu PIN — marcajele sunt în numele ecranului", "PIN-ul îl setează un administrator în Personal", "Ieșire automată",
            "niciodată", "{n} min", "Anulează"),
        ["el"] = L("Ποιος μαγειρεύει; Επιλέξτε τον εαυτό σας", "{name}: εισαγάγετε PIN", "Λάθος PIN", "Περιμένετε {sec} δ", "Η σύνδεση κλειδώθηκε έως {time}",
            "Μάγειρας: {name}", "Μόνο προβολή — συνδεθείτε με PIN", "Αλλαγή μάγειρα", "Αποσύνδεση", "χωρίς PIN",
            "Κανένας μάγειρας με PIN — οι σημάνσεις γίνονται εκ μέρους της οθόνης", "Το PIN ορίζει διαχειριστής στο «Προσωπικό»", "Αυτόματη αποσύνδεση",
            "ποτέ", "{n} λεπ", "Άκυρο"),
        ["nl"] = L("Wie kookt er? Kies uzelf", "{name}: voer pincode in", "Onjuiste pincode", "Wacht {sec} s", "Aanmelden geblokkeerd tot {time}",
            "Kok: {name}", "Alleen bekijken — meld u aan met pincode", "Kok wisselen", "Afmelden", "geen pincode",
            "Geen koks met pincode — markeringen namens het scherm", "De pincode stelt een beheerder in bij Personeel", "Automatisch afmelden",
            "nooit", "{n} min", "Annuleren"),
        ["mt"] = L("Min qed isajjar? Agħżel lilek innifsek", "{name}: daħħal il-PIN", "PIN ħażin", "Stenna {sec} s", "Id-dħul imblukkat sa {time}",
            "Kok: {name}", "Wiri biss — idħol bil-PIN", "Ibdel il-kok", "Oħroġ", "l-ebda PIN", "L-ebda kok b’PIN — il-marki f’isem l-iskrin",
            "Il-PIN jissettjah amministratur fl-Istaff", "Ħruġ awtomatiku", "qatt", "{n} min", "Ikkanċella"),
        ["sv"] = L("Vem lagar mat? Välj dig själv", "{name}: ange PIN", "Fel PIN", "Vänta {sec} s", "Inloggning låst till {time}",
            "Kock: {name}", "Endast visning — logga in med PIN", "Byt kock", "Logga ut", "ingen PIN",
            "Inga kockar med PIN — markeringar görs i skärmens namn", "PIN anges av en administratör under Personal", "Automatisk utloggning",
            "aldrig", "{n} min", "Avbryt"),
        ["no"] = L("Hvem lager mat? Velg deg selv", "{name}: skriv inn PIN", "Feil PIN", "Vent {sec} s", "Pålogging låst til {time}",
            "Kokk: {name}", "Kun visning — logg på med PIN", "Bytt kokk", "Logg ut", "ingen PIN", "Ingen kokker med PIN — markeringer gjøres på vegne av skjermen",
            "PIN settes av en administrator under Ansatte", "Automatisk utlogging", "aldri", "{n} min", "Avbryt"),
        ["da"] = L("Hvem laver mad? Vælg dig selv", "{name}: indtast PIN", "Forkert PIN", "Vent {sec} s", "Login låst til {time}",
            "Kok: {name}", "Kun visning — log ind med PIN", "Skift kok", "Log ud", "ingen PIN", "Ingen kokke med PIN — markeringer laves på skærmens vegne",
            "PIN sættes af en administrator under Personale", "Automatisk log ud", "aldrig", "{n} min", "Annuller"),
        ["fi"] = L("Kuka kokkaa? Valitse itsesi", "{name}: anna PIN", "Väärä PIN", "Odota {sec} s", "Kirjautuminen lukittu klo {time} asti",
            "Kokki: {name}", "Vain katselu — kirjaudu PIN-koodilla", "Vaihda kokkia", "Kirjaudu ulos", "ei PIN-koodia",
            "Ei kokkeja, joilla on PIN — merkinnät näytön nimissä", "PIN-koodin asettaa ylläpitäjä kohdassa Henkilöstö", "Automaattinen uloskirjautuminen",
            "ei koskaan", "{n} min", "Peruuta"),
        ["cs"] = L("Kdo vaří? Vyberte sebe", "{name}: zadejte PIN", "Chybný PIN", "Počkejte {sec} s", "Přihlášení zablokováno do {time}",
            "Kuchař: {name}", "Jen prohlížení — přihlaste se PINem", "Změnit kuchaře", "Odhlásit", "bez PINu",
            "Žádní kuchaři s PINem — značky jménem obrazovky", "PIN nastavuje správce v sekci Zaměstnanci", "Automatické odhlášení", "nikdy",
            "{n} min", "Zrušit"),
        ["hu"] = L("Ki főz? Válassza ki magát", "{name}: adja meg a PIN-t", "Hibás PIN", "Várjon {sec} mp-et", "A belépés {time}-ig zárolva",
            "Szakács: {name}", "Csak megtekintés — lépjen be PIN-nel", "Szakácsváltás", "Kijelentkezés", "nincs PIN",
            "Nincs PIN-nel rendelkező szakács — a jelölések a képernyő nevében", "A PIN-t adminisztrátor állítja be a Munkatársak részben",
            "Automatikus kijelentkezés", "soha", "{n} perc", "Mégse"),
        ["hr"] = L("Tko kuha? Odaberite sebe", "{name}: unesite PIN", "Pogrešan PIN", "Pričekajte {sec} s", "Prijava zaključana do {time}",
            "Kuhar: {name}", "Samo pregled — prijavite se PIN-om", "Promijeni kuhara", "Odjava", "nema PIN-a",
            "Nema kuhara s PIN-om — oznake u ime zaslona", "PIN postavlja administrator u odjeljku Zaposlenici", "Automatska odjava",
            "nikad", "{n} min", "Odustani"),
        ["lt"] = L("Kas gamina? Pasirinkite save", "{name}: įveskite PIN", "Neteisingas PIN", "Palaukite {sec} s", "Prisijungimas užrakintas iki {time}",
            "Virėjas: {name}", "Tik peržiūra — prisijunkite su PIN", "Keisti virėją", "Atsijungti", "nėra PIN",
            "Nėra virėjų su PIN — žymos ekrano vardu", "PIN nustato administratorius skiltyje „Darbuotojai“", "Automatinis atsijungimas",
            "niekada", "{n} min", "Atšaukti"),
        ["th"] = L("ใครกำลังทำอาหาร? เลือกตัวคุณ", "{name}: ใส่ PIN", "PIN ไม่ถูกต้อง", "รอ {sec} วินาที", "การเข้าสู่ระบบถูกล็อกจนถึง {time}",
            "พ่อครัว: {name}", "ดูอย่างเดียว — เข้าสู่ระบบด้วย PIN", "เปลี่ยนพ่อครัว", "ออกจากระบบ", "ไม่มี PIN",
            "ไม่มีพ่อครัวที่มี PIN — การทำเครื่องหมายในนามของหน้าจอ", "ผู้ดูแลตั้ง PIN ในส่วนพนักงาน", "ออกจากระบบอัตโนมัติ", "ไม่ออก", "{n} นาที", "ยกเลิก"),
        ["ms"] = L("Siapa memasak? Pilih diri anda", "{name}: masukkan PIN", "PIN salah", "Tunggu {sec} s", "Log masuk dikunci hingga {time}",
            "Tukang masak: {name}", "Lihat sahaja — log masuk dengan PIN", "Tukar tukang masak", "Log keluar", "tiada PIN",
            "Tiada tukang masak dengan PIN — tanda dibuat bagi pihak skrin", "PIN ditetapkan oleh pentadbir di bahagian Kakitangan", "Log keluar automatik",
            "tidak pernah", "{n} min", "Batal"),
    };

    /// <summary>Locale by code; unknown or empty locale falls back to English.</summary>
    public static KdsCookLabels Of(string locale)
    {
        // A null locale becomes an empty string so the calls below need no null checks. The empty
        // string is not a key, and splitting it gives a single empty segment, so null and "" both
        // end at English. ToLowerInvariant does not depend on the current culture, so "TR" becomes
        // "tr" and "EN" becomes "en" even when the thread culture has different casing rules
        // (Turkish dotless i, for example). Only case is normalised; surrounding whitespace is
        // kept, so " en" matches nothing and falls back to English.
        var code = (locale ?? "").ToLowerInvariant();
        // Treats "ge" as another code for Georgian, so it reaches the "ka" strings. The alias
        // applies only when the whole input is "ge". A regional form such as "ge-GE" is lowercased
        // to "ge-ge", misses the exact lookup, splits to "ge", finds no key and ends at English.
        if (code == "ge") code = "ka";
        // An exact match wins before any splitting, so a full code that is itself a key is
        // returned as is. For example, "de" returns the German record directly.
        if (Locales.TryGetValue(code, out var labels)) return labels;
        // Regional variants like `ar-EG` / `pt-BR` take the word locale.
        var baseCode = code.Split('-', '_')[0];
        // Split on either '-' or '_' and keep the first segment, so "pt-BR" becomes "pt-br" and
        // then "pt", and "zh_Hant_TW" becomes "zh". When there is no separator, the segment is the
        // whole code, which has already missed, so the lookup misses again and the method returns
        // English. The same path sends an unknown code such as "xx-YY" to English. The indexer on
        // "en" throws KeyNotFoundException only if that key is ever removed from Locales.
        return Locales.TryGetValue(baseCode, out var b) ? b : Locales["en"];
    }
}
