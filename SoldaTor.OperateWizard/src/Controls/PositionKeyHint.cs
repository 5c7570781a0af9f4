/*
 * Attached properties that let any element carry a position-key hint: its text, whether it is
 * active, and a sequence text. They have no change callbacks, so setting them only stores the
 * value for bindings and styles to read.
 */
using System.Windows;

namespace SoldaTor.OperateWizard.Controls;

public static class PositionKeyHint
{
    /// <summary>
    /// The default is an empty string, so GetText returns an empty string, not null, on an element
    /// that never had it set.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(PositionKeyHint), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
        "IsActive", typeof(bool), typeof(PositionKeyHint), new PropertyMetadata(false));

    public static readonly DependencyProperty SequenceTextProperty = DependencyProperty.RegisterAttached(
        "SequenceText", typeof(string), typeof(PositionKeyHint), new PropertyMetadata(string.Empty));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);

    public static string GetSequenceText(DependencyObject element) => (string)element.GetValue(SequenceTextProperty);
    public static void SetSequenceText(DependencyObject element, string value) => element.SetValue(SequenceTextProperty, value);
}
