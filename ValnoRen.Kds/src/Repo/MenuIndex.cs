using ValnoRen.Data;

namespace ValnoRen.Repo;

/// <summary>
/// Station + item-ref index built from the loaded menu — the presentation layer's join source.
/// </summary>
public sealed record MenuIndex(
    IReadOnlyList<StationInfo> Stations,
    IReadOnlyDictionary<string, ItemRef> Items)
{
    /// <summary>
    /// A single shared instance with no stations and no item refs.
    /// </summary>
    public static readonly MenuIndex Empty = new([], new Dictionary<string, ItemRef>());
}
