namespace ValnoRen.Kitchen;

/// <summary>
/// How one course of a ticket plays on the rail: its number, whether it is
/// held or collapsed, its lines and whether it can be fired.
/// </summary>
/// <param name="Course">The course number this group was split on.</param>
/// <param name="Held">Every line of the course is held.</param>
/// <param name="Collapsed">The course renders as a compact card without
/// its lines.</param>
/// <param name="Count">The course's line count, for the collapsed card.</param>
/// <param name="Items">The course's lines.</param>
/// <param name="Fire">The card offers to fire the course.</param>
public sealed record KdsCourseGroup<T>(
    int Course,
    bool Held,
    bool Collapsed,
    int Count,
    IReadOnlyList<T> Items,
    bool Fire);
