using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using ValnoRen.Data;
using Garvora.Sync;

namespace ValnoRen.Repo;
/// <summary>
/// Synthesizes listing tickets for LAN orders that sit in the tablet
/// order overlay as *created* entries before any canonical folder
/// carries them, so the ticket walk still sees them. The overlay
/// patch's create payload is deserialized as the order file and mapped
/// to a minimal listing row.
/// </summary>
public static class LanTickets
{
    /// <summary>A synthesized ticket: its listing row plus the order
    /// file for it (<c>null</c> when the payload does not
    /// deserialize).</summary>
    public sealed record Synth(OrderSummary Summary, OrderFile File);

    /// <summary>
    /// Tickets for the created overlay patches whose orders are in no
    /// canonical folder yet; a patch whose id <paramref name="canonIds"/>
    /// already carries is not synthesized.
    /// Location per patch: payload <c>locationId</c> → patch location →
    /// <paramref name="locationOf"/>(domain folder); a patch with no
    /// location is skipped. Each ticket's status is rebased from the
    /// overlay patch.
    /// </summary>
    public static IReadOnlyList<Synth> NotInCanon(
        IReadOnlyDictionary<string, OrderOverlay.Patch> patches,
        IEnumerable<string> canonIds,
        Func<string, string?> locationOf)
    {
        // Ids are compared case-insensitively.
        var canon = new HashSet<string>(
            canonIds.Select(id => id.ToUpperInvariant()), StringComparer.Ordinal);
        // Each patch yields at most one ticket, and the list keeps the order that
        // CreatedNotInCanon returns.
        var synthesized = new List<Synth>();
        foreach (var p in OrderOverlay.CreatedNotInCanon(patches, canon))
        {
            // A patch without a create payload has nothing to map and is skipped.
            if (p.CreatePayload is not { } payload) continue;
            // The location is the first available of the payload value, the patch value, and the
            // value looked up from the domain folder.
            var location = RepoJson.Str(payload, "locationId") ?? p.LocationId ?? locationOf(p.DomainFolder);
            if (location is null) continue;

            var refs = new List<ItemIdRef>();
            // A line is kept only if it has an "itemId", or else an "id". Its quantity is
            // "quantity", then "qty", then 1.
            foreach (var item in payload["items"] as JsonArray ?? [])
                if (item is JsonObject lineItem && (RepoJson.Str(lineItem, "itemId") ?? RepoJson.Str(lineItem, "id")) is { } itemId)
                    refs.Add(new ItemIdRef { Id = itemId, Qty = RepoJson.Num(lineItem, "quantity") ?? RepoJson.Num(lineItem, "qty") ?? 1 });

            // The payload orderId wins over the patch id, and the same id goes onto both the file
            // and the summary.
            var orderId = RepoJson.Str(payload, "orderId") ?? p.OrderId!;
            // The full overlaid order payload becomes the file, with the
            // order id and the derived location forced onto it.
            var file = GarvoraJson.TryDeserialize(payload.ToJsonString(), out OrderFile? parsed) && parsed is not null
                ? parsed with { OrderId = orderId, LocationId = location }
                : null;
            // orderNumber may be a string or a number; "12" and 12 both give 12. When neither is
            // usable it is 0, and a fractional number is truncated by the cast.
            var summary = new OrderSummary
            {
                OrderId = orderId,
                OrderNumber = int.TryParse(RepoJson.Str(payload, "orderNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    ? n : (int)(RepoJson.Num(payload, "orderNumber") ?? 0),
                // The derived location, not the payload's: the payload
                // may lack one.
                LocationId = location,
                Status = OrderOverlay.RebaseStatus(RepoJson.Str(payload, "status") ?? "new", p),
                SessionStart = RepoJson.Str(payload, "createdAt") ?? RepoJson.Str(payload, "placedAt"),
                UpdatedAt = RepoJson.Str(payload, "updatedAt") ?? RepoJson.Str(payload, "createdAt"),
                QrCode = RepoJson.Str(payload, "qrCode"),
                QrCodeName = RepoJson.Str(payload, "qrCodeName"),
                ItemsCount = (int)Math.Ceiling(refs.Sum(r => r.Qty)),
                ItemIds = refs,
                Source = RepoJson.Str(payload, "source"),
                OrderType = RepoJson.Str(payload, "orderType"),
                WaiterName = RepoJson.Str(payload["waiter"] as JsonObject, "name"),
                InterfaceLanguage = RepoJson.Str(payload, "interfaceLanguage"),
                // Carried from the patch.
                HandedOver = p.HandedOver,
            };
            // A payload that fails to deserialize still yields a ticket, but with a null file.
            synthesized.Add(new Synth(summary, file));
        }
        return synthesized;
    }
}
