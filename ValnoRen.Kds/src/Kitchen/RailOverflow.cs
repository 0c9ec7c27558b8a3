using ValnoRen.Data;

namespace ValnoRen.Kitchen;

// Ticket-rail overflow: Hidden counts the tickets the rail does not show,
// HiddenLate the late tickets among them, and ScrollTo is the first hidden
// ticket. Null when nothing is hidden.
public sealed record RailOverflow(int Hidden, int HiddenLate, string ScrollTo)
{
  /// <summary>
  /// A ticket is hidden when DueIn is false. ScrollTo keeps the first hidden id in enumeration
  /// order.
  /// </summary>
  public static RailOverflow? Of(IEnumerable<(string Id, bool DueIn, bool Late)> tickets)
  {
    var hidden = 0; var late = 0; string? scrollTo = null;
    foreach(var (id, dueIn, isLate) in tickets)
    {
      if(!dueIn)
      {
        hidden++;
        if(isLate) late++;
        scrollTo ??= id;
      }
    }
    return hidden > 0 && scrollTo != null ? new(hidden, late, scrollTo) : null;
  }
}
