// Stand-in for Wpf.Ui.Controls.NumberBox (Wpf.Ui is not served): a text box holding a nullable
// number. The text is parsed into Value on Enter and on focus loss, and rewritten when Value changes.
// It carries only the properties and virtuals the parts use; it draws no spin or clear buttons.
using System;
using System.Windows;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumberBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue));

    public static readonly DependencyProperty SmallChangeProperty =
        DependencyProperty.Register(
            nameof(SmallChange), typeof(double), typeof(NumberBox), new PropertyMetadata(1d));

    public static readonly DependencyProperty LargeChangeProperty =
        DependencyProperty.Register(
            nameof(LargeChange), typeof(double), typeof(NumberBox), new PropertyMetadata(10d));

    /// <summary>Parsed values are rounded to this many decimal places (0..15).</summary>
    public static readonly DependencyProperty MaxDecimalPlacesProperty =
        DependencyProperty.Register(
            nameof(MaxDecimalPlaces), typeof(int), typeof(NumberBox), new PropertyMetadata(6));

    /// <summary>Carried for the callers; the stand-in evaluates no expressions.</summary>
    public static readonly DependencyProperty AcceptsExpressionProperty =
        DependencyProperty.Register(
            "AcceptsExpression", typeof(bool), typeof(NumberBox), new PropertyMetadata(false));

    public static readonly DependencyProperty NumberFormatterProperty =
        DependencyProperty.Register(
            nameof(NumberFormatter), typeof(INumberFormatter), typeof(NumberBox), new PropertyMetadata(null));

    public static readonly DependencyProperty SpinButtonPlacementModeProperty =
        DependencyProperty.Register(
            nameof(SpinButtonPlacementMode), typeof(NumberBoxSpinButtonPlacementMode), typeof(NumberBox),
            new PropertyMetadata(NumberBoxSpinButtonPlacementMode.Hidden));

    public static readonly DependencyProperty ValidationModeProperty =
        DependencyProperty.Register(
            "ValidationMode", typeof(NumberBoxValidationMode), typeof(NumberBox),
            new PropertyMetadata(NumberBoxValidationMode.InvalidInputOverwritten));

    public NumberBox()
    {
        if (NumberFormatter is null)
            SetCurrentValue(NumberFormatterProperty, new CultureNumberFormatter());
        DataObject.AddPastingHandler(this, OnClipboardPaste);
    }

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double SmallChange
    {
        get => (double)GetValue(SmallChangeProperty);
        set => SetValue(SmallChangeProperty, value);
    }

    public double LargeChange
    {
        get => (double)GetValue(LargeChangeProperty);
        set => SetValue(LargeChangeProperty, value);
    }

    public int MaxDecimalPlaces
    {
        get => (int)GetValue(MaxDecimalPlacesProperty);
        set => SetValue(MaxDecimalPlacesProperty, value);
    }

    public INumberFormatter? NumberFormatter
    {
        get => (INumberFormatter?)GetValue(NumberFormatterProperty);
        set => SetValue(NumberFormatterProperty, value);
    }

    public NumberBoxSpinButtonPlacementMode SpinButtonPlacementMode
    {
        get => (NumberBoxSpinButtonPlacementMode)GetValue(SpinButtonPlacementModeProperty);
        set => SetValue(SpinButtonPlacementModeProperty, value);
    }

    /// <summary>Rewrites the text from the new value.</summary>
    protected virtual void OnValueChanged(DependencyObject d, double? oldValue) => UpdateTextFromValue();

    /// <summary>The stand-in lets every paste through; the text is checked when it is committed.</summary>
    protected virtual void OnClipboardPaste(object sender, DataObjectPastingEventArgs e)
    {
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        CommitText();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key == Key.Enter)
            CommitText();
    }

    /// <summary>
    /// Empty text gives null; a number is clamped to Minimum..Maximum and rounded to
    /// MaxDecimalPlaces; text that does not parse is overwritten with the current value.
    /// </summary>
    private void CommitText()
    {
        string text = Text.Trim();
        double? value = null;
        if (text.Length > 0)
        {
            if ((NumberFormatter as INumberParser)?.ParseDouble(text) is not { } parsed ||
                double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                UpdateTextFromValue();
                return;
            }
            value = Math.Round(Math.Min(Maximum, Math.Max(Minimum, parsed)),
                Math.Max(0, Math.Min(15, MaxDecimalPlaces)));
        }
        SetCurrentValue(ValueProperty, value);
        UpdateTextFromValue();
    }

    private void UpdateTextFromValue() =>
        SetCurrentValue(TextProperty, Value is { } value && NumberFormatter is { } formatter
            ? formatter.FormatDouble(value)
            : string.Empty);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((NumberBox)d).OnValueChanged(d, (double?)e.OldValue);
}
