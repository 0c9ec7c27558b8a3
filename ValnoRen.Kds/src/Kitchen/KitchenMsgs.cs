using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace ValnoRen.Kitchen;

/// <summary>One staff<c>→</c>kitchen note as a screen shows it: <c>id</c> · <c>text</c> (≤ 280) · <c>at</c>
/// (ISO) and optional <c>byName</c> / <c>station</c>. A note is <see cref="Unread"/> until a
/// <c>read</c> op stamps it with <c>readAt</c>.</summary>
public sealed record KitchenMsg(string Id, string Text, string At, string? ByName = null, string? Station = null,
                                string? ReadAt = null, string? ReadBy = null) { public bool Unread => ReadAt is null; }

/// <summary>The notes log as the screens read it. Per-node tolerant: one bad value never loses another.
/// <see cref="ForStation"/> is the per-screen audience filter — <c>station</c> absent ⇒ every screen,
/// present ⇒ only that screen; an unscoped screen shows everything.
/// <see cref="Shown"/> bounds the panel's "recent" lines.</summary>
public static class KitchenMsgs
{
    public const int MaxText = 280;
    public const int ReadShown = 2;

    static string? Str(JsonNode? n, int max)
    {
        // Only JSON strings count, so a number or boolean in a field reads as absent.
        // Whitespace-only text also reads as absent, and trimming happens before the length cap.
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return null;
        s = s.Trim();
        if (s.Length > max) s = s[..max];
        return s.Length != 0 ? s : null;
    }

    public static IReadOnlyList<KitchenMsg> Of(JsonNode? raw)
    {
        if (raw is not JsonObject o) return Array.Empty<KitchenMsg>();
        var acc = new List<KitchenMsg>();
        foreach (var (id, node) in o)
        {
            if (string.IsNullOrEmpty(id) || node is not JsonObject m) continue;
            // A note without usable text is dropped. Every other field is optional.
            var t = Str(m["text"], MaxText); if (t is null) continue;
            // A missing at becomes "", which sorts ahead of every stamped note.
            acc.Add(new KitchenMsg(id, t, Str(m["at"], 40) ?? "", Str(m["byName"], 120), Str(m["station"], 128),
                                   Str(m["readAt"], 40), Str(m["readBy"], 120)));
        }
        // Ordinal order on ISO strings is chronological only while they share one format and
        // offset. Id breaks ties so the order is stable.
        return acc.OrderBy(m => m.At, StringComparer.Ordinal).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>The notes addressed to one screen: unscoped notes plus those for <paramref name="stationId"/>;
    /// no station ⇒ all.</summary>
    public static IReadOnlyList<KitchenMsg> ForStation(IReadOnlyList<KitchenMsg> msgs, string? stationId) =>
        !string.IsNullOrEmpty(stationId) ? msgs.Where(m => m.Station is null || m.Station == stationId).ToList() : msgs;

    /// <summary>What a screen's panel line shows: every unread note plus the 2 most recent read ones.</summary>
    public static IReadOnlyList<KitchenMsg> Shown(IReadOnlyList<KitchenMsg> msgs) =>
        msgs.Where(m => m.Unread).Concat(msgs.Where(m => !m.Unread).TakeLast(ReadShown)).ToList();

    /// <summary>The staff-op payload that stamps a note read; the optional <c>by</c>/<c>byName</c> are only
    /// included when given.</summary>
    public static JsonObject ReadPayload(string id, string atIso, string? by, string? byName)
    {
        var op = new JsonObject { ["op"] = "read", ["id"] = id, ["at"] = atIso };
        if (!string.IsNullOrEmpty(by)) op["by"] = by;
        if (!string.IsNullOrEmpty(byName)) op["byName"] = byName;
        return new JsonObject { ["kitchenMsgOp"] = op };
    }

    /// <summary>The "Message · from {who} · {HH:mm}" meta row, or the time alone when no sender is known —
    /// <paramref name="hhmm"/> is the caller's 24-h clock string.</summary>
    public static string Meta(KitchenMsg m, KitchenMsgLabels l, string? hhmm)
    {
        // Replace with a null hhmm removes the {t} marker rather than throwing.
        var fromLine = m.ByName is { } who ? l.From.Replace("{who}", who).Replace("{t}", hhmm) : hhmm;
        return string.IsNullOrEmpty(fromLine) ? l.Message : l.Message + " · " + fromLine;
    }
}

/// <summary>Unread-notes watcher. It tracks which notes have been seen: the first call establishes the baseline
/// silently (a launch with notes already waiting stays quiet); afterwards every unread note not previously seen
/// is reported exactly once. The watcher never forgets an id.</summary>
public sealed class KitchenMsgWatcher
{
    HashSet<string>? _seen;

    /// <summary>Which notes deserve a fresh announcement, given what a screen reads this tick: every unread note
    /// not seen yet, paired with its group. First call silent.</summary>
    public IReadOnlyList<(string Group, KitchenMsg Msg)> Fresh(IEnumerable<(string Group, IReadOnlyList<KitchenMsg> Msgs)> byOrder)
    {
        var cur = byOrder.ToList();
        var all = cur.SelectMany(p => p.Msgs).Select(m => m.Id).ToHashSet();
        // The first call adopts every id, read ones included, and returns nothing. An empty first
        // tick still sets an empty baseline, so the next tick reports.
        if (_seen is null) { _seen = all; return Array.Empty<(string, KitchenMsg)>(); }
        var known = _seen;
        var fresh = cur.SelectMany(p => p.Msgs.Where(m => m.Unread && !known.Contains(m.Id)).Select(m => (p.Group, m))).ToList();
        // Merging happens after the diff and includes read ids, so a note first seen already read
        // is never announced and the set only grows.
        known.UnionWith(all);
        return fresh;
    }
}
