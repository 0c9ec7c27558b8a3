// Localized allergen labels for the kitchen display.
namespace ValnoRen.Kitchen;

/// <summary>
/// Holds three static lookup tables that share the same allergen codes. Codes is a 15-entry array
/// that fixes the display order; Dictionary enumeration order is not guaranteed, so callers that
/// need a stable order should walk Codes and look each code up. Names has one inner map for each of
/// those 15 codes, and Short has inner maps for only five of them: contains_gluten, nuts, dairy,
/// eggs and soy. Short's inner maps add 18 language keys, from sq through ms, that Names does not
/// have. Any lookup that falls back from Short to Names can therefore find no label for those
/// languages.
/// </summary>
internal static class AllergenNames
{
    // Allergen codes in canonical order.
    public static readonly IReadOnlyList<string> Codes = new[]
    {
        "gluten_free", "contains_gluten", "nuts", "dairy", "eggs", "shellfish", "soy",
        "peanuts", "fish", "molluscs", "celery", "mustard", "sesame", "sulphites", "lupin",
    };

    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Names =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["gluten_free"] = new Dictionary<string, string>
            {
                ["ka"] = "გლუტენის გარეშე", ["en"] = "Gluten Free", ["ru"] = "Без глютена", ["tr"] = "Glutensiz", ["hy"] = "Առանց սնձանի",
                ["zh"] = "无麸质", ["hi"] = "ग्लूटेन मुक्त", ["es"] = "Sin Gluten", ["fr"] = "Sans Gluten", ["ar"] = "خالٍ من الغلوتين",
                ["bn"] = "গ্লুটেন মুক্ত", ["pt"] = "Sem Glúten", ["id"] = "Bebas Gluten", ["ur"] = "گلوٹین سے پاک", ["de"] = "Glutenfrei",
                ["ja"] = "グルテンフリー", ["ko"] = "글루텐 프리", ["vi"] = "Không Gluten", ["it"] = "Senza Glutine", ["pl"] = "Bezglutenowe",
                ["uk"] = "Без глютену", ["fa"] = "بدون گلوتن", ["he"] = "ללא גלוטן", ["az"] = "Qlütensiz", ["kk"] = "Глютенсіз",
                ["uz"] = "Glutensiz", ["ab"] = "Глутен амам",
            },
            ["contains_gluten"] = new Dictionary<string, string>
            {
                ["ka"] = "შეიცავს გლუტენს", ["en"] = "Contains Gluten", ["ru"] = "Содержит глютен", ["tr"] = "Gluten İçerir", ["hy"] = "Պարունակում է սնձան",
                ["zh"] = "含麸质", ["hi"] = "ग्लूटेन युक्त", ["es"] = "Contiene Gluten", ["fr"] = "Contient Gluten", ["ar"] = "يحتوي على غلوتين",
                ["bn"] = "গ্লুটেন আছে", ["pt"] = "Contém Glúten", ["id"] = "Mengandung Gluten", ["ur"] = "گلوٹین شامل", ["de"] = "Enthält Gluten",
                ["ja"] = "グルテン含有", ["ko"] = "글루텐 포함", ["vi"] = "Chứa Gluten", ["it"] = "Contiene Glutine", ["pl"] = "Zawiera Gluten",
                ["uk"] = "Містить глютен", ["fa"] = "حاوی گلوتن", ["he"] = "מכיל גלוטן", ["az"] = "Qlüten var", ["kk"] = "Глютен бар",
                ["uz"] = "Gluten bor", ["ab"] = "Глутен амоуп",
            },
            ["nuts"] = new Dictionary<string, string>
            {
                ["ka"] = "თხილი", ["en"] = "Contains Nuts", ["ru"] = "Содержит орехи", ["tr"] = "Fındık İçerir", ["hy"] = "Պարունակում է ընկույզ",
                ["zh"] = "含坚果", ["hi"] = "मेवे युक्त", ["es"] = "Contiene Frutos Secos", ["fr"] = "Contient des Noix", ["ar"] = "يحتوي على مكسرات",
                ["bn"] = "বাদাম আছে", ["pt"] = "Contém Nozes", ["id"] = "Mengandung Kacang", ["ur"] = "گری دار میوے", ["de"] = "Enthält Nüsse",
                ["ja"] = "ナッツ含有", ["ko"] = "견과류 포함", ["vi"] = "Chứa Hạt", ["it"] = "Contiene Noci", ["pl"] = "Zawiera Orzechy",
                ["uk"] = "Містить горіхи", ["fa"] = "حاوی آجیل", ["he"] = "מכיל אגוזים", ["az"] = "Qoz var", ["kk"] = "Жаңғақ бар",
                ["uz"] = "Yong'oq bor", ["ab"] = "Аҩы амоуп",
            },
            ["dairy"] = new Dictionary<string, string>
            {
                ["ka"] = "რძის პროდუქტი", ["en"] = "Contains Dairy", ["ru"] = "Содержит молоко", ["tr"] = "Süt İçerir", ["hy"] = "Պարունակում է կաթնամթերք",
                ["zh"] = "含乳制品", ["hi"] = "डेयरी युक्त", ["es"] = "Contiene Lácteos", ["fr"] = "Contient Lait", ["ar"] = "يحتوي على ألبان",
                ["bn"] = "দুগ্ধ আছে", ["pt"] = "Contém Laticínios", ["id"] = "Mengandung Susu", ["ur"] = "دودھ شامل", ["de"] = "Enthält Milch",
                ["ja"] = "乳製品含有", ["ko"] = "유제품 포함", ["vi"] = "Chứa Sữa", ["it"] = "Contiene Latticini", ["pl"] = "Zawiera Nabiał",
                ["uk"] = "Містить молоко", ["fa"] = "حاوی لبنیات", ["he"] = "מכיל חלב", ["az"] = "Süd var", ["kk"] = "Сүт бар",
                ["uz"] = "Sut bor", ["ab"] = "Ахш амоуп",
            },
            ["eggs"] = new Dictionary<string, string>
            {
                ["ka"] = "კვერცხი", ["en"] = "Contains Eggs", ["ru"] = "Содержит яйца", ["tr"] = "Yumurta İçerir", ["hy"] = "Պարունակում է ձու",
                ["zh"] = "含蛋", ["hi"] = "अंडे युक्त", ["es"] = "Contiene Huevos", ["fr"] = "Contient Oeufs", ["ar"] = "يحتوي على بيض",
                ["bn"] = "ডিম আছে", ["pt"] = "Contém Ovos", ["id"] = "Mengandung Telur", ["ur"] = "انڈے شامل", ["de"] = "Enthält Eier",
                ["ja"] = "卵含有", ["ko"] = "달걀 포함", ["vi"] = "Chứa Trứng", ["it"] = "Contiene Uova", ["pl"] = "Zawiera Jajka",
                ["uk"] = "Містить яйця", ["fa"] = "حاوی تخم\u200Cمرغ", ["he"] = "מכיל ביצים", ["az"] = "Yumurta var", ["kk"] = "Жұмыртқа бар",
                ["uz"] = "Tuxum bor", ["ab"] = "Ацәа амоуп",
            },
            ["shellfish"] = new Dictionary<string, string>
            {
                ["ka"] = "კიბოსნაირნი", ["en"] = "Crustaceans", ["ru"] = "Ракообразные", ["tr"] = "Kabuklu deniz ürünleri", ["hy"] = "Խեցեմորթներ",
                ["zh"] = "甲壳类", ["hi"] = "क्रस्टेशियन", ["es"] = "Crustáceos", ["fr"] = "Crustacés", ["ar"] = "القشريات",
                ["bn"] = "ক্রাস্টাসিয়ান", ["pt"] = "Crustáceos", ["id"] = "Krustasea", ["ur"] = "کرسٹیشین", ["de"] = "Krustentiere",
                ["ja"] = "甲殻類", ["ko"] = "갑각류", ["vi"] = "Động vật giáp xác", ["it"] = "Crostacei", ["pl"] = "Skorupiaki",
                ["uk"] = "Ракоподібні", ["fa"] = "سخت\u200Cپوستان", ["he"] = "סרטנים", ["az"] = "Xərçəngkimilər", ["kk"] = "Шаянтәрізділер",
                ["uz"] = "Qisqichbaqasimonlar", ["ab"] = "Ашьапылақәа",
            },
            ["soy"] = new Dictionary<string, string>
            {
                ["ka"] = "სოია", ["en"] = "Contains Soy", ["ru"] = "Содержит сою", ["tr"] = "Soya İçerir", ["hy"] = "Պարունակում է սոյա",
                ["zh"] = "含大豆", ["hi"] = "सोया युक्त", ["es"] = "Contiene Soja", ["fr"] = "Contient Soja", ["ar"] = "يحتوي على صويا",
                ["bn"] = "সয়া আছে", ["pt"] = "Contém Soja", ["id"] = "Mengandung Kedelai", ["ur"] = "سویا شامل", ["de"] = "Enthält Soja",
                ["ja"] = "大豆含有", ["ko"] = "콩 포함", ["vi"] = "Chứa Đậu Nành", ["it"] = "Contiene Soia", ["pl"] = "Zawiera Soję",
                ["uk"] = "Містить сою", ["fa"] = "حاوی سویا", ["he"] = "מכיל סויה", ["az"] = "Soya var", ["kk"] = "Соя бар",
                ["uz"] = "Soya bor", ["ab"] = "Соиа амоуп",
            },
            ["peanuts"] = new Dictionary<string, string>
            {
                ["ka"] = "არაქისი", ["en"] = "Peanuts", ["ru"] = "Арахис", ["tr"] = "Yer fıstığı", ["hy"] = "Գետնանուշ",
                ["zh"] = "花生", ["hi"] = "मूंगफली", ["es"] = "Cacahuetes", ["fr"] = "Cacahuètes", ["ar"] = "الفول السوداني",
                ["bn"] = "চিনাবাদাম", ["pt"] = "Amendoim", ["id"] = "Kacang Tanah", ["ur"] = "مونگ پھلی", ["de"] = "Erdnüsse",
                ["ja"] = "ピーナッツ", ["ko"] = "땅콩", ["vi"] = "Đậu phộng", ["it"] = "Arachidi", ["pl"] = "Orzeszki ziemne",
                ["uk"] = "Арахіс", ["fa"] = "بادام زمینی", ["he"] = "בוטנים", ["az"] = "Yer fındığı", ["kk"] = "Жержаңғақ",
                ["uz"] = "Yeryong‘oq", ["ab"] = "Ацхаҵақәа",
            },
            ["fish"] = new Dictionary<string, string>
            {
                ["ka"] = "თევზი", ["en"] = "Fish", ["ru"] = "Рыба", ["tr"] = "Balık", ["hy"] = "Ձուկ",
                ["zh"] = "鱼", ["hi"] = "मछली", ["es"] = "Pescado", ["fr"] = "Poisson", ["ar"] = "السمك",
                ["bn"] = "মাছ", ["pt"] = "Peixe", ["id"] = "Ikan", ["ur"] = "مچھلی", ["de"] = "Fisch",
                ["ja"] = "魚", ["ko"] = "생선", ["vi"] = "Cá", ["it"] = "Pesce", ["pl"] = "Ryby",
                ["uk"] = "Риба", ["fa"] = "ماهی", ["he"] = "דגים", ["az"] = "Balıq", ["kk"] = "Балық",
                ["uz"] = "Baliq", ["ab"] = "Аӡыжьа",
            },
            ["molluscs"] = new Dictionary<string, string>
            {
                ["ka"] = "მოლუსკები", ["en"] = "Molluscs", ["ru"] = "Моллюски", ["tr"] = "Yumuşakçalar", ["hy"] = "Փափկամարմիններ",
                ["zh"] = "软体动物", ["hi"] = "मोलस्क", ["es"] = "Moluscos", ["fr"] = "Mollusques", ["ar"] = "رخويات",
                ["bn"] = "মোলাস্ক", ["pt"] = "Moluscos", ["id"] = "Moluska", ["ur"] = "مولسک", ["de"] = "Weichtiere",
                ["ja"] = "軟体動物", ["ko"] = "연체동물", ["vi"] = "Động vật thân mềm", ["it"] = "Molluschi", ["pl"] = "Mięczaki",
                ["uk"] = "Молюски", ["fa"] = "نرم\u200Cتنان", ["he"] = "רכיכות", ["az"] = "Molyusklar", ["kk"] = "Моллюскілер",
                ["uz"] = "Mollyuskalar", ["ab"] = "Амоллиускқәа",
            },
            ["celery"] = new Dictionary<string, string>
            {
                ["ka"] = "ნიახური", ["en"] = "Celery", ["ru"] = "Сельдерей", ["tr"] = "Kereviz", ["hy"] = "Նեխուր",
                ["zh"] = "芹菜", ["hi"] = "अजवाइन", ["es"] = "Apio", ["fr"] = "Céleri", ["ar"] = "الكرفس",
                ["bn"] = "সেলারি", ["pt"] = "Aipo", ["id"] = "Seledri", ["ur"] = "اجوائن", ["de"] = "Sellerie",
                ["ja"] = "セロリ", ["ko"] = "셀러리", ["vi"] = "Cần tây", ["it"] = "Sedano", ["pl"] = "Seler",
                ["uk"] = "Селера", ["fa"] = "کرفس", ["he"] = "סלרי", ["az"] = "Kərəviz", ["kk"] = "Балдыркөк",
                ["uz"] = "Selderey", ["ab"] = "Селера",
            },
            ["mustard"] = new Dictionary<string, string>
            {
                ["ka"] = "მდოგვი", ["en"] = "Mustard", ["ru"] = "Горчица", ["tr"] = "Hardal", ["hy"] = "Մանանեխ",
                ["zh"] = "芥末", ["hi"] = "सरसों", ["es"] = "Mostaza", ["fr"] = "Moutarde", ["ar"] = "الخردل",
                ["bn"] = "সরিষা", ["pt"] = "Mostarda", ["id"] = "Mustar", ["ur"] = "سرسوں", ["de"] = "Senf",
                ["ja"] = "マスタード", ["ko"] = "겨자", ["vi"] = "Mù tạt", ["it"] = "Senape", ["pl"] = "Musztarda",
                ["uk"] = "Гірчиця", ["fa"] = "خردل", ["he"] = "חרדל", ["az"] = "Xardal", ["kk"] = "Қыша",
                ["uz"] = "Xantal", ["ab"] = "Ашьарԥ",
            },
            ["sesame"] = new Dictionary<string, string>
            {
                ["ka"] = "სეზამი", ["en"] = "Sesame", ["ru"] = "Кунжут", ["tr"] = "Susam", ["hy"] = "Քունջութ",
                ["zh"] = "芝麻", ["hi"] = "तिल", ["es"] = "Sésamo", ["fr"] = "Sésame", ["ar"] = "السمسم",
                ["bn"] = "তিল", ["pt"] = "Gergelim", ["id"] = "Wijen", ["ur"] = "تل", ["de"] = "Sesam",
                ["ja"] = "ごま", ["ko"] = "참깨", ["vi"] = "Mè", ["it"] = "Sesamo", ["pl"] = "Sezam",
                ["uk"] = "Кунжут", ["fa"] = "کنجد", ["he"] = "שומשום", ["az"] = "Küncüt", ["kk"] = "Күнжіт",
                ["uz"] = "Kunjut", ["ab"] = "Аӡахәа",
            },
            ["sulphites"] = new Dictionary<string, string>
            {
                ["ka"] = "გოგირდის დიოქსიდი", ["en"] = "Sulphur Dioxide", ["ru"] = "Диоксид серы", ["tr"] = "Kükürt dioksit", ["hy"] = "Ծծմբի երկօքսիդ",
                ["zh"] = "二氧化硫", ["hi"] = "सल्फर डाइऑक्साइड", ["es"] = "Dióxido de azufre", ["fr"] = "Dioxyde de soufre", ["ar"] = "ثاني أكسيد الكبريت",
                ["bn"] = "সালফার ডাই অক্সাইড", ["pt"] = "Dióxido de enxofre", ["id"] = "Sulfur dioksida", ["ur"] = "سلفر ڈائی آکسائیڈ", ["de"] = "Schwefeldioxid",
                ["ja"] = "二酸化硫黄", ["ko"] = "이산화황", ["vi"] = "Lưu huỳnh đioxit", ["it"] = "Anidride solforosa", ["pl"] = "Dwutlenek siarki",
                ["uk"] = "Діоксид сірки", ["fa"] = "دی\u200Cاکسید گوگرد", ["he"] = "דו-תחמוצת גופרית", ["az"] = "Kükürd dioksid", ["kk"] = "Күкірт диоксиді",
                ["uz"] = "Oltingugurt dioksidi", ["ab"] = "Агогирд адиоксид",
            },
            ["lupin"] = new Dictionary<string, string>
            {
                ["ka"] = "ლუპინი", ["en"] = "Lupin", ["ru"] = "Люпин", ["tr"] = "Acı bakla", ["hy"] = "Լուպին",
                ["zh"] = "羽扇豆", ["hi"] = "ल्यूपिन", ["es"] = "Altramuz", ["fr"] = "Lupin", ["ar"] = "الترمس",
                ["bn"] = "লুপিন", ["pt"] = "Tremoço", ["id"] = "Lupin", ["ur"] = "لوپن", ["de"] = "Lupine",
                ["ja"] = "ルピナス", ["ko"] = "루핀", ["vi"] = "Đậu lupin", ["it"] = "Lupino", ["pl"] = "Łubin",
                ["uk"] = "Люпин", ["fa"] = "لوپین", ["he"] = "תורמוס", ["az"] = "Lüpin", ["kk"] = "Люпин", ["uz"] = "Lyupin", ["ab"] = "Алиупин",
            },
        };

    // Shorter labels for some allergens.
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Short =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["contains_gluten"] = new Dictionary<string, string>
            {
                ["en"] = "Gluten",       ["ru"] = "Глютен",       ["ka"] = "გლუტენი",    ["tr"] = "Gluten",      ["hy"] = "Գլյուտեն",
                ["zh"] = "麸质",         ["hi"] = "ग्लूटेन",     ["es"] = "Gluten",       ["fr"] = "Gluten",      ["ar"] = "الغلوتين",
                ["bn"] = "গ্লুটেন",      ["pt"] = "Glúten",       ["id"] = "Gluten",       ["ur"] = "گلوٹین",      ["de"] = "Gluten",
                ["ja"] = "グルテン",      ["ko"] = "글루텐",        ["vi"] = "Gluten",       ["it"] = "Glutine",     ["pl"] = "Gluten",
                ["uk"] = "Глютен",       ["fa"] = "گلوتن",        ["he"] = "גלוטן",        ["az"] = "Qlüten",      ["kk"] = "Глютен",
                ["uz"] = "Glyuten",      ["ab"] = "Глутен",
                ["sq"] = "Gluten",       ["sr"] = "Глутен",       ["mk"] = "Глутен",       ["bg"] = "Глутен",      ["ro"] = "Gluten",
                ["el"] = "Γλουτένη",     ["nl"] = "Gluten",       ["mt"] = "Glutina",      ["sv"] = "Gluten",      ["no"] = "Gluten",
                ["da"] = "Gluten",       ["fi"] = "Gluteeni",     ["cs"] = "Lepek",        ["hu"] = "Glutén",      ["hr"] = "Gluten",
                ["lt"] = "Glitimas",     ["th"] = "กลูเตน",      ["ms"] = "Gluten",
            },
            ["nuts"] = new Dictionary<string, string>
            {
                ["en"] = "Nuts",         ["ru"] = "Орехи",        ["ka"] = "კაკლოვანი",  ["tr"] = "Kuruyemiş",   ["hy"] = "Ընկույզ",
                ["zh"] = "坚果",         ["hi"] = "मेवे",        ["es"] = "Frutos secos", ["fr"] = "Fruits à coque", ["ar"] = "المكسرات",
                ["bn"] = "বাদাম",       ["pt"] = "Castanhas",    ["id"] = "Kacang-kacangan", ["ur"] = "میوے",   ["de"] = "Schalenfrüchte",
                ["ja"] = "ナッツ",        ["ko"] = "견과류",       ["vi"] = "Các loại hạt", ["it"] = "Frutta a guscio", ["pl"] = "Orzechy",
                ["uk"] = "Горіхи",       ["fa"] = "آجیل",         ["he"] = "אגוזים",       ["az"] = "Qoz-fındıq",  ["kk"] = "Жаңғақ",
                ["uz"] = "Yong'oq",      ["ab"] = "Аҩы",
                ["sq"] = "Arra",         ["sr"] = "Орашасти плодови", ["mk"] = "Јаткасти плодови", ["bg"] = "Ядки", ["ro"] = "Fructe cu coajă",
                ["el"] = "Ξηροί καρποί", ["nl"] = "Noten",       ["mt"] = "Ġewż",         ["sv"] = "Nötter",      ["no"] = "Nøtter",
                ["da"] = "Nødder",       ["fi"] = "Pähkinät",     ["cs"] = "Ořechy",       ["hu"] = "Diófélék",    ["hr"] = "Orašasti plodovi",
                ["lt"] = "Riešutai",     ["th"] = "ถั่วเปลือกแข็ง", ["ms"] = "Kekacang",
            },
            ["dairy"] = new Dictionary<string, string>
            {
                ["en"] = "Milk",         ["ru"] = "Молоко",       ["ka"] = "რძე",        ["tr"] = "Süt",         ["hy"] = "Կաթ",
                ["zh"] = "牛奶",         ["hi"] = "दूध",          ["es"] = "Leche",        ["fr"] = "Lait",        ["ar"] = "الحليب",
                ["bn"] = "দুধ",         ["pt"] = "Leite",        ["id"] = "Susu",         ["ur"] = "دودھ",        ["de"] = "Milch",
                ["ja"] = "乳",           ["ko"] = "우유",         ["vi"] = "Sữa",          ["it"] = "Latte",       ["pl"] = "Mleko",
                ["uk"] = "Молоко",       ["fa"] = "شیر",          ["he"] = "חלב",          ["az"] = "Süd",         ["kk"] = "Сүт",
                ["uz"] = "Sut",          ["ab"] = "Ахш",
                ["sq"] = "Qumësht",      ["sr"] = "Млеко",        ["mk"] = "Млеко",        ["bg"] = "Мляко",       ["ro"] = "Lapte",
                ["el"] = "Γάλα",         ["nl"] = "Melk",         ["mt"] = "Ħalib",        ["sv"] = "Mjölk",       ["no"] = "Melk",
                ["da"] = "Mælk",         ["fi"] = "Maito",        ["cs"] = "Mléko",        ["hu"] = "Tej",         ["hr"] = "Mlijeko",
                ["lt"] = "Pienas",       ["th"] = "นม",         ["ms"] = "Susu",
            },
            ["eggs"] = new Dictionary<string, string>
            {
                ["en"] = "Eggs",         ["ru"] = "Яйца",         ["ka"] = "კვერცხი",    ["tr"] = "Yumurta",     ["hy"] = "Ձու",
                ["zh"] = "鸡蛋",         ["hi"] = "अंडे",         ["es"] = "Huevo",        ["fr"] = "Œufs",        ["ar"] = "البيض",
                ["bn"] = "ডিম",        ["pt"] = "Ovos",         ["id"] = "Telur",        ["ur"] = "انڈے",        ["de"] = "Eier",
                ["ja"] = "卵",           ["ko"] = "달걀",         ["vi"] = "Trứng",        ["it"] = "Uova",        ["pl"] = "Jaja",
                ["uk"] = "Яйця",         ["fa"] = "تخم\u200Cمرغ",     ["he"] = "ביצים",        ["az"] = "Yumurta",     ["kk"] = "Жұмыртқа",
                ["uz"] = "Tuxum",        ["ab"] = "Ацәа",
                ["sq"] = "Vezë",         ["sr"] = "Јаја",         ["mk"] = "Јајца",        ["bg"] = "Яйца",        ["ro"] = "Ouă",
                ["el"] = "Αυγά",         ["nl"] = "Eieren",       ["mt"] = "Bajd",         ["sv"] = "Ägg",         ["no"] = "Egg",
                ["da"] = "Æg",           ["fi"] = "Kananmuna",    ["cs"] = "Vejce",        ["hu"] = "Tojás",       ["hr"] = "Jaja",
                ["lt"] = "Kiaušiniai",   ["th"] = "ไข่",         ["ms"] = "Telur",
            },
            ["soy"] = new Dictionary<string, string>
            {
                ["en"] = "Soy",          ["ru"] = "Соя",          ["ka"] = "სოია",       ["tr"] = "Soya",        ["hy"] = "Սոյա",
                ["zh"] = "大豆",         ["hi"] = "सोया",         ["es"] = "Soja",         ["fr"] = "Soja",        ["ar"] = "الصويا",
                ["bn"] = "সয়া",        ["pt"] = "Soja",         ["id"] = "Kedelai",      ["ur"] = "سویا",        ["de"] = "Soja",
                ["ja"] = "大豆",         ["ko"] = "대두",         ["vi"] = "Đậu nành",     ["it"] = "Soia",        ["pl"] = "Soja",
                ["uk"] = "Соя",          ["fa"] = "سویا",         ["he"] = "סויה",         ["az"] = "Soya",        ["kk"] = "Соя",
                ["uz"] = "Soya",         ["ab"] = "Соиа",
                ["sq"] = "Soja",         ["sr"] = "Соја",         ["mk"] = "Соја",         ["bg"] = "Соя",         ["ro"] = "Soia",
                ["el"] = "Σόγια",        ["nl"] = "Soja",         ["mt"] = "Soja",         ["sv"] = "Soja",        ["no"] = "Soya",
                ["da"] = "Soja",         ["fi"] = "Soija",        ["cs"] = "Sója",         ["hu"] = "Szója",       ["hr"] = "Soja",
                ["lt"] = "Soja",         ["th"] = "ถั่วเหลือง", ["ms"] = "Soya",
            },
        };
}
