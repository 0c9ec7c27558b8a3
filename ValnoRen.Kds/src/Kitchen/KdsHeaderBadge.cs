/*
 * Seven badge kinds a card header can show, from guest allergy to item count.
 */
namespace ValnoRen.Kitchen;

/// <summary>Sarlavha nishonchalari.</summary>
public enum KdsHeaderBadge
{
    GuestAllergy,
    Priority,
    Rush,
    Pinned,
    Reprint,
    AddOn,
    ItemCount,
}
