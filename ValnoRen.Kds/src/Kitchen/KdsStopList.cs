using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>Строка стоп-экрана.</summary>
public sealed record KdsStopRow(string Id, string CategoryId, string Name,
    string CategoryName, bool Out, bool ManagerOnly);

/// <summary>
/// Стоп-экран KDS: чтение стоп-флага позиций и запись его сигналом в файл обновления позиции.
/// KDS пишет в поле <c>stoplist</c> JSON-документа позиции.
/// </summary>
public static class KdsStopList
{
    /// <summary>Сколько верим локальному переключателю, пока его не подтвердил файл.</summary>
    public const long OverrideTtlMs = 180_000L;
    public const int RowLimit = 100;

    /// <summary>
    /// Стоит ли позиция на стопе. Срок — это <b>дата</b>: пустой срок — стоп бессрочный,
    /// нечитаемый — стоп в силе, истёкший — стоп снят.
    /// </summary>
    public static bool IsStoplisted(bool stoplist, string? until, long atMs)
    {
        if (!stoplist) return false;
        if (string.IsNullOrWhiteSpace(until)) return true;
        // An unreadable date keeps the stop in force; a readable one lifts it from that instant
        // on, so atMs equal to untilMs already counts as available.
        return ParseMs(until) is not { } untilMs || atMs < untilMs;
    }

    public static bool GloballyOut(ItemRef item, long atMs) =>
        IsStoplisted(item.Stoplist, item.StoplistUntil, atMs);

    /// <summary>
    /// A location key being present marks a local stop, and its value is that stop's end date, read
    /// by the same rules as the global one.
    /// </summary>
    public static bool LocallyOut(ItemRef item, string? locationId, long atMs) =>
        !string.IsNullOrWhiteSpace(locationId)
        && item.StoplistByLocation.TryGetValue(locationId, out var until)
        && IsStoplisted(true, until, atMs);

    /// <summary>
    /// Доступна ли позиция в этой точке. Без привязки позиция общая.
    /// </summary>
    public static bool Belongs(ItemRef item, string? locationId) =>
        string.IsNullOrWhiteSpace(locationId) || item.LocationIds.Count == 0
        || item.LocationIds.Contains(locationId);

    /// <summary>
    /// Строки стоп-экрана. <paramref name="overrides"/> — локальные чекбоксы до подтверждения
    /// файлом; им верим недолго (<see cref="OverrideTtlMs"/>).
    /// </summary>
    public static IReadOnlyList<KdsStopRow> Rows(
        IReadOnlyDictionary<string, ItemRef> items, string? locationId,
        bool multiLocation, IReadOnlyDictionary<string, bool> overrides, long atMs)
        => items.Where(kv => !kv.Value.Archived && Belongs(kv.Value, locationId)).Select(kv =>
        {
            var item = kv.Value;
            var global = GloballyOut(item, atMs);
            // A global stop always counts as local too, so a location screen shows it as out.
            var local = global || LocallyOut(item, locationId, atMs);
            var hasOverride = overrides.TryGetValue(kv.Key, out var o);
            // A pending local toggle replaces the stored state on the row until Settle drops it.
            var shown = hasOverride ? o : local;
            // Only rows shown out while a global stop holds on a multi-location setup get
            // ManagerOnly.
            return new KdsStopRow(kv.Key, item.CategoryId, item.Name,
                item.CategoryName, shown, shown && global && multiLocation && (!hasOverride || o));
        }).ToList();

    public static int OutCount(IEnumerable<KdsStopRow> rows) => rows.Count(r => r.Out);

    /// <summary>
    /// Нормализация имени для поиска: строчные, ё→е, диакритика вон, одни одинарные пробелы.
    /// </summary>
    public static string Normalize(string s)
    {
        var d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark) continue;
            sb.Append(ch == 'ё' ? 'е' : ch);
        }
        // A null separator splits on any whitespace, so runs and edge spaces vanish: "  Борщ   С
        // ЁЖИКОМ " becomes "борщ с ежиком".
        return string.Join(' ', sb.ToString().Normalize(NormalizationForm.FormC)
            .Replace('ё', 'е').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Строки стоп-экрана по запросу — поиск в памяти, без сети.
    /// Пустой запрос — первые строки как есть; иначе все слова запроса ищутся по имени и
    /// категории вместе, а имена, начинающиеся с запроса, поднимаются выше.
    /// </summary>
    public static IReadOnlyList<KdsStopRow> Search(IReadOnlyList<KdsStopRow> rows, string query, int limit = RowLimit)
    {
        var q = Normalize(query);
        // A blank or whitespace-only query returns the first rows in their given order.
        if (q.Length == 0) return rows.Take(limit).ToList();
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return rows.Select((r, i) => (r, i, n: Normalize(r.Name)))
            .Where(x => words.All(w => (x.n + ' ' + Normalize(x.r.CategoryName)).Contains(w, StringComparison.Ordinal)))
            .OrderBy(x => x.n.StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .Take(limit).ToList();
    }

    /// <summary>
    /// Оставить только переключатели, которые файл ещё не подтвердил и которые моложе
    /// <see cref="OverrideTtlMs"/>.
    /// </summary>
    public static Dictionary<string, (bool Out, long At)> Settle(
        IReadOnlyDictionary<string, (bool Out, long At)> overrides,
        IReadOnlyDictionary<string, ItemRef> items, string? locationId, long nowMs) =>
        overrides.Where(kv => items.TryGetValue(kv.Key, out var it)
                              && (GloballyOut(it, nowMs) || LocallyOut(it, locationId, nowMs)) != kv.Value.Out
                              && nowMs - kv.Value.At < OverrideTtlMs)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Тело обновления позиции: глобальный стоп — <c>stoplist</c> (снятие обнуляет
    /// <c>stoplistUntil</c>), локальный — <c>stoplistByLocation</c> точки: объект ставит, null снимает.
    /// </summary>
    public static JsonObject UpdatesFor(string? locationId, bool unavailable)
    {
        if (string.IsNullOrWhiteSpace(locationId))
        {
            var b = new JsonObject { ["stoplist"] = unavailable };
            // Lifting the global stop also writes an explicit null end date.
            if (!unavailable) b["stoplistUntil"] = null;
            return b;
        }
        return new JsonObject
        {
            ["stoplistByLocation"] = new JsonObject { [locationId] = unavailable ? new JsonObject() : null },
        };
    }

    /// <summary>
    /// Конверт сигнала. <c>categoryId</c> кладём только если он есть и не плейсхолдер
    /// «Без категории».
    /// </summary>
    public static JsonObject SignalBody(string itemId, string? categoryId,
        JsonObject updates, long nowMs, string chainId)
    {
        var body = new JsonObject { ["itemId"] = itemId };
        if (!string.IsNullOrWhiteSpace(categoryId) && categoryId != "__uncategorized__")
            body["categoryId"] = categoryId;
        body["updates"] = updates;
        body["timestamp"] = nowMs;
        body["updatedAt"] = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        body["chainId"] = chainId;
        return body;
    }

    /// <summary>
    /// Путь файла сигнала в папке владельца.
    /// </summary>
    public static string SignalPath(string ownerId, string signalId)
    {
        // A slash would add path segments beyond the owner folder.
        if (string.IsNullOrWhiteSpace(ownerId) || ownerId.Contains('/'))
            throw new ArgumentException("плохой ownerId", nameof(ownerId));
        return $"users/{ownerId}/menu-items/{signalId}.menu-item.update.json";
    }

    public static string ChainIdOf(string signalId)
    {
        // The chain id is everything after the first underscore: "a_b_c" gives "b_c"; with no
        // underscore the whole id is returned.
        var i = signalId.IndexOf('_');
        return i < 0 ? signalId : signalId[(i + 1)..];
    }

    /// <summary>Дата без зоны считается UTC.</summary>
    private static long? ParseMs(string s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() : null;
}
