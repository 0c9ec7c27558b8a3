/*
 * Names ten order channels, from delivery services to kiosk and QR, plus None.
 */
namespace ValnoRen.Expo;

public enum ExpoChannel
{
    Glovo, Wolt, YandexEda, Deliveroo, OwnCourier,
    Own, Kiosk, Qr, Phone, Marketplace, None,
}
