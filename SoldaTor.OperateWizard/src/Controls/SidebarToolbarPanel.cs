/*
 * Toolbar panel whose first child is a leading element on the left and whose other children are
 * trailing items packed against the right edge. Measure stores the leading child's preferred width
 * in _leadingPreferredWidth, and arrange reads it back, so arrange relies on a prior measure.
 * Arrange places trailing items from the rightmost inward, each leaving room for that preferred
 * width. The first item that does not fit, and every item left of it, is hidden, and the leading
 * child gets what width remains.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.OperateWizard.Controls;

public sealed class SidebarToolbarPanel : Panel
{
    public static readonly DependencyProperty LeadingWidthProperty =
        DependencyProperty.Register(
            nameof(LeadingWidth),
            typeof(double),
            typeof(SidebarToolbarPanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ReserveRightmostProperty =
        DependencyProperty.Register(
            nameof(ReserveRightmost),
            typeof(bool),
            typeof(SidebarToolbarPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinimumWidthForTrailingItemsProperty =
        DependencyProperty.Register(
            nameof(MinimumWidthForTrailingItems),
            typeof(double),
            typeof(SidebarToolbarPanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsArrange));

    private double _leadingPreferredWidth;

    public double LeadingWidth
    {
        get => (double)GetValue(LeadingWidthProperty);
        set => SetValue(LeadingWidthProperty, value);
    }

    public bool ReserveRightmost
    {
        get => (bool)GetValue(ReserveRightmostProperty);
        set => SetValue(ReserveRightmostProperty, value);
    }

    public double MinimumWidthForTrailingItems
    {
        get => (double)GetValue(MinimumWidthForTrailingItemsProperty);
        set => SetValue(MinimumWidthForTrailingItemsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var count = InternalChildren.Count;
        if (count == 0)
            return new Size();

        var measureSize = new Size(double.PositiveInfinity, availableSize.Height);

        // 先测右侧装饰项的理想宽度，为左侧指标条留出预留空间。
        double trailingWidth = 0;
        double maxTrailingHeight = 0;
        for (int i = 1; i < count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(measureSize);
            trailingWidth += child.DesiredSize.Width;
            maxTrailingHeight = Math.Max(maxTrailingHeight, child.DesiredSize.Height);
        }

        var leading = InternalChildren[0];
        // NaN means automatic: the leading child is measured with unlimited width to find its
        // natural width.
        _leadingPreferredWidth = LeadingWidth;
        if (double.IsNaN(_leadingPreferredWidth))
        {
            leading.Measure(measureSize);
            _leadingPreferredWidth = leading.DesiredSize.Width;
        }

        // With ReserveRightmost, the rightmost item's width is kept out of the leading child's
        // measure width. This matches arrange, where only that item needs no room left for the
        // leading width.
        var reservedRightUse = ReserveRightmost && count > 1
            ? InternalChildren[count - 1].DesiredSize.Width
            : 0;
        // Example: preferred 200, available 250 and a reserved rightmost item of 60 give a measure
        // width of 190 for the leading child.
        var leadingMeasureWidth = Math.Min(
            _leadingPreferredWidth,
            Math.Max(0, availableSize.Width - reservedRightUse));
        leading.Measure(new Size(leadingMeasureWidth, availableSize.Height));

        // Capped at the available width; with unlimited available width it reports the full
        // natural width.
        var desiredWidth = Math.Min(availableSize.Width, _leadingPreferredWidth + trailingWidth);
        return new Size(desiredWidth, Math.Max(maxTrailingHeight, leading.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var count = InternalChildren.Count;
        if (count == 0)
            return finalSize;

        var remainingRight = finalSize.Width;
        // Below MinimumWidthForTrailingItems every trailing item is hidden, and the leading child
        // gets the full width up to its preferred width.
        var allowRight = remainingRight >= MinimumWidthForTrailingItems;
        var lastIndex = count - 1;

        // 从右往左排列，保留右键优先可见；放不下就隐藏。
        for (int i = lastIndex; i > 0; i--)
        {
            var child = InternalChildren[i];
            var width = child.DesiredSize.Width;
            var reservedWidth = ReserveRightmost && i == lastIndex ? 0 : _leadingPreferredWidth;
            // allowRight stays false once one item fails, so items are hidden from that one
            // leftward. Example: width 300, leading 200, rightmost item 40, next item 80. The 40
            // fits within 300 - 200 and leaves 260, but 80 exceeds 260 - 200, so it is hidden and
            // the leading child gets min(260, 200) = 200.
            allowRight = allowRight && width <= remainingRight - reservedWidth;
            child.Visibility = allowRight ? Visibility.Visible : Visibility.Hidden;

            if (allowRight)
                remainingRight -= width;

            // Hidden items still get an arrange rectangle at x 0, but they are not drawn.
            child.Arrange(new Rect(allowRight ? remainingRight : 0, 0, width, finalSize.Height));
        }

        var leading = InternalChildren[0];
        // The leading width shrinks to what the visible trailing items left over, which can be
        // below its measured width.
        var leadingWidth = Math.Min(remainingRight, _leadingPreferredWidth);
        leading.Arrange(new Rect(0, 0, leadingWidth, finalSize.Height));
        return finalSize;
    }
}
