/*
 * Defines immutable records for kitchen display settings, a named quantity entry, and localized
 * labels for sound settings. KitchenSoundLabels keeps one static, case-sensitive table from
 * language code to label set. Of lowercases an incoming locale string and cuts it down to its
 * language part. It then looks that code up in the table and falls back to the English entry when
 * the code is missing. Languages exposes the table's keys so callers can list what is available.
 * The table is filled once by its initializer, and nothing shown changes it afterwards.
 */
namespace ValnoRen.Kitchen;

// Null overrides follow the server's values; Brightness defaults to -1 (not set).
public sealed record KdsSettings
{
  /// <summary>
  /// Init-only, so a changed copy has to come from a `with` expression. Record equality compares
  /// this nullable value directly, so null and 0 make two settings objects unequal.
  /// </summary>
  public int? WarnMinOverride { get; init; }

  /// <summary>
  /// Nothing here enforces a range or an order against WarnMinOverride, so a value smaller than the
  /// warn override is accepted as given.
  /// </summary>
  public int? LateMinOverride { get; init; }

  /// <summary>
  /// Has three states: true and false are explicit choices, while null defers as the rule above
  /// describes.
  /// </summary>
  public bool? HideDoneOverride { get; init; }

  /// <summary>
  /// A plain bool with no nullable override form, so it defaults to false and has no server
  /// fallback, unlike the three override properties.
  /// </summary>
  public bool KioskMode { get; init; }

  /// <summary>
  /// The initializer runs only when nothing else sets the value, so `new KdsSettings()` reports
  /// -1f. A `with` copy keeps the source's value instead of resetting to -1f.
  /// </summary>
  public float Brightness { get; init; } = -1f;
}

/// <summary>
/// Qty is a double, so fractional amounts such as 0.5 fit. SoldByWeight is optional in the
/// constructor and is false when omitted.
/// </summary>
public sealed record AllDayEntry(string Name, double Qty, bool SoldByWeight = false);

/// <summary>
/// Holds eight positional strings with value equality. Two lookups that return the same table entry
/// also compare equal to any record built with identical texts.
/// </summary>
public sealed record KitchenSoundLabels(
  string Title,
  string NewChime,
  string LateAlert,
  string Volume,
  string Repeat,
  string RepeatHint,
  string RingOnce,
  string RingContinuous)
{
  /// <summary>
  /// Uses the Ordinal comparer, so keys are case-sensitive and stored in lowercase, which is why Of
  /// lowercases its input first. Each entry passes the eight texts in constructor order: Title,
  /// NewChime, LateAlert, Volume, Repeat, RepeatHint, RingOnce, RingContinuous. Every parameter is
  /// a string, so the compiler will not catch two texts passed in swapped positions. A new language
  /// must follow that same order and use a lowercase key.
  /// </summary>
  static readonly Dictionary<string, KitchenSoundLabels> Locales = new(StringComparer.Ordinal)
  {
    ["en"] = new("Sound", "New-order chime", "Late alert", "Volume", "Repeat", "Continuous keeps ringing every ~10s until the ticket is started", "Once", "Until started"),
    ["ru"] = new("Звук", "Сигнал нового заказа", "Сигнал опоздания", "Громкость", "Повтор", "Непрерывный режим повторяет сигнал каждые ~10с, пока тикет не начат", "Один раз", "Пока не начат"),
    ["ka"] = new("ხმა", "ახალი შეკვეთის სიგნალი", "დაგვიანების სიგნალი", "ხმის სიძლიერე", "გამეორება", "უწყვეტი რეჟიმი იმეორებს სიგნალს ყოველ ~10წმ-ში, სანამ ტიკეტი არ დაიწყება", "ერთხელ", "დაწყებამდე"),
    ["ab"] = new("Ашәаҳәа", "Азаказ ҿыц ашәаҳәа", "Ицәыцәгьоу адырра", "Ашәаҳәа аизҳара", "Ирныҟәоит", "Ирныҟәоит 10 секундк рҟынӡа, абилеҭ алагара аҟынӡа", "Анаҩс", "Алагара аҟынӡа"),
    ["ar"] = new("الصوت", "جرس الطلب الجديد", "تنبيه التأخير", "مستوى الصوت", "التكرار", "التكرار المستمر يستمر في الرنين كل ~10 ثوانٍ حتى يتم بدء التذكرة", "مرة واحدة", "حتى البدء"),
    ["az"] = new("Səs", "Yeni sifariş səsi", "Gecikmə xəbərdarlığı", "Səs həcmi", "Təkrar", "Davamlı rejim bilet başlayana qədər hər ~10 saniyədən bir zəng çalmağa davam edir", "Bir dəfə", "Başlayana qədər"),
    ["bg"] = new("Звук", "Звук за нова поръчка", "Сигнал за закъснение", "Сила на звука", "Повторение", "Непрекъснатият режим продължава да звъни на всеки ~10 сек, докато бележката не бъде стартирана", "Веднъж", "До стартиране"),
    ["bn"] = new("শব্দ", "নতুন-অর্ডার ঘণ্টা", "বিলম্বিত সতর্কতা", "ভলিউম", "পুনরাবৃত্তি", "নিরবিচ্ছিন্ন রাখলে টিকিট শুরু না হওয়া পর্যন্ত প্রতি ~10 সেকেন্ডে বাজতে থাকে", "একবার", "শুরু না হওয়া পর্যন্ত"),
    ["cs"] = new("Zvuk", "Zvuk nové objednávky", "Upozornění na zpoždění", "Hlasitost", "Opakování", "Nepřetržitý režim zvoní přibližně každých 10 s, dokud se účtenka nespustí", "Jednou", "Dokud nezačne"),
    ["da"] = new("Lyd", "Lyd for ny ordre", "Forsinkelsesalarm", "Lydstyrke", "Gentagelse", "Kontinuerlig tilstand fortsætter med at ringe ca. hvert 10. sekund, indtil billetten startes", "Én gang", "Indtil startet"),
    ["de"] = new("Ton", "Neubestellungsklingel", "Verspätungsalarm", "Lautstärke", "Wiederholen", "Kontinuierlich klingelt alle ~10s, bis das Ticket gestartet wird", "Einmal", "Bis gestartet"),
    ["el"] = new("Ήχος", "Ήχος νέας παραγγελίας", "Ειδοποίηση καθυστέρησης", "Ένταση ήχου", "Επανάληψη", "Η συνεχής λειτουργία συνεχίζει να χτυπά κάθε ~10 δευτ. μέχρι να ξεκινήσει το δελτίο", "Μία φορά", "Μέχρι να ξεκινήσει"),
    ["es"] = new("Sonido", "Tono de nuevo pedido", "Alerta tardía", "Volumen", "Repetir", "Continuo sigue sonando cada ~10s hasta que el ticket se inicie", "Una vez", "Hasta que se inicie"),
    ["fa"] = new("صدا", "زنگ سفارش جدید", "هشدار دیرکرد", "حجم", "تکرار", "حالت پیوسته هر ~10 ثانیه زنگ می\u200Cزند تا زمانی که بلیط شروع شود", "یک\u200Cبار", "تا شروع"),
    ["fi"] = new("Ääni", "Uuden tilauksen äänimerkki", "Myöhästymishälytys", "Äänenvoimakkuus", "Toisto", "Jatkuva tila jatkaa soimista noin 10 sekunnin välein, kunnes lippu aloitetaan", "Kerran", "Kunnes aloitettu"),
    ["fr"] = new("Son", "Carillon nouvelle commande", "Alerte de retard", "Volume", "Répéter", "Continu sonne toutes les ~10s jusqu'à ce que le ticket soit démarré", "Une fois", "Jusqu'à démarrage"),
    ["he"] = new("קול", "צליל הזמנה חדשה", "התראת איחור", "עוצמת קול", "חזרה", "מצב רציף ממשיך לצלצל כל כ-10 שניות עד שהכרטיס מתחיל", "פעם אחת", "עד להתחלה"),
    ["hi"] = new("ध्वनि", "नया-ऑर्डर चाइम", "लेट अलर्ट", "वॉल्यूम", "दोहराएं", "निरंतर तब तक बजता रहता है जब तक कि टिकट शुरू नहीं होता", "एक बार", "शुरू होने तक"),
    ["hr"] = new("Zvuk", "Zvuk nove narudžbe", "Upozorenje o kašnjenju", "Glasnoća", "Ponavljanje", "Neprekidni način nastavlja zvoniti otprilike svakih 10 s dok se listić ne pokrene", "Jednom", "Do pokretanja"),
    ["hu"] = new("Hang", "Új rendelés hangja", "Késés riasztás", "Hangerő", "Ismétlés", "A folyamatos mód kb. 10 másodpercenként tovább cseng, amíg a jegyet el nem indítják", "Egyszer", "Indításig"),
    ["hy"] = new("Ձայն", "Նոր պատվերի զանգ", "Ուշացման ազդանշան", "Ծավալ", "Կրկնել", "Շարունակականը շարունակում է զանգել յուրաքանչյուր ~10 վրկ մինչև տոմսը սկսվի", "Մի անգամ", "Մինչև սկսվի"),
    ["id"] = new("Suara", "Dering pesanan baru", "Peringatan terlambat", "Volume", "Ulangi", "Terus menerus akan berdering setiap ~10 detik hingga tiket dimulai", "Sekali", "Hingga dimulai"),
    ["it"] = new("Suono", "Suono nuovo ordine", "Avviso ritardo", "Volume", "Ripeti", "Continuo suona ogni ~10s fino a quando il ticket è avviato", "Una volta", "Fino all'avvio"),
    ["ja"] = new("サウンド", "新規注文チャイム", "遅延アラート", "音量", "繰り返し", "連続はチケットが開始されるまで約10秒ごとに鳴り続けます", "一度", "開始されるまで"),
    ["kk"] = new("Дыбыс", "Жаңа тапсырыс дыбысы", "Кешігу дабылы", "Дыбыс деңгейі", "Қайталау", "Үздіксіз режим билет басталғанша шамамен әр 10 секунд сайын шырылдай береді", "Бір рет", "Басталғанға дейін"),
    ["ko"] = new("소리", "새 주문 알림음", "늦은 경고", "볼륨", "반복", "연속은 티켓이 시작될 때까지 약 10초마다 울립니다", "한 번", "시작될 때까지"),
    ["lt"] = new("Garsas", "Naujo užsakymo garsas", "Vėlavimo signalas", "Garsumas", "Kartojimas", "Nepertraukiamas režimas toliau skambina maždaug kas 10 s, kol talonas pradedamas", "Vieną kartą", "Kol pradėta"),
    ["mk"] = new("Звук", "Звук за нова нарачка", "Сигнал за задоцнување", "Јачина на звук", "Повторување", "Непрекинатиот режим продолжува да ѕвони на секои ~10 секунди додека билетот не започне", "Еднаш", "До започнување"),
    ["ms"] = new("Bunyi", "Bunyi pesanan baharu", "Amaran kelewatan", "Kelantangan", "Pengulangan", "Mod berterusan terus berbunyi setiap ~10s sehingga tiket dimulakan", "Sekali", "Sehingga dimulakan"),
    ["mt"] = new("Ħoss", "Ħoss ta' ordni ġdida", "Allert ta' dewmien", "Volum", "Ripetizzjoni", "Il-modalità kontinwa tibqa' ddoqq kull ~10s sakemm it-ticket jinbeda", "Darba", "Sakemm jinbeda"),
    ["nl"] = new("Geluid", "Geluid nieuwe bestelling", "Vertragingsalarm", "Volume", "Herhaling", "Continue modus blijft ongeveer elke 10s rinkelen tot de bon gestart is", "Eenmalig", "Tot gestart"),
    ["no"] = new("Lyd", "Lyd for ny bestilling", "Forsinkelsesvarsel", "Volum", "Gjentakelse", "Kontinuerlig modus fortsetter å ringe hvert ~10. sekund til billetten startes", "Én gang", "Til startet"),
    ["pl"] = new("Dźwięk", "Dźwięk nowego zamówienia", "Alert opóźnienia", "Głośność", "Powtarzanie", "Ciągłe dzwonienie co ~10s, aż bilet zostanie rozpoczęty", "Raz", "Do rozpoczęcia"),
    ["pt"] = new("Som", "Sino de novo pedido", "Alerta de atraso", "Volume", "Repetir", "Contínuo continua tocando a cada ~10s até que o ticket seja iniciado", "Uma vez", "Até iniciar"),
    ["ro"] = new("Sunet", "Sunet comandă nouă", "Alertă întârziere", "Volum", "Repetare", "Modul continuu continuă să sune la fiecare ~10s până când tichetul este pornit", "O dată", "Până la pornire"),
    ["sq"] = new("Zëri", "Tingulli i porosisë së re", "Sinjali i vonesës", "Volumi", "Përsëritja", "Modaliteti i vazhdueshëm vazhdon të bjerë çdo ~10 sekonda derisa bileta të fillojë", "Një herë", "Derisa të fillojë"),
    ["sr"] = new("Zvuk", "Zvuk nove porudžbine", "Signal kašnjenja", "Jačina zvuka", "Ponavljanje", "Neprekidni režim nastavlja da zvoni na svakih ~10s dok se tiket ne pokrene", "Jednom", "Do pokretanja"),
    ["sv"] = new("Ljud", "Signal för ny beställning", "Förseningslarm", "Volym", "Upprepning", "Kontinuerligt läge fortsätter ringa var ~10:e sekund tills biljetten startas", "En gång", "Tills startad"),
    ["th"] = new("เสียง", "เสียงคำสั่งซื้อใหม่", "เสียงเตือนล่าช้า", "ระดับเสียง", "การทำซ้ำ", "โหมดต่อเนื่องจะดังทุกประมาณ 10 วินาทีจนกว่าจะเริ่มตั๋ว", "ครั้งเดียว", "จนกว่าจะเริ่ม"),
    ["tr"] = new("Ses", "Yeni sipariş zili", "Geç uyarı", "Ses seviyesi", "Tekrar", "Sürekli, bilet başlatılana kadar her ~10s'de bir çalmaya devam eder", "Bir kez", "Başlatılana kadar"),
    ["uk"] = new("Звук", "Сигнал нового замовлення", "Сповіщення про запізнення", "Гучність", "Повтор", "Безперервний режим дзвонить кожні ~10с, поки квиток не буде запущено", "Один раз", "До запуску"),
    ["ur"] = new("آواز", "نئے آرڈر کی گھنٹی", "دیر سے الرٹ", "حجم", "دہرائیں", "مسلسل ہر ~10 سیکنڈ میں بجتا رہتا ہے جب تک کہ ٹکٹ شروع نہ ہو جائے", "ایک بار", "شروع ہونے تک"),
    ["uz"] = new("Ovoz", "Yangi buyurtma ovozi", "Kechikish ogohlantirishi", "Ovoz balandligi", "Takrorlash", "Uzluksiz rejim chipta boshlanguncha har ~10 soniyada jiringlashda davom etadi", "Bir marta", "Boshlanguncha"),
    ["vi"] = new("Âm thanh", "Chuông đơn hàng mới", "Cảnh báo trễ", "Âm lượng", "Lặp lại", "Liên tục sẽ kêu mỗi ~10s cho đến khi vé được bắt đầu", "Một lần", "Cho đến khi bắt đầu"),
    ["zh"] = new("声音", "新订单提示音", "延迟警报", "音量", "重复", "连续模式每约10秒响一次，直到票开始", "一次", "直到开始"),
  };

  /// <summary>
  /// Returns the dictionary's key collection typed as read-only. The codes come out as they are
  /// stored, without region parts. They are the only codes Of resolves to something other than the
  /// English fallback, apart from the "ge" alias.
  /// </summary>
  public static IReadOnlyCollection<string> Languages => Locales.Keys;

  /// <summary>
  /// Never returns null and never throws for a missing or unknown locale, because every miss ends
  /// at the English entry.
  /// </summary>
  public static KitchenSoundLabels Of(string? locale)
  {
    // Lowercases first and then keeps only the text before the first '-' or '_'. For example,
    // "pt-BR" becomes "pt-br" and then "pt", and "zh_Hant" becomes "zh". A null locale becomes "",
    // and Split on "" returns a one-element array holding "", so index 0 always exists.
    var code = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
    // The code rewrites "ge" to "ka", so both inputs return the same label set. This runs after
    // lowercasing and splitting, so "GE-x" is also caught.
    if (code == "ge") code = "ka";
    // Any code not in the table, including "" from a null or empty locale, returns the "en" entry.
    // That indexer would throw KeyNotFoundException if "en" were ever removed from the table.
    return Locales.TryGetValue(code, out var labels) ? labels : Locales["en"];
  }
}
