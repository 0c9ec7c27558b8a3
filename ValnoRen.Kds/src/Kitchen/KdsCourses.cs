using ValnoRen.Data;

namespace ValnoRen.Kitchen;

// One shared course partition for a run of ticket items, grouped by course
// floor and held state.
//
// UI-agnostic: items are mapped through plain accessors (course, held, state)
// rather than any entity record, so the same grouping serves every caller.
public static class KdsCourses
{
  // The partition of one run of items. Groups are ordered by course floor,
  // then non-held ahead of held. Cancelled lines are left out of the counts.
  // A held group is collapsed when the view is Collapsed and its floor is not
  // in `expandedOnCard` (the floors the cook has opened on a card). A
  // collapsed group carries no members.
  public static IReadOnlyList<KdsCourseGroup<T>> Groups<T>(
    IReadOnlyList<T> items, Func<T, int> course, Func<T, bool> held,
    Func<T, KitchenState> state, KdsHeldCoursesView view,
    IReadOnlyCollection<int>? expandedOnCard = null
  )
  {
    var order = new List<(int Floor, bool Held)>();
    var map = new Dictionary<(int Floor, bool Held), List<T>>();
    foreach(var it in items)
    {
      // A course of zero or below is filed under floor 1, so those lines share a group with course
      // 1 items.
      var f = course(it) > 0 ? course(it) : 1;
      var k = (Floor: f, Held: held(it));
      if(!map.TryGetValue(k, out var list))
      {
        map[k] = list = [];
        order.Add(k);
      }
      list.Add(it);
    }

    return [.. order
      .OrderBy(k => k.Floor)
      .ThenBy(k => k.Held ? 1 : 0)
      .Select(k =>
      {
        var members = map[k];
        // With expandedOnCard null, `!= true` holds, so every held group collapses in the
        // Collapsed view.
        var collapsed = k.Held && view == KdsHeldCoursesView.Collapsed
          && expandedOnCard?.Contains(k.Floor) != true;
        // The count skips cancelled lines but members still include them. A collapsed group keeps
        // its count while carrying no members.
        return new KdsCourseGroup<T>(k.Floor, k.Held, collapsed,
          members.Count(i => state(i) != KitchenState.Cancelled),
          collapsed ? [] : members,
          k.Held);
      })];
  }
}
