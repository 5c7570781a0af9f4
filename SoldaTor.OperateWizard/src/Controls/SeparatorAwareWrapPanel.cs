/*
 * Wrap panel for fixed-size toolbar buttons in which separator items always take a full row.
 * Regular children get ItemWidth by ItemHeight cells filled left to right. A child whose
 * DataContext is a separator ButtonModel ends any partly filled row and spans the full width at
 * its own measured height. Measure and arrange walk the children with the same row logic, so the
 * measured height matches the arranged one.
 */
using System.Windows;
using System.Windows.Controls;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Controls;

public sealed class SeparatorAwareWrapPanel : Panel
{
    /// <summary>
    /// Changing either size reruns both measure and arrange.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(SeparatorAwareWrapPanel),
            new FrameworkPropertyMetadata(29d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(SeparatorAwareWrapPanel),
            new FrameworkPropertyMetadata(28d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = ResolveWidth(availableSize.Width);
        var itemWidth = ResolveItemWidth(width);
        var itemHeight = ResolveItemHeight();
        var columns = ResolveColumnCount(width, itemWidth);
        double totalHeight = 0;
        int rowCount = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (IsSeparator(child))
            {
                // A pending partial row is closed before the separator, so the separator starts on
                // a fresh line.
                if (rowCount > 0)
                {
                    totalHeight += itemHeight;
                    rowCount = 0;
                }

                child.Measure(new Size(width, double.PositiveInfinity));
                totalHeight += child.DesiredSize.Height;
                continue;
            }

            child.Measure(new Size(itemWidth, itemHeight));
            rowCount++;
            // Example: width 100 and ItemWidth 29 give 3 columns, so five buttons followed by a
            // separator make one full row plus a two-item row above the separator.
            if (rowCount >= columns)
            {
                totalHeight += itemHeight;
                rowCount = 0;
            }
        }

        if (rowCount > 0)
            totalHeight += itemHeight;

        return new Size(width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = ResolveWidth(finalSize.Width);
        var itemWidth = ResolveItemWidth(width);
        var itemHeight = ResolveItemHeight();
        var columns = ResolveColumnCount(width, itemWidth);
        double y = 0;
        double x = 0;
        int rowCount = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (IsSeparator(child))
            {
                if (rowCount > 0)
                {
                    y += itemHeight;
                    x = 0;
                    rowCount = 0;
                }

                var separatorHeight = child.DesiredSize.Height;
                child.Arrange(new Rect(0, y, width, separatorHeight));
                y += separatorHeight;
                continue;
            }

            child.Arrange(new Rect(x, y, itemWidth, itemHeight));
            rowCount++;
            if (rowCount >= columns)
            {
                y += itemHeight;
                x = 0;
                rowCount = 0;
            }
            else
            {
                x += itemWidth;
            }
        }

        if (rowCount > 0)
            y += itemHeight;

        // Returns the given width but the computed content height, which may differ from
        // finalSize.Height.
        return new Size(finalSize.Width, y);
    }

    /// <summary>
    /// At least one column, so a panel narrower than one item still lays out one item per row.
    /// </summary>
    private static int ResolveColumnCount(double width, double itemWidth) =>
        Math.Max(1, (int)Math.Floor(width / itemWidth));

    /// <summary>
    /// Cells are never wider than the panel and are at least 1 wide, which also keeps the column
    /// division from dividing by zero.
    /// </summary>
    private double ResolveItemWidth(double width) => Math.Min(width, Math.Max(1, ItemWidth));

    private double ResolveItemHeight() => Math.Max(1, ItemHeight);

    /// <summary>
    /// Unbounded, NaN or non-positive widths fall back to one item's width, which gives a single
    /// column.
    /// </summary>
    private double ResolveWidth(double width) =>
        double.IsInfinity(width) || double.IsNaN(width) || width <= 0 ? Math.Max(1, ItemWidth) : width;

    /// <summary>
    /// Only FrameworkElements carry a DataContext here, so any other UIElement is always treated as
    /// a regular item.
    /// </summary>
    private static bool IsSeparator(UIElement child) =>
        child is FrameworkElement { DataContext: ButtonModel { IsSeparator: true } };
}
