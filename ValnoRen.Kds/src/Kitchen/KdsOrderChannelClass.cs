/*
 * Six classes of order channel, ranging from POS through aggregator to web.
 */
namespace ValnoRen.Kitchen;

public enum KdsOrderChannelClass
{
    Pos,
    Phone,
    Qr,
    Aggregator,
    Kiosk,
    Web,
}
