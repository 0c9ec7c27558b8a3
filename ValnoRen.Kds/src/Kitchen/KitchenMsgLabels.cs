using System;
using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>Kitchen-notes panel micro-copy for the 45 locales — the 5 keys
/// (<c>message</c> · <c>markRead</c> · <c>from</c> · <c>readError</c> · <c>reader</c>) with the
/// <c>{who}</c> / <c>{t}</c> markers verbatim.</summary>
public sealed record KitchenMsgLabels(string Message, string MarkRead, string From, string ReadError, string Reader)
{
    static readonly Dictionary<string, KitchenMsgLabels> Locales = new(StringComparer.Ordinal)
    {
        ["en"] = new("Message", "Read", "from {who} · {t}", "Could not mark the message as read. Try again.", "Kitchen"),
        ["ru"] = new("Сообщение", "Прочитано", "от {who} · {t}", "Не удалось отметить сообщение прочитанным. Попробуйте ещё раз.", "Кухня"),
        ["ka"] = new("შეტყობინება", "წაკითხულია", "გამომგზავნი: {who} · {t}", "შეტყობინების წაკითხულად მონიშვნა ვერ მოხერხდა. სცადეთ ხელახლა.", "სამზარეულო"),
        ["tr"] = new("Mesaj", "Okundu", "{who} · {t}", "Mesaj okundu olarak işaretlenemedi. Tekrar deneyin.", "Mutfak"),
        ["hy"] = new("Հաղորդագրություն", "Կարդացված է", "{who}-ից · {t}", "Չհաջողվեց հաղորդագրությունը նշել որպես կարդացված։ Փորձեք կրկին։", "Խոհանոց"),
        ["zh"] = new("消息", "已读", "来自 {who} · {t}", "无法将消息标为已读，请重试。", "厨房"),
        ["hi"] = new("संदेश", "पढ़ा गया", "{who} से · {t}", "संदेश को पढ़ा गया चिह्नित नहीं कर सके। फिर से कोशिश करें।", "रसोई"),
        ["es"] = new("Mensaje", "Leído", "de {who} · {t}", "No se pudo marcar el mensaje como leído. Inténtalo de nuevo.", "Cocina"),
        ["fr"] = new("Message", "Lu", "de {who} · {t}", "Impossible de marquer le message comme lu. Réessayez.", "Cuisine"),
        ["ar"] = new("رسالة", "تمت القراءة", "من {who} · {t}", "تعذّر تعليم الرسالة كمقروءة. حاول مرة أخرى.", "المطبخ"),
        ["bn"] = new("বার্তা", "পড়া হয়েছে", "{who} থেকে · {t}", "বার্তাটি পড়া হয়েছে চিহ্নিত করা যায়নি। আবার চেষ্টা করুন।", "রান্নাঘর"),
        ["pt"] = new("Mensagem", "Lida", "de {who} · {t}", "Não foi possível marcar a mensagem como lida. Tente novamente.", "Cozinha"),
        ["id"] = new("Pesan", "Dibaca", "dari {who} · {t}", "Gagal menandai pesan sebagai dibaca. Coba lagi.", "Dapur"),
        ["ur"] = new("پیغام", "پڑھ لیا", "{who} کی طرف سے · {t}", "پیغام کو پڑھا ہوا نشان زد نہیں کیا جا سکا۔ دوبارہ کوشش کریں۔", "باورچی خانہ"),
        ["de"] = new("Nachricht", "Gelesen", "von {who} · {t}", "Nachricht konnte nicht als gelesen markiert werden. Bitte erneut versuchen.", "Küche"),
        ["ja"] = new("メッセージ", "既読", "{who} から · {t}", "メッセージを既読にできませんでした。もう一度お試しください。", "厨房"),
        ["ko"] = new("메시지", "읽음", "{who} · {t}", "메시지를 읽음으로 표시하지 못했습니다. 다시 시도하세요.", "주방"),
        ["vi"] = new("Tin nhắn", "Đã đọc", "từ {who} · {t}", "Không thể đánh dấu tin nhắn là đã đọc. Hãy thử lại.", "Bếp"),
        ["it"] = new("Messaggio", "Letto", "da {who} · {t}", "Impossibile segnare il messaggio come letto. Riprova.", "Cucina"),
        ["pl"] = new("Wiadomość", "Przeczytane", "od {who} · {t}", "Nie udało się oznaczyć wiadomości jako przeczytanej. Spróbuj ponownie.", "Kuchnia"),
        ["uk"] = new("Повідомлення", "Прочитано", "від {who} · {t}", "Не вдалося позначити повідомлення прочитаним. Спробуйте ще раз.", "Кухня"),
        ["fa"] = new("پیام", "خوانده شد", "از {who} · {t}", "علامت\u200Cگذاری پیام به\u200Cعنوان خوانده\u200Cشده ممکن نشد. دوباره تلاش کنید.", "آشپزخانه"),
        ["he"] = new("הודעה", "נקרא", "מאת {who} · {t}", "לא ניתן לסמן את ההודעה כנקראה. נסו שוב.", "מטבח"),
        ["az"] = new("Mesaj", "Oxundu", "{who} · {t}", "Mesajı oxunmuş kimi qeyd etmək alınmadı. Yenidən cəhd edin.", "Mətbəx"),
        ["kk"] = new("Хабарлама", "Оқылды", "{who} · {t}", "Хабарламаны оқылды деп белгілеу мүмкін болмады. Қайталап көріңіз.", "Асүй"),
        ["uz"] = new("Xabar", "O‘qildi", "{who} · {t}", "Xabarni o‘qilgan deb belgilab bo‘lmadi. Qayta urinib ko‘ring.", "Oshxona"),
        ["ab"] = new("Ацҳамҵа", "Ипхьоуп", "{who} иҟынтә · {t}", "Ацҳамҵа ипхьоуп ҳәа аҭагалара ауам. Ҿыц ишәҽышәс.", "Ашәарыцаҩ"),
        ["sq"] = new("Mesazh", "Lexuar", "nga {who} · {t}", "Mesazhi nuk u shënua si i lexuar. Provo sërish.", "Kuzhina"),
        ["sr"] = new("Порука", "Прочитано", "од {who} · {t}", "Поруку није било могуће означити као прочитану. Покушајте поново.", "Кухиња"),
        ["mk"] = new("Порака", "Прочитано", "од {who} · {t}", "Пораката не можеше да се означи како прочитана. Обидете се повторно.", "Кујна"),
        ["bg"] = new("Съобщение", "Прочетено", "от {who} · {t}", "Съобщението не можа да бъде отбелязано като прочетено. Опитайте отново.", "Кухня"),
        ["ro"] = new("Mesaj", "Citit", "de la {who} · {t}", "Mesajul nu a putut fi marcat ca citit. Încercați din nou.", "Bucătărie"),
        ["el"] = new("Μήνυμα", "Αναγνώστηκε", "από {who} · {t}", "Δεν ήταν δυνατή η σήμανση του μηνύματος ως αναγνωσμένου. Δοκιμάστε ξανά.", "Κουζίνα"),
        ["nl"] = new("Bericht", "Gelezen", "van {who} · {t}", "Bericht kon niet als gelezen worden gemarkeerd. Probeer het opnieuw.", "Keuken"),
        ["mt"] = new("Messaġġ", "Moqri", "minn {who} · {t}", "Ma setax jiġi mmarkat il-messaġġ bħala moqri. Erġa’ pprova.", "Kċina"),
        ["sv"] = new("Meddelande", "Läst", "från {who} · {t}", "Det gick inte att markera meddelandet som läst. Försök igen.", "Kök"),
        ["no"] = new("Melding", "Lest", "fra {who} · {t}", "Kunne ikke merke meldingen som lest. Prøv igjen.", "Kjøkken"),
        ["da"] = new("Besked", "Læst", "fra {who} · {t}", "Beskeden kunne ikke markeres som læst. Prøv igen.", "Køkken"),
        ["fi"] = new("Viesti", "Luettu", "{who} · {t}", "Viestiä ei voitu merkitä luetuksi. Yritä uudelleen.", "Keittiö"),
        ["cs"] = new("Zpráva", "Přečteno", "od {who} · {t}", "Zprávu se nepodařilo označit jako přečtenou. Zkuste to znovu.", "Kuchyně"),
        ["hu"] = new("Üzenet", "Olvasva", "{who} · {t}", "Az üzenetet nem sikerült olvasottnak jelölni. Próbálja újra.", "Konyha"),
        ["hr"] = new("Poruka", "Pročitano", "od {who} · {t}", "Poruku nije bilo moguće označiti kao pročitanu. Pokušajte ponovno.", "Kuhinja"),
        ["lt"] = new("Žinutė", "Perskaityta", "nuo {who} · {t}", "Nepavyko pažymėti žinutės kaip perskaitytos. Bandykite dar kartą.", "Virtuvė"),
        ["th"] = new("ข้อความ", "อ่านแล้ว", "จาก {who} · {t}", "ทำเครื่องหมายว่าอ่านแล้วไม่สำเร็จ ลองอีกครั้ง", "ครัว"),
        ["ms"] = new("Mesej", "Dibaca", "daripada {who} · {t}", "Tidak dapat menandakan mesej sebagai dibaca. Cuba lagi.", "Dapur"),
    };

    /// <summary>The locale pick: a bare "ge" is the Georgian locale · exact code → base language → English.</summary>
    public static KitchenMsgLabels For(string? locale)
    {
        // Null falls back to "en". Invariant lowercasing makes "EN-us" and "en-US" equal and does
        // not depend on the current culture.
        var c = (locale ?? "en").ToLowerInvariant();
        // This is checked before the table, and only the bare code maps here. "ge-GE" misses the
        // table and cuts to "ge", which is not a key, so it ends in English.
        if (c == "ge") return Locales["ka"];
        // An exact key wins over its base language, so a regional entry added later would override
        // its base.
        if (Locales.TryGetValue(c, out var exact)) return exact;
        // A hyphen or an underscore ends the language part. "pt_BR" and "pt-BR" give "pt", and
        // "zh-Hant-TW" gives "zh". An empty input gives an empty cut and falls through to English.
        var cut = c.Split('-', '_')[0];
        // An unknown language gets English rather than an error.
        return Locales.TryGetValue(cut, out var byLang) ? byLang : Locales["en"];
    }

    /// <summary>The number of locale entries.</summary>
    public static int Count => Locales.Count;
}
