namespace ValnoRen.Voice;

/// <summary>Localized fragments the handler speaks and reports with.</summary>
/// <param name="Order">Word for an order.</param>
/// <param name="OpenOrders">Wording for open orders.</param>
/// <param name="LateOrders">Wording for late orders.</param>
/// <param name="EmptyBoard">Spoken when the board is empty.</param>
/// <param name="NotFound">Spoken when nothing matches.</param>
public sealed record KdsVoiceWords(
    string Order,
    string OpenOrders,
    string LateOrders,
    string EmptyBoard,
    string NotFound)
{
    /// <summary>English strings.</summary>
    public static readonly KdsVoiceWords En = new(
        Order: "Order",
        OpenOrders: "Open orders",
        LateOrders: "Late orders",
        EmptyBoard: "empty",
        NotFound: "not found");
}
