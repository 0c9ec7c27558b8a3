namespace ValnoRen.Logic;

/// <summary>
/// Число колонок рейла: как CSS <c>auto-fill/minmax</c> — столько колонок минимальной ширины
/// с отступом, сколько помещается; фиксированное число колонок берётся как есть.
/// </summary>
public static class RailMath
{
    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth, double spacing)
    {
        if (fixedColumns > 0) return fixedColumns;
        // An infinite, NaN or non-positive width gives one column.
        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0) return 1;
        // The spacing is added to the width because n columns have n−1 gaps. Width 1000, minimum
        // 300, spacing 20 gives floor(1020/320) = 3.
        return Math.Max(1, (int)Math.Floor((width + spacing) / (minColumnWidth + spacing)));
    }
}
