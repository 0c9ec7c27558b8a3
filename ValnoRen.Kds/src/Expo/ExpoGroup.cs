/*
 * Three groups for sorting expo orders: pickup, courier and hall.
 */
namespace ValnoRen.Expo;

public enum ExpoGroup
{
    Pickup,
    Courier,
    Hall,
}
