/*
 * Lays out children in a grid of equal-width columns. The column count comes from RailMath, given
 * the width, the fixed Columns setting and MinColumnWidth. Cells share the width left after the
 * gaps. Children fill rows left to right, each row is as tall as its tallest child, and rows are
 * Spacing apart. Measure and arrange each work out the column count and cell width from the width
 * they receive.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValnoRen.Ui;

/// <summary>
/// Tickets arranged into equal-width columns, <see cref="Spacing"/> apart. The
/// column count comes from the available width, <see cref="Columns"/> and
/// <see cref="MinColumnWidth"/>.
/// </summary>
public sealed class RailPanel : Panel
{
    public const double Spacing = 12;

    public int Columns { get; set; }
    public double MinColumnWidth { get; set; } = 300;

    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth)
        => Logic.RailMath.ColumnsFor(width, fixedColumns, minColumnWidth, Spacing);

    /// <summary>
    /// This is the width left after cols-1 gaps, split evenly and never negative. For example, 1000
    /// wide with 3 columns gives (1000 - 24) / 3, about 325.3 per cell.
    /// </summary>
    private double CellWidth(double width, int cols) => Math.Max(0, (width - Spacing * (cols - 1)) / cols);

    protected override Size MeasureOverride(Size available)
    {
        // An infinite available width (unconstrained parent) falls back to the minimum.
        double width = double.IsInfinity(available.Width) ? MinColumnWidth : available.Width;
        int cols = ColumnsFor(width, Columns, MinColumnWidth);
        double w = CellWidth(width, cols);

        double total = 0, rowHeight = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var ch = InternalChildren[i];
            // Children are measured at cell width with unbounded height, so each reports its
            // natural height.
            ch.Measure(new Size(w, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, ch.DesiredSize.Height);
            // A row closes on its last column or on the final child, so a partly filled last row
            // still counts. Spacing goes only between rows: rows of 200 and 150 give 200 + 12 +
            // 150 = 362.
            if (i % cols == cols - 1 || i == InternalChildren.Count - 1)
            {
                total += rowHeight + (total > 0 ? Spacing : 0);
                rowHeight = 0;
            }
        }
        return new Size(width, total);
    }

    protected override Size ArrangeOverride(Size final)
    {
        int cols = ColumnsFor(final.Width, Columns, MinColumnWidth);
        double w = CellWidth(final.Width, cols);

        double y = 0;
        int i = 0;
        while (i < InternalChildren.Count)
        {
            int end = Math.Min(i + cols, InternalChildren.Count);
            double rowHeight = 0;
            for (int k = i; k < end; k++) rowHeight = Math.Max(rowHeight, InternalChildren[k].DesiredSize.Height);
            for (int k = i; k < end; k++)
                InternalChildren[k].Arrange(new Rect((k - i) * (w + Spacing), y, w, InternalChildren[k].DesiredSize.Height));
            // Spacing follows every row, including the last, but the size returned is just the
            // final size given.
            y += rowHeight + Spacing;
            i += cols;
        }
        return final;
    }
}
