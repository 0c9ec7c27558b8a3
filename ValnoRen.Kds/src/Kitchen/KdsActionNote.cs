using ValnoRen.Data;

namespace ValnoRen.Kitchen;

/// <summary>
/// Контекст действий над заказом на KDS.
/// </summary>
public sealed record KdsActionContext(
    bool StationMode = false,
    IReadOnlySet<string>? KdsPrinterLocations = null)
{
    /// <summary>Точки с принтерами KDS; без данных — пустой набор.</summary>
    public IReadOnlySet<string> Printers => KdsPrinterLocations ?? new HashSet<string>();
}

/// <summary>Точечный update флагов заказа.</summary>
public sealed record KdsFlagPatch(
    bool? Rush = null,
    int? Priority = null,
    bool? Pinned = null,
    KitchenReprintRef? Reprint = null)
{
    /// <summary>
    /// A patch with every field null changes nothing on the order.
    /// </summary>
    public bool IsEmpty => Rush is null && Priority is null && Pinned is null && Reprint is null;
}
