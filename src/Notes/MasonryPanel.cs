/*
 * Lays out children as a masonry grid. Measure and Arrange both walk the children in order, put
 * each one into the currently shortest column and stack it at its desired height plus Spacing.
 * Arrange repeats the same choice from the measured sizes, so the placements match the size
 * reported by Measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace PeldeNor.Notes;

/// <summary>Column-masonry layout: each child goes to the currently shortest column, preserving
/// its natural height (no stretching). Column width follows the panel width; column count is Columns.</summary>
public class MasonryPanel : Panel
{
    public int Columns { get; set; } = 3;
    public double Spacing { get; set; } = 14;

    double ColumnWidth(double totalWidth, int cols)
    {
        var w = (totalWidth - Spacing * (cols - 1)) / cols;
        // Falls back to 240 when spacing leaves no room; e.g. width 500, 3 columns and spacing 14
        // give (500 - 28) / 3 ≈ 157.3.
        return w > 0 ? w : 240;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int cols = Math.Max(1, Columns);
        bool finite = !double.IsInfinity(availableSize.Width) && availableSize.Width > 0;
        // With unbounded width each column is 240 wide, and at default settings the panel asks for
        // 3 × 240 + 2 × 14 = 748.
        double colW = finite ? ColumnWidth(availableSize.Width, cols) : 240;
        var heights = new double[cols];
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(colW, double.PositiveInfinity));
            int c = ShortestColumn(heights);
            heights[c] += child.DesiredSize.Height + Spacing;
        }
        double maxH = 0;
        for (int i = 0; i < cols; i++) maxH = Math.Max(maxH, heights[i]);
        maxH = Math.Max(0, maxH - Spacing); // 最后一张便签后不计行距
        return new Size(finite ? availableSize.Width : colW * cols + Spacing * (cols - 1), maxH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int cols = Math.Max(1, Columns);
        double colW = ColumnWidth(finalSize.Width, cols);
        var heights = new double[cols];
        foreach (UIElement child in InternalChildren)
        {
            int c = ShortestColumn(heights);
            double x = c * (colW + Spacing);
            double y = heights[c];
            child.Arrange(new Rect(x, y, colW, child.DesiredSize.Height));
            heights[c] += child.DesiredSize.Height + Spacing;
        }
        return finalSize;
    }

    static int ShortestColumn(double[] heights)
    {
        int idx = 0;
        for (int i = 1; i < heights.Length; i++)
            if (heights[i] < heights[idx]) idx = i;
        // Ties go to the lowest index, so the first children fill the columns from left to right.
        return idx;
    }
}
