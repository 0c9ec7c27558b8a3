namespace ValnoRen.Logic;

/// <summary>Чистая вёрстка рельса: число колонок по ширине (0 = авто по окну, минимум 1).</summary>
public static class RailMath
{
    /// <param name="width">Доступная ширина рельса.</param>
    /// <param name="fixedColumns">Зафиксированное число из настроек (≥1 — ровно столько, независимо от ширины).</param>
    /// <param name="minColumnWidth">Минимальная ширина колонки.</param>
    /// <param name="spacing">Зазор между колонками.</param>
    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth, double spacing)
    {
        // A fixed setting wins even when the columns cannot fit the width.
        if (fixedColumns > 0) return fixedColumns;
        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0) return 1;
        // Each column but the last adds one gap, so spacing goes on both sides: width 1000,
        // minimum 300, spacing 20 gives floor(1020/320) = 3.
        return Math.Max(1, (int)Math.Floor((width + spacing) / (minColumnWidth + spacing)));
    }
}
