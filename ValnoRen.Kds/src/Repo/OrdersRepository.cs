/*
 * Turns the account's orders aggregate, a JSON object keyed by order id, into order summaries and
 * a courier custody map. It also reads single order documents from the brand's public orders
 * location. FetchOrdersAsync and the peek methods both pass text through ParseOrders, so Custody
 * reflects whichever of them last parsed successfully. Detail reads build the address with
 * OrderDocUrl and may go through the optional DocReader hook.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Orders;
using Garvora.Core.Cache;
using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using ValnoRen.Data;
using ValnoRen.Expo;
using Garvora.Sync;

namespace ValnoRen.Repo;

public sealed class OrdersRepository
{
    private readonly IS3Storing _s3;
    private readonly IKdsAccount _account;
    private readonly OrdersLiveList _live;
    /// <summary>
    /// Replaced as a whole map, built fully before assignment; volatile lets readers on other
    /// threads see either the old map or the new one. Empty until the first successful parse.
    /// </summary>
    private volatile IReadOnlyDictionary<string, ExpoCustody> _custody = new Dictionary<string, ExpoCustody>();

    public OrdersRepository(IS3Storing s3, IKdsAccount account, OrdersLiveList live)
    {
        _s3 = s3;
        _account = account;
        _live = live;
    }

    /// <summary>
    /// The disk-copy layer exists only when s3 is a CopyingStorage; with any other storage the
    /// store keeps the aggregate in memory alone. The lambda gives the live list a direct read of
    /// the aggregate from the data bucket.
    /// </summary>
    public static OrdersLiveList CreateLiveList(IS3Storing s3, IKdsAccount account, IOrdersListAuth auth, SwrCache cache, AuthHttp? http = null, ICoreLog? log = null) =>
        new(auth, new SwrCopyOrdersStore(cache, (s3 as CopyingStorage)?.Copy), ct => ReadAggregateDirectAsync(s3, account, ct), http, log);

    /// <summary>
    /// Brand and owner id are resolved on every call, not cached here.
    /// </summary>
    private static async Task<string> ReadAggregateDirectAsync(IS3Storing s3, IKdsAccount account, CancellationToken ct)
    {
        var brand = await account.BrandAsync(ct).ConfigureAwait(false);
        var ownerId = await account.OwnerIdAsync(ct).ConfigureAwait(false);
        return await s3
            .DownloadTextAsync(brand.DataBucket, $"users/{ownerId}/orders.user.json", ct)
            .ConfigureAwait(false);
    }

    /// <summary>Курьерская передача заказов по последнему разбору агрегата.</summary>
    public IReadOnlyDictionary<string, ExpoCustody> Custody => _custody;

    /// <summary>
    /// Text that is not valid JSON, or not an object, gives an empty map. Entries that are not
    /// objects are skipped, and orders for which ExpoReturns.Custody yields null get no key.
    /// </summary>
    public static IReadOnlyDictionary<string, ExpoCustody> ParseCustody(string raw)
    {
        var map = new Dictionary<string, ExpoCustody>();
        var obj = RepoJson.ParseObject(raw);
        if (obj is null)
        {
            return map;
        }

        foreach (var (orderId, node) in obj)
        {
            if (node is not JsonObject e)
            {
                continue;
            }

            var c = ExpoReturns.Custody(RepoJson.Str(e, "status"), e["courierCustody"]);
            if (c is not null)
            {
                map[orderId] = c;
            }
        }

        return map;
    }

    public static IReadOnlyList<OrderSummary> ParseAggregate(string raw)
    {
        // Invalid JSON or a non-object root, including the literal null, throws JsonException,
        // unlike ParseCustody, which tolerates it.
        if (JsonNode.Parse(raw) is not JsonObject root)
        {
            throw new System.Text.Json.JsonException("агрегат заказов — не JSON-объект");
        }

        // Числовые номера заказов приводим к строке.
        foreach (var (_, node) in root)
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            // The tree is edited in place before deserialization so numeric and string order
            // numbers arrive alike: 42 becomes "42".
            if (entry["orderNumber"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                entry["orderNumber"] = v.ToJsonString();
            }
        }

        var map = JsonSerializer.Deserialize<Dictionary<string, OrderCacheEntry>>(root, GarvoraJson.Options)
                  ?? throw new System.Text.Json.JsonException("агрегат заказов — null");
        return map.Select(p => Summary(p.Key, p.Value)).ToList();
    }

    /// <summary>
    /// Absent fields get defaults: status "new", an empty location, false for HandedOver and
    /// GuestDraft, and UpdatedAt falling back to Timestamp. An order number that is not a plain
    /// integer, such as "12.5", becomes 0. Without ItemsCount the count is the rounded-up sum of
    /// quantities: 1.5 + 1 = 2.5 gives 3. With neither field the count is 0.
    /// </summary>
    internal static OrderSummary Summary(string orderId, OrderCacheEntry e) => new()
    {
        OrderId = orderId,
        OrderNumber = int.TryParse(e.OrderNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
        LocationId = e.LocationId ?? "",
        Status = e.Status ?? "new",
        SessionStart = e.SessionStart,
        UpdatedAt = e.UpdatedAt ?? e.Timestamp,
        QrCode = e.QrCode,
        QrCodeName = e.QrCodeName,
        ItemsCount = e.ItemsCount
            ?? (e.ItemIds is null ? 0 : (int)Math.Ceiling(e.ItemIds.Sum(r => r.Qty))),
        ItemIds = e.ItemIds ?? [],
        Source = e.Source,
        OrderType = e.OrderType,
        WaiterName = e.WaiterName,
        InterfaceLanguage = e.InterfaceLanguage,
        CustomerName = e.CustomerName,
        CourierName = e.CourierName,
        CourierPhone = e.CourierPhone,
        CourierEta = e.CourierEta,
        CourierArrivedAt = e.CourierArrivedAt,
        CourierPickedUpAt = e.CourierPickedUpAt,
        HandedOver = e.HandedOver ?? false,
        PlacedAt = e.PlacedAt,
        ScheduledFor = e.ScheduledFor,
        EtaMinutes = e.EtaMinutes,
        PromisedReadyAt = e.PromisedReadyAt,
        GuestDraft = e.GuestDraft ?? false,
        Handoff = Garvora.Core.Orders.OrderHandoff.FromFields(
            cutlery: e.Cutlery, attendance: null, curbside: e.Curbside, pickupShelf: e.PickupShelf)
    };

    /// <summary>
    /// ParseAggregate runs first, so a malformed aggregate throws before _custody changes and the
    /// previous custody map stays.
    /// </summary>
    private IReadOnlyList<OrderSummary> ParseOrders(string raw)
    {
        var list = ParseAggregate(raw);
        _custody = ParseCustody(raw);
        return list;
    }

    public async Task<IReadOnlyList<OrderSummary>> FetchOrdersAsync(CancellationToken ct = default)
    {
        string raw;
        try
        {
            // Cancellation propagates. Any other fetch failure goes to EmptyWhenMissing, which
            // rethrows it with its original stack unless it is a not-found answer.
            raw = await _live.FetchAggregateTextAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // отсутствующий агрегат = текущее состояние «нет заказов», не ошибка поллинга
            return StorageFailures.EmptyWhenMissing<IReadOnlyList<OrderSummary>>(e, Array.Empty<OrderSummary>());
        }

        // Parse errors are not caught here and reach the caller, unlike in PeekOrdersAgedAsync.
        return ParseOrders(raw);
    }

    public async Task<IReadOnlyList<OrderSummary>?> PeekOrdersAsync(CancellationToken ct = default) =>
        (await PeekOrdersAgedAsync(ct).ConfigureAwait(false))?.Orders;

    /// <summary>
    /// Returns null when nothing is cached or the cached text fails to parse. A successful parse
    /// also refreshes Custody.
    /// </summary>
    public async Task<(IReadOnlyList<OrderSummary> Orders, long FetchedAtMs)?> PeekOrdersAgedAsync(CancellationToken ct = default)
    {
        var hit = await _live.PeekAggregateTextAgedAsync(ct).ConfigureAwait(false);
        if (hit is null)
        {
            return null;
        }

        try
        {
            return (ParseOrders(hit.Value.Item1), hit.Value.Item2);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base, and folder and id are upper-cased: base "b/",
    /// folder "ab" and id "k1" give "b/AB/K1.order.json".
    /// </summary>
    public static string OrderDocUrl(string ordersPublicBase, string domainFolder, string orderId) =>
        $"{ordersPublicBase.TrimEnd('/')}/{domainFolder.ToUpperInvariant()}/{orderId.ToUpperInvariant()}.order.json";

    private async Task<string> DocUrlAsync(string domainFolder, string orderId, CancellationToken ct) =>
        OrderDocUrl((await _account.BrandAsync(ct).ConfigureAwait(false)).OrdersPublicBase, domainFolder, orderId);

    public async Task<OrderFile?> PeekOrderDetailsAsync(string domainFolder, string orderId, CancellationToken ct = default)
    {
        var url = await DocUrlAsync(domainFolder, orderId, ct).ConfigureAwait(false);
        // Text that TryDeserialize rejects yields null rather than an exception.
        return GarvoraJson.TryDeserialize<OrderFile>(_s3.PeekPublic(url), out var file) ? file : null;
    }

    /// <summary>
    /// Подробности заказа.
    /// </summary>
    public async Task<OrderFile> FetchOrderDetailsAsync(string domainFolder, string orderId, CancellationToken ct = default)
    {
        var url = await DocUrlAsync(domainFolder, orderId, ct).ConfigureAwait(false);
        // Read once, so the null check and the call use the same delegate even if the property is
        // swapped meanwhile. The reader gets the order id as key and a callback for the direct
        // public read.
        var reader = DocReader;
        var text = reader is null
            ? await _s3.GetPublicAsync(url, ct).ConfigureAwait(false)
            : await reader(orderId, c => _s3.GetPublicAsync(url, c), ct).ConfigureAwait(false);
        return GarvoraJson.Deserialize<OrderFile>(text);
    }

    /// <summary>
    /// Чтение документа заказа через кэш. <c>null</c> в поле — прямое чтение.
    /// </summary>
    public Func<string, Func<CancellationToken, Task<string>>, CancellationToken, Task<string>>? DocReader { get; set; }

    public async Task<ExpoReturnCanon?> FetchReturnCanonAsync(string domainFolder, string orderId, CancellationToken ct = default)
    {
        // Always reads directly, bypassing DocReader. Text that is not a JSON object reaches
        // ExpoReturns.Canon as null.
        var url = await DocUrlAsync(domainFolder, orderId, ct).ConfigureAwait(false);
        return ExpoReturns.Canon(RepoJson.ParseObject(await _s3.GetPublicAsync(url, ct).ConfigureAwait(false)));
    }
}
