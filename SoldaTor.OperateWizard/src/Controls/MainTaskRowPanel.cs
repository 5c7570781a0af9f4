/*
 * Lays children out in one horizontal row at their natural widths. From the first child that does
 * not fully fit onward, every child is hidden rather than squeezed or wrapped. Hidden children are
 * still arranged at x 0.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.OperateWizard.Controls;

public sealed class MainTaskRowPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double totalWidth = 0;
        double maxHeight = 0;
        var measureSize = new Size(double.PositiveInfinity, availableSize.Height);

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(measureSize);
            totalWidth += child.DesiredSize.Width;
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }

        // If even the first child is too wide, the panel reports zero height, so it collapses when
        // nothing would be shown.
        if (InternalChildren.Count > 0 && InternalChildren[0].DesiredSize.Width > availableSize.Width)
            maxHeight = 0;

        return new Size(Math.Min(totalWidth, availableSize.Width), maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        bool showNext = true;

        foreach (UIElement child in InternalChildren)
        {
            var width = child.DesiredSize.Width;
            // Once a child fails, showNext stays false, so a narrower later child is not shown out
            // of order. Example: with width 100 and children 40, 70 and 20, only the first is
            // visible.
            showNext = showNext && x + width <= finalSize.Width;
            child.Visibility = showNext ? Visibility.Visible : Visibility.Hidden;
            child.Arrange(new Rect(showNext ? x : 0, 0, width, finalSize.Height));

            if (showNext)
                x += width;
        }

        return finalSize;
    }
}
