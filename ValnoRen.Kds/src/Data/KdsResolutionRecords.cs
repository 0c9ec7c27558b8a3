using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace ValnoRen.Data;

/// <summary>
/// Location profile as read from <c>/v1/locations/me/profile</c>.
/// </summary>
public sealed record LocationProfile : WireModel
{
    /// <summary>Location identifier.</summary>
    public string? Id { get; set; }

    /// <summary>Location display name.</summary>
    public string? Name { get; set; }

    /// <summary>Public domain slug, without scheme.</summary>
    public string? DomainName { get; set; }

    /// <summary>IANA timezone.</summary>
    public string? Timezone { get; set; }

    /// <summary>KDS-facing settings.</summary>
    public LocationSettings? Settings { get; set; }
}

/// <summary>
/// KDS-facing location settings from the location profile.
/// </summary>
public sealed record LocationSettings : WireModel
{
    /// <summary>ISO-4217 currency code.</summary>
    public string? Currency { get; set; }

    /// <summary>BCP-47 language code.</summary>
    public string? DefaultLanguage { get; set; }

    /// <summary>
    /// Whether guest orders show before acceptance. Kept as the raw wire node;
    /// callers evaluate it through <see cref="KdsSettingsReaders"/>.
    /// </summary>
    public JsonNode? GuestOrdersBeforeAcceptance { get; set; }
}

/// <summary>
/// Runtime KDS settings readers.
/// </summary>
public static class KdsSettingsReaders
{
    /// <summary>
    /// Gets the location-level flag from the profile, defaulting closed when
    /// the field is absent or not a <c>true</c> value.
    /// </summary>
    public static bool GuestOrdersBeforeAcceptance(JsonNode? raw) =>
        raw is JsonValue value &&
        value.GetValueKind() == System.Text.Json.JsonValueKind.True;
}

/// <summary>
/// A location within a tenant.
/// </summary>
public sealed record LocationInfo(
    string Id,
    string DisplayName,
    string S3Prefix,
    string? Currency,
    bool GuestOrdersBeforeAcceptance = false);

/// <summary>
/// A POS station (till) at a location.
/// </summary>
public sealed record StationInfo(string Id, string Name);

/// <summary>
/// A resolved item.
/// </summary>
public sealed record ItemRef(
    string Name,
    string CategoryId,
    int? CookingTime = null,
    IReadOnlyList<string>? AllergenCodes = null)
{
    /// <summary>Allergen codes from the item row, empty when none.</summary>
    public IReadOnlyList<string> Allergens => AllergenCodes ?? [];

    /// <summary>Global stop flag (<c>stoplist</c>).</summary>
    public bool Stoplist { get; init; }

    /// <summary>End date of the global stop (<c>stoplistUntil</c>); null = open-ended.</summary>
    public string? StoplistUntil { get; init; }

    /// <summary>Local stops: location id to the stop's end date (null = open-ended).</summary>
    public IReadOnlyDictionary<string, string?> StoplistByLocation { get; init; } = new Dictionary<string, string?>();

    /// <summary>Locations the item belongs to; empty = every location.</summary>
    public IReadOnlyList<string> LocationIds { get; init; } = [];

    /// <summary>Archived itself or through its category.</summary>
    public bool Archived { get; init; }

    /// <summary>Name of the item's category; empty when no category matches.</summary>
    public string CategoryName { get; init; } = "";
}

/// <summary>
/// Kitchen facets of an item's extension data.
/// </summary>
public sealed record ItemKitchenMeta
{
    /// <summary>Selected variants: group key to selected option key.</summary>
    public IReadOnlyDictionary<string, string> Variants { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Extras: group key to selected option key.</summary>
    public IReadOnlyDictionary<string, string> Addons { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Instructions: group key to attribute key.</summary>
    public IReadOnlyDictionary<string, string> Modifiers { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Combo members, in stored order.</summary>
    public IReadOnlyList<ComboMember> ComboItems { get; init; } =
        Array.Empty<ComboMember>();

    /// <summary>The raw wire document.</summary>
    public JsonObject? Source { get; init; }
}

/// <summary>A combo member as stored on the item row.</summary>
public sealed record ComboMember(string ItemId, int Quantity);
