using System;
using System.Collections.Generic;

namespace ValnoRen.Kitchen;

/// <summary>
/// Fixed texts for the kitchen's live-draft strip (what the till is writing right now).
/// <c>AddTo</c> carries the <c>{n}</c> order-number marker verbatim.
/// </summary>
public sealed record KdsDraftLabels(string Typing, string AddTo, string StripLabel)
{
    static readonly Dictionary<string, KdsDraftLabels> Locales = new(StringComparer.Ordinal)
    {
        ["en"] = new("Writing…", "Adding to #{n}", "Orders being written at the till"),
    };

    /// <summary>Exact tag, then the primary subtag, then English; a bare "ge" is Georgian.</summary>
    public static KdsDraftLabels Of(string? locale)
    {
        var l = (locale ?? "en").ToLowerInvariant();
        if (l == "ge") l = "ka";
        if (Locales.TryGetValue(l, out var exact)) return exact;
        return Locales.TryGetValue(l.Split('-', '_')[0], out var bare) ? bare : Locales["en"];
    }
}
