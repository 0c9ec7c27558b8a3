using System.Collections.Generic;
using Garvora.Core.Json;



#nullable enable

namespace ValnoRen.Data;

/// <summary>
/// The portal user's profile: the merchant's locations keyed by domain name, plus the
/// user's e-mail and name.
/// </summary>
#nullable enable

public sealed record UserProfile : WireModel
{
    /// <summary>
    /// Keyed by domain name; null when the payload has no locations.
    /// </summary>
    public Dictionary<string, UserProfileLocation>? Locations { get; set; }
    public string? Email { get; set; }
    public string? Name { get; set; }
}

/// <summary>The element type of <see cref="UserProfile.Locations"/>.
/// </summary>
#nullable enable

public sealed record UserProfileLocation : WireModel
{
    /// <summary>
    /// Nullable, so a location with no active flag reads as unknown, not inactive.
    /// </summary>
    public bool? Active { get; set; }
    public string? DomainName { get; set; }
    public string? Name { get; set; }
    public string? Status { get; set; }
}
