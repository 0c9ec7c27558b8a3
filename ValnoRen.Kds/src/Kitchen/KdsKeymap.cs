using System.Globalization;
using ValnoRen.Data;

namespace ValnoRen.Kitchen;

// The KDS keymap's pure interpretation layer. A key code is mapped to the
// cook's intent and resolved against the visible set of tickets. There is no
// key capture and no action here. Indices are 0-based everywhere.

public enum KdsKeyKind { Select, Bump, Start, Rush, Priority, Pin, Close, Clear, Panel }

// Select carries the 0-based ticket index to select. Panel names the panel
// to open.
public sealed record KdsKeyAction(KdsKeyKind Kind, int Index = -1, string? Panel = null);

public static class KdsKeymap
{
  // Key code → intent. Digits 1–9 on both the row and the numpad select
  // tickets 0–8.
  private static Dictionary<string, string> BuildKeys()
  {
    // Ordinal comparison makes codes case-sensitive, so "keyb" is unmapped.
    var m = new Dictionary<string, string>(StringComparer.Ordinal);
    for(var d = 1; d <= 9; d++)
    {
      // Digit0 and Numpad0 are never mapped. Digit1 selects index 0.
      m[$"Digit{d}"] = $"select:{d - 1}";
      m[$"Numpad{d}"] = $"select:{d - 1}";
    }

    m["ArrowRight"] = "next";
    m["ArrowLeft"] = "prev";
    m["ArrowDown"] = "down";
    m["ArrowUp"] = "up";
    m["Home"] = "first";
    m["End"] = "last";
    m["Enter"] = "bump";
    m["NumpadEnter"] = "bump";
    m["Space"] = "bump";
    m["KeyB"] = "bump";
    m["KeyS"] = "start";
    m["KeyR"] = "recall";
    m["KeyA"] = "allday";
    m["KeyU"] = "rush";
    m["KeyP"] = "priority";
    m["KeyL"] = "pin";
    m["Escape"] = "escape";

    return m;
  }

  // The resolved map.
  public static readonly IReadOnlyDictionary<string, string> Keys = BuildKeys();

  // Maps a key name (a letter, D0–D9, NumPad0–NumPad9 or a named key) to its
  // KeyboardEvent.code. Any other name passes through unchanged.
  public static string CodeFromKeyName(string name)
  {
    // Only uppercase letters are mapped. "a" passes through unchanged and then finds no entry in
    // Keys.
    if(name.Length == 1 && name[0] is >= 'A' and <= 'Z') return $"Key{name}";
    if(name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1])) return $"Digit{name[1]}";
    // The length of 7 allows exactly one digit after "NumPad".
    if(name.Length == 7 && name.StartsWith("NumPad", StringComparison.Ordinal) && char.IsAsciiDigit(name[6])) return $"Numpad{name[6]}";
    return name switch
    {
      "Return" or "Enter" => "Enter",
      "Space" => "Space",
      "Escape" => "Escape",
      "Left" => "ArrowLeft",
      "Right" => "ArrowRight",
      "Up" => "ArrowUp",
      "Down" => "ArrowDown",
      "Home" => "Home",
      "End" => "End",
      _ => name,
    };
  }

  // The resolver. An unmapped key resolves to null, and so does any key other
  // than Escape and the panel shortcuts while nothing is visible.
  // Escape closes an open panel. Otherwise it clears the selection, or it
  // resolves to null when nothing is selected.
  // The arrows move from the local selection, by one ticket left/right and by
  // `cols` tickets up/down. With no selection they select the first ticket.
  // Home and End select the first and last ticket. The ticket actions need a
  // selection. `selected` is this station's local selection or -1.
  public static KdsKeyAction? Resolve(string code, int count, int selected, int cols = 1, bool panelOpen = false)
  {
    if(!Keys.TryGetValue(code, out var action)) return null;
    // Escape is handled before the count check, so it still closes a panel or clears a selection
    // when no ticket is visible.
    if(action == "escape") return panelOpen
      ? new KdsKeyAction(KdsKeyKind.Close)
      : selected >= 0 ? new KdsKeyAction(KdsKeyKind.Clear) : null;
    // Panel shortcuts are also handled ahead of the count check and need no selection.
    if(action is "recall" or "allday") return new KdsKeyAction(KdsKeyKind.Panel, Panel: action);
    if(count <= 0) return null;
    // A selection outside 0..count-1 is treated as no selection.
    var sel = selected >= 0 && selected < count ? selected : -1;
    // A cols value of zero or below steps by one.
    var step = Math.Max(1, cols);
    if(action.StartsWith("select:", StringComparison.Ordinal))
    {
      // Skips the "select:" prefix. Digit5 with 3 tickets resolves to null.
      var d = int.Parse(action.AsSpan(7), CultureInfo.InvariantCulture);
      return d < count ? new KdsKeyAction(KdsKeyKind.Select, d) : null;
    }

    // Moves are clamped to the row of tickets. With count 7, cols 4 and selection 5, down gives
    // min(6, 9) = 6.
    int? next = action switch
    {
      "next" => sel < 0 ? 0 : Math.Min(count - 1, sel + 1),
      "prev" => sel < 0 ? 0 : Math.Max(0, sel - 1),
      "down" => sel < 0 ? 0 : Math.Min(count - 1, sel + step),
      "up" => sel < 0 ? 0 : Math.Max(0, sel - step),
      "first" => 0,
      "last" => count - 1,
      _ => null,
    };
    if(next is { } i) return new KdsKeyAction(KdsKeyKind.Select, i);
    // Bump, start, rush, priority and pin resolve only with a valid selection.
    if(sel < 0) return null;

    return action switch
    {
      "bump" => new KdsKeyAction(KdsKeyKind.Bump),
      "start" => new KdsKeyAction(KdsKeyKind.Start),
      "rush" => new KdsKeyAction(KdsKeyKind.Rush),
      "priority" => new KdsKeyAction(KdsKeyKind.Priority),
      "pin" => new KdsKeyAction(KdsKeyKind.Pin),
      _ => null,
    };
  }
}
