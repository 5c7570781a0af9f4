// Stand-in for the InputBase of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds (the
// toolkit is not served): a WPF text box carrying the culture and the input rules the callers set.
// Compiled into Alrato.UI.Wpf.Toolkit, whose namespace it belongs to.
using System.Globalization;
using System.Windows;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit.Primitives;

public abstract class InputBase : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty CultureInfoProperty =
        DependencyProperty.Register(nameof(CultureInfo), typeof(CultureInfo), typeof(InputBase),
            new PropertyMetadata(CultureInfo.CurrentCulture, (d, _) => ((InputBase)d).OnCultureInfoChanged()));

    /// <summary>Whether empty text is a valid (null) value.</summary>
    public static readonly DependencyProperty AllowEmptyProperty =
        DependencyProperty.Register(nameof(AllowEmpty), typeof(bool), typeof(InputBase), new PropertyMetadata(false));

    /// <summary>What a commit does with text that is not a valid value.</summary>
    public static readonly DependencyProperty InvalidInputBehaviorProperty =
        DependencyProperty.Register(nameof(InvalidInputBehavior), typeof(NumberInvalidInputBehavior), typeof(InputBase),
            new PropertyMetadata(NumberInvalidInputBehavior.Legacy));

    public CultureInfo CultureInfo
    {
        get => (CultureInfo)GetValue(CultureInfoProperty);
        set => SetValue(CultureInfoProperty, value);
    }

    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    public NumberInvalidInputBehavior InvalidInputBehavior
    {
        get => (NumberInvalidInputBehavior)GetValue(InvalidInputBehaviorProperty);
        set => SetValue(InvalidInputBehaviorProperty, value);
    }

    protected virtual void OnCultureInfoChanged()
    {
    }
}
