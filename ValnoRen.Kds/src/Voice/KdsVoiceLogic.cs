using System.Globalization;
using System.Text.RegularExpressions;
using ValnoRen.Board;
using ValnoRen.Data;
using ValnoRen.Kitchen;
using Garvora.Voice;

namespace ValnoRen.Voice;

/// <summary>
/// KDS sesli kontrol saf mantığı (platformsuz). Siparişler mutfak panosundan gelir.
/// </summary>
public static class KdsVoiceLogic {
    internal const int MaxTickets = 20;
    internal const int MaxDishes = 15;
    internal const int MaxName = 60;

    // Pano adı: kontrol / tırnak / parantez karakterleri temizlenir.
    private static readonly Regex BoardNameStrip = new(@"[\r\n\t""'`{}\[\]<>\\]+", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    internal static string CleanBoardName(string? s) {
        // Every run of stripped characters becomes a space rather than nothing, so words on either
        // side stay apart before spaces are collapsed.
        var v = BoardNameStrip.Replace(s ?? "", " ").Trim();
        v = Spaces.Replace(v, " ");
        // Truncation can leave a trailing space at the cut, so the result is trimmed again and may
        // end up shorter than MaxName.
        return v.Length <= MaxName ? v : v[..MaxName].Trim();
    }

    // ---------- Pano → bağlam — sınır: en eski tepsi üstte ----------

    /// <summary>Açık siparişler → bağlam; model yalnız bu listeden eşleştirir.</summary>
    public static IReadOnlyList<CategoryCompact> BoardToMenuData(IReadOnlyList<Ticket> tickets) {
        var data = new List<CategoryCompact>();
        // Only the first MaxTickets tickets and the first MaxDishes items of each go into the
        // context, so anything past those caps can't be matched by name from this list.
        data.AddRange(tickets.Take(MaxTickets).Select(tk => new CategoryCompact {
            Id = tk.OrderId,
            Name = tk.HeaderNo,
            Items = tk.Items.Take(MaxDishes).Select(i => new MenuItemCompact { Id = i.Key, Name = CleanBoardName(i.Name) }).ToList(),
        }));
        return [.. data];
    }

    // ---------- target → sipariş seçimi ----------

    private static string No(Ticket t) => t.HeaderNo.TrimStart('#');

    /// <summary>
    /// target: oldest | newest | all | order:&lt;no&gt; | item:&lt;ad&gt;. Belirsizde en
    /// eskiye düş; order bulunamazsa en eski sipariş; item bulunamazsa boş dizi.
    /// order → o numaranın siparişleri; item → o kalemi olan siparişler.
    /// </summary>
    public static IReadOnlyList<Ticket> ResolveTickets(string? target, IReadOnlyList<Ticket> tickets) {
        if (tickets.Count == 0) return Array.Empty<Ticket>();
        // A blank or unknown target falls back to the first ticket, which the board keeps as the
        // oldest.
        if (string.IsNullOrWhiteSpace(target) || target == "oldest") return [tickets[0]];
        if (target == "newest") return [tickets[^1]];
        if (target == "all") return tickets;
        if (target.StartsWith("order:", StringComparison.Ordinal)) {
            var no = target["order:".Length..].Trim().TrimStart('#');
            // More than one ticket can share a header number, and all of them are returned; the
            // leading '#' is dropped on both sides, so "order:#12" and "order:12" match alike.
            var hit = tickets.Where(tk => No(tk) == no).ToList();
            // An order number with no match also falls back to the oldest ticket rather than
            // returning nothing, unlike the item: target.
            return hit.Count > 0 ? hit : [tickets[0]];
        }
        if (target.StartsWith("item:", StringComparison.Ordinal)) {
            var nm = target["item:".Length..].Trim();
            var ns = new List<Ticket>();
            ns.AddRange(tickets.Where(tk => tk.Items.Any(i => VoiceFuzzy.NameMatches(i.Name, nm))));
            // Returning nothing here lets the caller tell "no order has this dish" apart from a
            // fallback selection.
            return [.. ns]; // belirli değer bulunamadı → boş dizi
        }
        return [tickets[0]];
    }

    // ---------- Tek öğe komutları ----------

    public sealed record ItemFind(string Label, IReadOnlyList<string> OrderNumbers);

    /// <summary>'&lt;value&gt;' adlı kalemi içeren siparişler — iptal edilen kalemler atlanır;
    /// siparişler pano sırasıyla. Etiket, eşleşen kalemin adından alınır.</summary>
    public static ItemFind FindItem(IReadOnlyList<Ticket> tickets, string? value) {
        var nm = value?.Trim() ?? "";
        if (nm.Length == 0) return new ItemFind(nm, Array.Empty<string>());
        var label = nm;
        var nos = new List<string>();
        foreach (var tk in tickets) {
            // Only the first matching, non-cancelled item of each ticket counts, so each order
            // number appears at most once.
            var it = tk.Items.FirstOrDefault(i => VoiceFuzzy.NameMatches(i.Name, nm) && i.State != KitchenState.Cancelled);
            if (it is null) continue;
            // The label follows the last matching ticket, so a fuzzy query is read back with the
            // dish's board name; with no match it stays as the trimmed query.
            label = it.Name;
            nos.Add(No(tk));
        }
        return new ItemFind(label, nos);
    }

    /// <summary>'değer' istasyon adı → ilk eşleşen; yoksa null.</summary>
    public static StationInfo? MatchStation(IReadOnlyList<StationInfo> stations, string? value) {
        var v = value?.Trim() ?? "";
        return v.Length == 0 ? null : stations.FirstOrDefault(s => VoiceFuzzy.NameMatches(s.Name, v));
    }

    /// <summary>
    /// '&lt;value&gt;' ile seçilen kalemlerden yalnız pişirilebilir olanlar
    /// (bekletilmeyen, bekleyen ya da hazırlanan).
    /// </summary>
    public static IReadOnlyList<TicketItem> ItemsToAdvance(IReadOnlyList<TicketItem> items, string? value)
        => SelectItems(items, value, cookableOnly: true);

    /// <summary>
    /// '&lt;value&gt;' ile bir siparişin kalemleri — kalem adı ya da sıra:
    /// <c>index:&lt;n&gt;</c> (n ≥ 1 baştan, −1 sonuncu; diğerleri boş) iptal edilmemiş
    /// kalemler arasında. cookableOnly: yalnız pişirilebilir kalemler.
    /// </summary>
    public static IReadOnlyList<TicketItem> SelectItems(IReadOnlyList<TicketItem> items, string? value, bool cookableOnly) {
        bool Usable(TicketItem i) => !i.Held
            && i.State is KitchenState.Queued or KitchenState.Preparing;
        var v = value?.Trim() ?? "";
        if (v.Length == 0) return Array.Empty<TicketItem>();
        // Positions count only non-cancelled items in board order, so the same index picks the
        // same dish each time. With three active items, index:3 and index:-1 both pick the third,
        // while index:0, index:-2 and index:4 pick nothing.
        if (ParseIndexValue(v) is { } n) { // aynı sipariş = aynı dizi → sıra aynı
            var active = items.Where(i => i.State != KitchenState.Cancelled).ToList();
            var hit = active.Count == 0 ? null : n switch {
                >= 1 when n <= active.Count => active[n - 1],
                -1 => active[^1],
                _ => null,
            };
            // A positional pick that isn't cookable yields an empty result; it never moves on to
            // another item.
            return hit is not null && (!cookableOnly || Usable(hit)) ? [hit] : Array.Empty<TicketItem>();
        }
        var hits = new List<TicketItem>();
        // A name match can return several items, including cancelled ones when cookableOnly is
        // false.
        hits.AddRange(items.Where(i => VoiceFuzzy.NameMatches(i.Name, v) && (!cookableOnly || Usable(i))));
        return [.. hits];
    }

    /// <summary>
    /// <c>index:&lt;n&gt;</c> → tam sayı; değilse null.
    /// </summary>
    public static int? ParseIndexValue(string? value) {
        var v = value?.Trim();
        if (v is null || !v.StartsWith("index:", StringComparison.Ordinal)) return null;
        return int.TryParse(v["index:".Length..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }

    // ---------- Okuma (platform yalnız söyletir) ----------

    /// <summary>Kalem söyleme biçimi: miktar &gt; 1 veya tartılıyorsa "2.5 Dana Kusbasi".</summary>
    internal static string ItemPhrase(TicketItem item) {
        var q = item.Quantity;
        // Whole quantities are spoken without a decimal part, e.g. 2.0 as "2"; infinity skips the
        // long cast, and the invariant culture keeps the decimal point, e.g. "2.5".
        var qs = q == Math.Floor(q) && !double.IsInfinity(q) ? ((long)q).ToString(CultureInfo.InvariantCulture) : q.ToString(CultureInfo.InvariantCulture);
        // A single unweighed portion is spoken by name alone, while weighed items always carry
        // their quantity, even below 1.
        return q > 1 || item.SoldByWeight ? qs + " " + item.Name : item.Name;
    }

    /// <summary>Sipariş okuma (yanıt/TTS): tümü — hazır/iptal dahil.</summary>
    public static string ReadTicketText(Ticket t, KdsVoiceWords w)
        => $"{w.Order} {No(t)}: {(t.Items.Count == 0 ? w.EmptyBoard : string.Join(", ", t.Items.Select(ItemPhrase)))}";

    /// <summary>Siparişte '&lt;value&gt;' ile seçilen kalemlerin okunması.</summary>
    public static string ReadItemsText(Ticket t, string? value, KdsVoiceWords w) {
        var its = SelectItems(t.Items, value, cookableOnly: false);
        return $"{w.Order} {No(t)}: {(its.Count == 0 ? w.NotFound : string.Join(", ", its.Select(ItemPhrase)))}";
    }

    /// <summary>Kalem arama → "&lt;ad&gt;: Sipariş N, Sipariş M" (yazılı yanıt).</summary>
    public static string FindItemText(IReadOnlyList<Ticket> tickets, string? value, KdsVoiceWords w) {
        var find = FindItem(tickets, value);
        return find.OrderNumbers.Count == 0
            ? (find.Label.Length == 0 ? w.NotFound : find.Label + ": " + w.NotFound)
            : find.Label + ": " + string.Join(", ", find.OrderNumbers.Select(n => $"{w.Order} {n}"));
    }

    /// <summary>
    /// Any target other than "late" counts all open orders.
    /// </summary>
    public static string CountText(KdsUi ui, string target, long nowMs, KdsVoiceWords w)
        => target == "late"
            ? $"{w.LateOrders}: {ui.Tickets.Count(t => KitchenLogic.TicketUrgency(nowMs, t, KitchenLogic.EffectiveWarnMin(ui.Settings, ui.Appearance), KitchenLogic.EffectiveLateMin(ui.Settings, ui.Appearance)) == Urgency.Late)}"
            : $"{w.OpenOrders}: {ui.Tickets.Count}";
}
