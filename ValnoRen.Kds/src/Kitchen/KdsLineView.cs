namespace ValnoRen.Kitchen;

using ValnoRen.Data;

/// <summary>
/// One KDS line item's display contract: the option and note TREATMENT,
/// PURE and single-sourced, so every surface derives its modifier and note
/// rendering from this one read.
///
/// - The note is trimmed and shown only when set; it is flagged when it
///   reads as a removal.
/// - Options that repeat (case-insensitive) collapse into one modifier
///   with a count.
/// - A REMOVAL option — "No onion" — always shows, even when options are
///   hidden (see LineFlags.IsRemovalModifier).
/// </summary>
public sealed record KdsLineView(
    bool Inline,
    IReadOnlyList<KdsLineModifier> Modifiers,
    KdsLineNote? Note,
    KitchenState? StateLabel)
{
    /// <summary>
    /// Derives the display contract of a line — PURE (no settings, no IO,
    /// no resource lookups) so the derivation IS the test. Empty or
    /// whitespace options are data noise and dropped here.
    /// </summary>
    public static KdsLineView Of(
        KitchenState state,
        System.Collections.Generic.IReadOnlyList<string>? options,
        string? note,
        int? fireInMin,
        KdsDensity density,
        bool showOptions,
        bool showStateLabel)
    {
        var list = new List<KdsLineModifier>();
        // A null list reads as empty, and null or blank entries are skipped.
        foreach (var raw in options ?? [])
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0)
            {
                continue;
            }
            bool removal = LineFlags.IsRemovalModifier(s);
            // Removal options bypass the ShowOptions switch, so an instruction like "No onion" is
            // never hidden.
            if (!showOptions && !removal)
            {
                continue;
            }
            var key = s.ToLowerInvariant();
            // Matching uses lowercased text and keeps the first spelling and position: "Cheese",
            // "cheese ", "No onion" give "2× Cheese" and "No onion".
            var runIndex = list.FindIndex(m => m.Text.ToLowerInvariant() == key);
            if (runIndex >= 0)
            {
                list[runIndex] = list[runIndex] with
                {
                    Count = list[runIndex].Count + 1,
                };
            }
            else
            {
                list.Add(new KdsLineModifier(s, 1, removal));
            }
        }
        string cleanNote = (note ?? "").Trim();
        // A null or blank note yields no note at all.
        var noteLine = cleanNote.Length == 0
            ? null
            : new KdsLineNote(cleanNote, LineFlags.IsRemovalModifier(cleanNote));
        bool delayed = fireInMin is { } m && m > 0 && state == KitchenState.Queued;
        // Queued lines never get a label; other states get one only when the switch is on.
        KitchenState? label = showStateLabel && !delayed && state != KitchenState.Queued
            ? state
            : null;
        return new KdsLineView(
            Inline: density == KdsDensity.Compact,
            Modifiers: list,
            Note: noteLine,
            StateLabel: label);
    }

    /// <summary>Over a ticket line, with the appearance settings supplying
    /// the density and the visibility switches.</summary>
    public static KdsLineView Of(TicketItem item, KdsAppearance ap) => Of(
        item.State,
        item.Options,
        item.Note,
        fireInMin: null,
        density: ap.Density,
        showOptions: ap.ShowOptions,
        showStateLabel: ap.ShowStateLabel);
}
