/*
 * Two display states for held courses: collapsed or expanded.
 */
namespace ValnoRen.Data;

public enum KdsHeldCoursesView { Collapsed, Expanded }
