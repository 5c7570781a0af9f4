// Stand-in for the UpDownBase<T> of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds
// (the toolkit is not served): a text box holding a value of T. The text is committed to Value on
// Enter and on focus loss; Up/Down step the value; Value changes rewrite the text.
using System.Windows;
using System.Windows.Input;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit.Primitives;

public abstract class UpDownBase<T> : InputBase
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((UpDownBase<T>)d).OnValueChanged((T)e.OldValue, (T)e.NewValue)));

    public static readonly RoutedEvent ValueChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

    public T Value
    {
        get => (T)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public event RoutedPropertyChangedEventHandler<object> ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    /// <summary>Parses text into a value; false with a message when it is not a valid value.</summary>
    protected abstract bool TryConvertTextToValue(string text, out T value, out string error);

    protected abstract string ConvertValueToText(T value);

    protected abstract void OnIncrement();

    protected abstract void OnDecrement();

    protected virtual void OnValueChanged(T oldValue, T newValue)
    {
        SyncTextAndValue();
        RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue!, newValue!) { RoutedEvent = ValueChangedEvent });
    }

    protected override void OnCultureInfoChanged() => SyncTextAndValue();

    /// <summary>Writes the text of the current value.</summary>
    protected void SyncTextAndValue() => SetCurrentValue(TextProperty, ConvertValueToText(Value));

    /// <summary>
    /// Commits the text. Invalid text is kept with an error under PreserveText; otherwise the text
    /// of the current value is put back, with a notice under RestoreValue.
    /// </summary>
    public bool CommitInput()
    {
        if (IsReadOnly) return true;
        if (TryConvertTextToValue(Text ?? string.Empty, out T value, out string error))
        {
            InputFeedback.Clear(this);
            if (!Equals(value, Value)) SetCurrentValue(ValueProperty, value);
            else SyncTextAndValue();
            return true;
        }
        if (InvalidInputBehavior == NumberInvalidInputBehavior.PreserveText)
        {
            InputFeedback.SetError(this, error);
            return false;
        }
        string rejected = Text ?? string.Empty;
        SyncTextAndValue();
        if (InvalidInputBehavior == NumberInvalidInputBehavior.RestoreValue)
            InputFeedback.SetNotice(this, $"输入“{rejected}”未应用，已恢复为 {Text}。{error}");
        return false;
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        CommitInput();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitInput();
        }
        else if (e.Key is Key.Up or Key.Down && !IsReadOnly)
        {
            if (CommitInput())
            {
                if (e.Key == Key.Up) OnIncrement();
                else OnDecrement();
            }
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
