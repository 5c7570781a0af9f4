/*
 * Attached behavior that lets the Left and Right arrow keys move focus between command buttons
 * inside an ItemsControl. Setting IsEnabled to true on an ItemsControl hooks a preview key
 * handler, false unhooks it, and other element types are ignored. On each key press the handler
 * finds the button owning the focused element, collects this control's focusable non-separator
 * buttons in visual-tree order and focuses the neighbour, stopping at either end.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Controls;

public static class CommandKeyboardNavigationBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(CommandKeyboardNavigationBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not ItemsControl itemsControl)
            return;

        if ((bool)e.NewValue)
        {
            // A new delegate over the same static method compares equal, so the RemoveHandler call
            // below removes this registration.
            itemsControl.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown));
        }
        else
        {
            itemsControl.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown));
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ItemsControl itemsControl)
            return;

        // Keys pressed as system keys arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is not (Key.Left or Key.Right) || Keyboard.Modifiers != ModifierKeys.None)
            return;

        var focusedButton = FindAncestor<Button>(e.OriginalSource as DependencyObject);
        // Only keys whose focused button's nearest ItemsControl is this control are handled, so
        // nested controls with the behavior each navigate only their own buttons.
        if (focusedButton is null || FindAncestor<ItemsControl>(focusedButton) is not { } ownerItemsControl ||
            ownerItemsControl != itemsControl || !IsFocusableCommandButton(focusedButton))
            return;

        var buttons = FindFocusableButtons(itemsControl);
        var currentIndex = buttons.IndexOf(focusedButton);
        if (currentIndex < 0)
            return;

        // Marked handled before the bounds check, so at the first or last button the arrow key is
        // swallowed rather than passed on.
        e.Handled = true;
        var nextIndex = key == Key.Left ? currentIndex - 1 : currentIndex + 1;
        if (nextIndex < 0 || nextIndex >= buttons.Count)
            return;

        var nextButton = buttons[nextIndex];
        // BringIntoView runs only when focus actually moved.
        if (nextButton.Focus())
            nextButton.BringIntoView();
    }

    /// <summary>
    /// The order comes from a depth-first walk of the visual tree, which is what makes Left and
    /// Right mean previous and next.
    /// </summary>
    private static List<Button> FindFocusableButtons(ItemsControl itemsControl) =>
        FindVisualChildren<Button>(itemsControl)
            .Where(button => FindAncestor<ItemsControl>(button) == itemsControl)
            .Where(IsFocusableCommandButton)
            .ToList();

    private static bool IsFocusableCommandButton(Button button) =>
        button.Visibility == Visibility.Visible &&
        button.IsVisible &&
        button.IsEnabled &&
        button.Focusable &&
        button.IsTabStop &&
        button.DataContext is not ButtonModel { IsSeparator: true };

    /// <summary>
    /// Lazy and recursive; the search also continues inside matching elements.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null)
            yield break;

        var childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childrenCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typedChild)
                yield return typedChild;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
    {
        for (var current = child; current is not null; current = GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Content elements are not in the visual tree, so their logical or content parent is used. For
    /// other elements the visual parent comes first, and the logical parent is the fallback when
    /// there is no visual parent.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject current)
    {
        if (current is FrameworkContentElement content)
            return content.Parent;

        if (current is ContentElement contentElement)
            return ContentOperations.GetParent(contentElement);

        var visualParent = VisualTreeHelper.GetParent(current);
        if (visualParent is not null)
            return visualParent;

        return current is FrameworkElement element ? element.Parent : null;
    }
}
