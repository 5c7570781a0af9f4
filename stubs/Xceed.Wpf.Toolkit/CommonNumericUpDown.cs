// Stand-in for the CommonNumericUpDown<T>, IntegerUpDown and DoubleUpDown of the Extended WPF Toolkit
// copy that Alrato.UI.Wpf.Toolkit holds (the toolkit is not served): a nullable number of T with
// Minimum, Maximum and Increment, parsed and formatted in CultureInfo.
using System;
using System.Globalization;
using System.Windows;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Toolkit.Primitives;

namespace Alrato.UI.Wpf.Toolkit;

public abstract class CommonNumericUpDown<T> : UpDownBase<T?> where T : struct, IFormattable
{
    protected delegate bool FromText(string s, NumberStyles style, IFormatProvider provider, out T result);

    protected delegate T FromDecimal(decimal d);

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(T?), typeof(CommonNumericUpDown<T>), new PropertyMetadata(null));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(T?), typeof(CommonNumericUpDown<T>), new PropertyMetadata(null));

    public static readonly DependencyProperty IncrementProperty =
        DependencyProperty.Register(nameof(Increment), typeof(T?), typeof(CommonNumericUpDown<T>), new PropertyMetadata(null));

    private readonly FromText _fromText;
    private readonly Func<T, T, bool> _lessThan;
    private readonly Func<T, T, bool> _greaterThan;

    /// <summary>The stand-in parses through <paramref name="fromText"/> only, so the decimal conversion is not used.</summary>
    protected CommonNumericUpDown(FromText fromText, FromDecimal fromDecimal, Func<T, T, bool> lessThan, Func<T, T, bool> greaterThan)
    {
        _fromText = fromText;
        _lessThan = lessThan;
        _greaterThan = greaterThan;
    }

    public T? Minimum
    {
        get => (T?)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public T? Maximum
    {
        get => (T?)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public T? Increment
    {
        get => (T?)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    /// <summary>Sets the default increment and range of a derived type.</summary>
    protected static void UpdateMetadata(Type type, T? increment, T? minValue, T? maxValue)
    {
        IncrementProperty.OverrideMetadata(type, new PropertyMetadata(increment));
        MinimumProperty.OverrideMetadata(type, new PropertyMetadata(minValue));
        MaximumProperty.OverrideMetadata(type, new PropertyMetadata(maxValue));
    }

    protected abstract T IncrementValue(T value, T increment);

    protected abstract T DecrementValue(T value, T increment);

    /// <summary>
    /// Empty text is null when AllowEmpty is set. A number outside Minimum..Maximum is clamped under
    /// Legacy and refused otherwise.
    /// </summary>
    protected override bool TryConvertTextToValue(string text, out T? value, out string error)
    {
        value = null;
        error = string.Empty;
        text = text.Trim();
        if (text.Length == 0)
        {
            if (AllowEmpty) return true;
            error = "请输入数值。";
            return false;
        }
        if (!_fromText(text, NumberStyles.Any, CultureInfo, out T number))
        {
            error = "请输入有效数值。";
            return false;
        }
        bool below = Minimum is { } min && _lessThan(number, min);
        bool above = Maximum is { } max && _greaterThan(number, max);
        if ((below || above) && InvalidInputBehavior != NumberInvalidInputBehavior.Legacy)
        {
            error = string.Format(CultureInfo, "允许范围为 {0}～{1}。", Minimum, Maximum);
            return false;
        }
        value = below ? Minimum : above ? Maximum : number;
        return true;
    }

    protected override string ConvertValueToText(T? value) => value?.ToString(null, CultureInfo) ?? string.Empty;

    protected override void OnIncrement() => Step(IncrementValue);

    protected override void OnDecrement() => Step(DecrementValue);

    /// <summary>Steps from the value (empty counts as the minimum, else default) and keeps the result in range.</summary>
    private void Step(Func<T, T, T> step)
    {
        if (Increment is not { } increment) return;
        T result;
        try { result = step(Value ?? Minimum ?? default, increment); }
        catch (OverflowException) { return; }
        if (Minimum is { } min && _lessThan(result, min)) result = min;
        if (Maximum is { } max && _greaterThan(result, max)) result = max;
        SetCurrentValue(ValueProperty, (T?)result);
    }
}

public class IntegerUpDown : CommonNumericUpDown<int>
{
    static IntegerUpDown()
    {
        UpdateMetadata(typeof(IntegerUpDown), 1, int.MinValue, int.MaxValue);
    }

    public IntegerUpDown()
        : base(int.TryParse, decimal.ToInt32, (v1, v2) => v1 < v2, (v1, v2) => v1 > v2)
    {
    }

    protected override int IncrementValue(int value, int increment) => checked(value + increment);

    protected override int DecrementValue(int value, int increment) => checked(value - increment);
}

public class DoubleUpDown : CommonNumericUpDown<double>
{
    /// <summary>Places a value is rounded to when committed; -1 keeps it unrounded.</summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(DoubleUpDown), new PropertyMetadata(-1));

    static DoubleUpDown()
    {
        UpdateMetadata(typeof(DoubleUpDown), 1d, double.NegativeInfinity, double.PositiveInfinity);
    }

    public DoubleUpDown()
        : base(double.TryParse, decimal.ToDouble, (v1, v2) => v1 < v2, (v1, v2) => v1 > v2)
    {
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    protected override bool TryConvertTextToValue(string text, out double? value, out string error)
    {
        if (!base.TryConvertTextToValue(text, out value, out error)) return false;
        if (value is { } number && (double.IsNaN(number) || double.IsInfinity(number)))
        {
            error = "请输入有效数值。";
            return false;
        }
        if (value is { } unrounded && DecimalPlaces >= 0)
            value = Math.Round(unrounded, Math.Min(15, DecimalPlaces));
        return true;
    }

    protected override double IncrementValue(double value, double increment) => value + increment;

    protected override double DecrementValue(double value, double increment) => value - increment;
}
