/*
 * Stores earlier values of six appearance settings, named like their KdsAppearance properties,
 * with null meaning no value stored.
 */
namespace ValnoRen.Data
{
    public sealed record KdsInfoSchemePrev(
        bool? ShowWaiter = default,
        bool? ShowSource = default,
        KdsSourceScope? SourceScope = default,
        bool? ShowEtaCountdown = default,
        KdsDishAllergensMode? DishAllergensMode = default,
        KdsHeldCoursesView? HeldCoursesView = default
    );
}
