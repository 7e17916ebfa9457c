/*
 * Lays out children in equal-width columns, working out the column count from the width each
 * layout pass receives. MeasureOverride and ArrangeOverride both call CalculateColumns and then
 * CalculateItemWidth, so the two passes agree on the grid whenever their widths match. Children
 * fill the grid row by row. Each row is as tall as its tallest child. Arrange reads the
 * DesiredSize values that measure stored, so measure has to run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SyneNix.App.Controls.Layout;

/// <summary>
/// Контейнер равных колонок, который пересчитывает число колонок от фактической ширины.
/// Предназначен для плиток, карточек и информационных блоков дашборда.
/// </summary>
public sealed class ResponsiveUniformGrid : Panel
{
    /// <summary>
    /// Задает минимальную допустимую ширину одного элемента. По умолчанию - 160.
    /// </summary>
    public double MinItemWidth { get; set; } = 160;

    /// <summary>
    /// Horizontal gap between adjacent columns; there is no gap after the last column.
    /// </summary>
    public double ColumnSpacing { get; set; }

    /// <summary>
    /// Vertical gap between rows. Measure adds it once per gap, rowCount - 1 times in all.
    /// </summary>
    public double RowSpacing { get; set; }

    /// <summary>
    /// Максимально допустимое количество колонок. Ограничивает переход
    /// на последующую строку. По умолчанию - Int.MaxValue (без ограничений).
    /// </summary>
    public int MaxColumns { get; set; } = int.MaxValue;

    /// <summary>
    /// Сохраняет количество колонок при неполной последней строке.
    /// </summary>
    public bool KeepEmptyColumns { get; set; }

    /// <summary>
    /// Measures every child at the computed item width with unlimited height, then sums the tallest
    /// height of each row. With no children it returns a zero size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var childCount = Children.Count;
        if (childCount == 0)
        {
            return default;
        }

        var columns = CalculateColumns(availableSize.Width, childCount);
        var itemWidth = CalculateItemWidth(availableSize.Width, columns);
        // Partial rows count as rows. For example, 7 children in 3 columns give Ceiling(7/3) = 3
        // rows.
        var rowCount = (int)Math.Ceiling((double)childCount / columns);
        var rowHeights = new double[rowCount];

        for (var index = 0; index < childCount; index++)
        {
            var child = Children[index];
            // The unlimited height lets each child report its natural height, which then sets the
            // height of its row.
            child.Measure(new Size(itemWidth, double.PositiveInfinity));

            var rowIndex = index / columns;
            rowHeights[rowIndex] = Math.Max(rowHeights[rowIndex], child.DesiredSize.Height);
        }

        // Infinite width happens, for example, inside a horizontal scroller. The grid then reports
        // its natural width. With 3 columns of 160 and a spacing of 8, that is 3*160 + 2*8 = 496.
        var desiredWidth = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : columns * itemWidth + (columns - 1) * ColumnSpacing;
        // Total height is the row heights plus the gaps between rows. For rows of 100 and 120 with
        // a spacing of 8, that is 228.
        var desiredHeight = rowHeights.Sum() + (rowCount - 1) * RowSpacing;

        return new Size(desiredWidth, desiredHeight);
    }

    /// <summary>
    /// Rebuilds the row heights from the children's DesiredSize, then gives each child a slot
    /// itemWidth wide and as tall as its row.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var childCount = Children.Count;
        if (childCount == 0)
        {
            return finalSize;
        }

        var columns = CalculateColumns(finalSize.Width, childCount);
        var itemWidth = CalculateItemWidth(finalSize.Width, columns);
        var rowCount = (int)Math.Ceiling((double)childCount / columns);
        var rowHeights = new double[rowCount];

        for (var index = 0; index < childCount; index++)
        {
            var rowIndex = index / columns;
            rowHeights[rowIndex] = Math.Max(rowHeights[rowIndex], Children[index].DesiredSize.Height);
        }

        var nextY = 0d;

        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            var rowHeight = rowHeights[rowIndex];
            // The last row may be partial. With 7 children in 3 columns, row 2 gets Min(3, 7 - 6)
            // = 1 column.
            var currentRowColumns = Math.Min(columns, childCount - rowIndex * columns);

            for (var column = 0; column < currentRowColumns; column++)
            {
                var index = rowIndex * columns + column;
                // For column 2, with an item width of 100 and a spacing of 8, x = 2 * 108 = 216.
                var nextX = column * (itemWidth + ColumnSpacing);
                Children[index].Arrange(new Rect(nextX, nextY, itemWidth, rowHeight));
            }

            nextY += rowHeight + RowSpacing;
        }

        return finalSize;
    }

    /// <summary>
    /// The upper bound is MaxColumns when KeepEmptyColumns is on and MaxColumns is set. A single
    /// child then still takes 1/MaxColumns of the width. Otherwise the child count caps the bound:
    /// with MaxColumns 4 and 2 children, Clamp(4, 1, 2) = 2.
    /// </summary>
    private int CalculateColumns(double availableWidth, int childCount)
    {
        var maximumColumns = Math.Clamp(
            MaxColumns,
            1,
            KeepEmptyColumns && MaxColumns != int.MaxValue
                ? MaxColumns
                : childCount);

        // With no finite width there is nothing to divide, so the upper bound is used as it is.
        if (!double.IsFinite(availableWidth))
        {
            return maximumColumns;
        }

        var minimumWidth = Math.Max(1, MinItemWidth);
        var spacing = Math.Max(0, ColumnSpacing);
        // n columns fit when n*min + (n-1)*spacing <= width, which rearranges to this formula. For
        // a width of 500, a minimum of 160 and a spacing of 8: 508/168 ≈ 3.02, which floors to 3.
        var rawColumns = (int)Math.Floor((Math.Max(0, availableWidth) + spacing) / (minimumWidth + spacing));
        // There is at least one column even when the width is below MinItemWidth.
        return Math.Clamp(rawColumns, 1, maximumColumns);
    }

    /// <summary>
    /// Splits the width left after the gaps evenly across the columns. For a width of 500, 3
    /// columns and a spacing of 8: (500 - 16)/3 ≈ 161.33. With infinite width the result is
    /// MinItemWidth, but at least 1.
    /// </summary>
    private double CalculateItemWidth(double availableWidth, int columns)
    {
        if (!double.IsFinite(availableWidth))
        {
            return Math.Max(1, MinItemWidth);
        }

        var totalSpacing = Math.Max(0, ColumnSpacing) * (columns - 1);
        return Math.Max(0, (availableWidth - totalSpacing) / columns);
    }
}
