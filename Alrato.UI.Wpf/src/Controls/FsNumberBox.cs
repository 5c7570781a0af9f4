/*
 * Numeric text box built on the WPF UI NumberBox that keeps the typed text as a draft, apart from
 * the last accepted value in _acceptedValue. Enter, lost focus and the clear button commit through
 * CommitInput, while arrow, page, wheel and spin buttons go through TryStep. Both parse the draft
 * with TryReadDraft, then either AcceptValue sets Value and pushes the binding, or RejectDraft
 * keeps the text with an error or restores the formatted value with a notice, as
 * InvalidInputBehavior selects. The _writingText, _committingValue and _upstreamFocusValidation
 * flags mark the control's own writes, so OnTextChanged, OnValueChanged and CoerceFocusValue can
 * tell them apart from typing and outside updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Diagnostics;
using System.Windows.Input;
using Alrato.UI.Wpf.Editing;
using WpfNumberBox = Wpf.Ui.Controls.NumberBox;
using WpfFlyout = Wpf.Ui.Controls.Flyout;
using INumberFormatter = Wpf.Ui.Controls.INumberFormatter;
using INumberParser = Wpf.Ui.Controls.INumberParser;
using NumberBoxSpinButtonPlacementMode = Wpf.Ui.Controls.NumberBoxSpinButtonPlacementMode;
using NumberBoxValidationMode = Wpf.Ui.Controls.NumberBoxValidationMode;

namespace Alrato.UI.Wpf.Controls;

/// <summary>
/// 数字输入控件
/// 包含：步进按钮、Clear按钮
/// </summary>
public class FsNumberBox : WpfNumberBox, IInputCommitParticipant
{
    /// <summary>
    /// Square size of each action button, with the spacing applied as its right margin in
    /// OnApplyTemplate.
    /// </summary>
    private const double ActionButtonSize = 24;
    private const double ActionButtonSpacing = 4;
    /// <summary>
    /// Parts that get resized; this list names one compact button, while click wiring uses separate
    /// compact increment and decrement parts.
    /// </summary>
    private static readonly string[] ActionButtonPartNames =
    [
        "PART_ClearButton",
        "PART_CompactIncrementDecrementButton",
        "PART_InlineIncrementButton",
        "PART_InlineDecrementButton",
    ];
    /// <summary>
    /// Buttons subscribed to OnActionButtonClick, kept so that applying a new template can
    /// unsubscribe them first.
    /// </summary>
    private readonly List<ButtonBase> _actionButtons = [];
    /// <summary>
    /// True while the control writes Text itself, so OnTextChanged does not treat the write as
    /// typing.
    /// </summary>
    private bool _writingText;
    /// <summary>
    /// True inside AcceptValue, so OnValueChanged does not treat the commit as an outside update.
    /// </summary>
    private bool _committingValue;
    /// <summary>
    /// True during the base lost-focus handling; CoerceFocusValue then pins Value to
    /// _acceptedValue.
    /// </summary>
    private bool _upstreamFocusValidation;
    /// <summary>
    /// Set when IME composition starts and cleared when its text arrives; key handlers skip keys
    /// while it is set.
    /// </summary>
    private bool _isComposing;
    /// <summary>
    /// Last accepted value, with null meaning empty; HasUncommittedText compares Text with its
    /// formatted form.
    /// </summary>
    private double? _acceptedValue;
    /// <summary>
    /// Key whose key-down was handled here, so its auto-repeats and its key-up are swallowed as
    /// well.
    /// </summary>
    private Key _consumedKey;

    /// <summary>
    /// Rounding digits, coerced into 0 to 15 and copied to MaxDecimalPlaces on every change.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(
            nameof(DecimalPlaces),
            typeof(int),
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(
                2,
                OnDecimalPlacesChanged,
                CoerceDecimalPlaces));
    /// <summary>
    /// When false, NormalizeValue keeps full precision and Value changes reformat text from the
    /// exact value.
    /// </summary>
    public static readonly DependencyProperty RoundValueToDecimalPlacesProperty =
        DependencyProperty.Register(
            nameof(RoundValueToDecimalPlaces),
            typeof(bool),
            typeof(FsNumberBox),
            new PropertyMetadata(true, OnRoundingChanged));

    /// <summary>
    /// Lets empty text commit as null and also gates the clear button through
    /// CoerceClearButtonEnabled.
    /// </summary>
    public static readonly DependencyProperty AllowEmptyProperty =
        DependencyProperty.Register(
            nameof(AllowEmpty),
            typeof(bool),
            typeof(FsNumberBox),
            new PropertyMetadata(false, OnAllowEmptyChanged));

    public static readonly DependencyProperty ChangeValueOnMouseWheelProperty =
        DependencyProperty.Register(
            nameof(ChangeValueOnMouseWheel),
            typeof(bool),
            typeof(FsNumberBox),
            new PropertyMetadata(false));

    /// <summary>
    /// Legacy clamps out-of-range input instead of rejecting it and keeps the older Enter and
    /// Escape handling.
    /// </summary>
    public static readonly DependencyProperty InvalidInputBehaviorProperty =
        DependencyProperty.Register(
            nameof(InvalidInputBehavior),
            typeof(NumberInvalidInputBehavior),
            typeof(FsNumberBox),
            new PropertyMetadata(NumberInvalidInputBehavior.Legacy));

    static FsNumberBox()
    {
        // Value binds two-way by default but pushes to its source only on lost focus, unless
        // AcceptValue pushes it earlier.
        ValueProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                CoerceFocusValue,
                false,
                System.Windows.Data.UpdateSourceTrigger.LostFocus));

        AcceptsExpressionProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(false));

        // The clear button defaults on but is coerced off unless AllowEmpty is true.
        ClearButtonEnabledProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(
                true,
                OnClearButtonEnabledChanged,
                CoerceClearButtonEnabled));

        // Same default as DecimalPlaces, which overwrites it whenever DecimalPlaces changes.
        MaxDecimalPlacesProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(2));
        NumberFormatterProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new PropertyMetadata(null, OnNumberFormatterChanged));
        // Spin buttons are hidden unless a placement mode is set.
        SpinButtonPlacementModeProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(
                NumberBoxSpinButtonPlacementMode.Hidden,
                OnSpinButtonPlacementModeChanged));
        ValidationModeProperty.OverrideMetadata(
            typeof(FsNumberBox),
            new FrameworkPropertyMetadata(NumberBoxValidationMode.InvalidInputOverwritten));
    }

    public FsNumberBox()
    {
        // FocusValidation.Lock may replace the core ClearButton after the constructor has run.
        CoerceValue(ClearButtonEnabledProperty);
        // Composition start and final text input bracket an IME session so key handling leaves its
        // keys to the input method.
        TextCompositionManager.AddPreviewTextInputStartHandler(
            this, (_, _) => _isComposing = true);
        TextCompositionManager.AddPreviewTextInputHandler(
            this, (_, _) => _isComposing = false);
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public bool RoundValueToDecimalPlaces
    {
        get => (bool)GetValue(RoundValueToDecimalPlacesProperty);
        set => SetValue(RoundValueToDecimalPlacesProperty, value);
    }

    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    public bool ChangeValueOnMouseWheel
    {
        get => (bool)GetValue(ChangeValueOnMouseWheelProperty);
        set => SetValue(ChangeValueOnMouseWheelProperty, value);
    }

    public NumberInvalidInputBehavior InvalidInputBehavior
    {
        get => (NumberInvalidInputBehavior)GetValue(InvalidInputBehaviorProperty);
        set => SetValue(InvalidInputBehaviorProperty, value);
    }

    public InputCommitStatus LastCommitStatus { get; private set; }

    /// <summary>
    /// Any text other than the formatted accepted value counts, including the same number written
    /// another way, such as 1.50 typed where the formatter shows 1.5.
    /// </summary>
    public bool HasUncommittedText => Text != FormatValue(_acceptedValue);

    /// <summary>
    /// Grows by one on each RejectDraft call, so two failures in a row give different numbers even
    /// when LastCommitStatus repeats.
    /// </summary>
    internal long CommitFailureVersion { get; private set; }

    bool IInputCommitParticipant.HasUncommittedText => HasUncommittedText;
    long IInputCommitParticipant.CommitFailureVersion => CommitFailureVersion;
    bool IInputCommitParticipant.CommitInput() => CommitInput();
    void IInputCommitParticipant.CancelInput() => CancelInput();

    public bool CommitInput()
    {
        if (IsReadOnly)
        {
            // A read-only box never applies a leftover draft or error; it rejects it so
            // RejectDraft either keeps it flagged or restores the text.
            if (HasUncommittedText || InputFeedback.GetHasError(this))
                return RejectDraft("只读字段的未提交输入尚未应用。");
            LastCommitStatus = InputCommitStatus.Unchanged;
            return true;
        }
        // Clean text with no error returns Unchanged without parsing anything.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this))
        {
            LastCommitStatus = InputCommitStatus.Unchanged;
            return true;
        }
        return TryReadDraft(out double? value, out string error)
            ? AcceptValue(value)
            : RejectDraft(error);
    }

    public void CancelInput()
    {
        RestoreTextFromValue();
        InputFeedback.Clear(this);
        LastCommitStatus = InputCommitStatus.Unchanged;
    }

    /// <summary>
    /// Returns false when the box is read-only or disabled or the draft fails to parse. Without
    /// rounding and with clean text, the exact accepted value is the base, so steps do not go
    /// through formatted text. Otherwise the draft is parsed, and empty text counts as 0 even when
    /// AllowEmpty is false. Example: text 2.5, SmallChange 1 and Maximum 3 give 3.5, clamped to 3.
    /// </summary>
    public bool TryStep(double change)
    {
        if (IsReadOnly || !IsEnabled) return false;
        double? baseValue;
        if (!RoundValueToDecimalPlaces && !HasUncommittedText)
            baseValue = _acceptedValue;
        else if (Text.Trim().Length == 0)
            baseValue = null;
        else if (!TryReadDraft(out baseValue, out string error))
            return RejectDraft(error);
        double target = NormalizeValue((baseValue ?? 0) + change);
        // Without rounding, an overflowing sum such as a value near double.MaxValue plus a large
        // step is rejected here.
        if (!RoundValueToDecimalPlaces && (double.IsNaN(target) || double.IsInfinity(target)))
            return RejectDraft("请输入有效数值。");
        return AcceptValue(Math.Min(Maximum, Math.Max(Minimum, target)));
    }

    /// <summary>
    /// On success value is the clamped, normalized number, or null for allowed empty text; on
    /// failure error holds the message.
    /// </summary>
    private bool TryReadDraft(out double? value, out string error)
    {
        value = null;
        error = string.Empty;
        string text = Text.Trim();
        if (text.Length == 0)
        {
            if (AllowEmpty) return true;
            error = "请输入数值。";
            return false;
        }
        // Parsing requires that the formatter also implement INumberParser.
        if (NumberFormatter is not INumberParser parser)
        {
            error = "数值格式设置无法解析输入。";
            return false;
        }
        double? parsed;
        // Only format, overflow and argument errors become a rejection; any other exception
        // propagates.
        try { parsed = parser.ParseDouble(text); }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            error = "请输入有效数值。";
            return false;
        }
        if (parsed is null || double.IsNaN(parsed.Value) || double.IsInfinity(parsed.Value))
        {
            error = "请输入有效数值。";
            return false;
        }
        double normalized = NormalizeValue(parsed.Value);
        // Outside Legacy both the raw and the rounded number must be in range, so Maximum 10 with
        // 2 places rejects 10.004 even though it rounds to 10.
        if (InvalidInputBehavior != NumberInvalidInputBehavior.Legacy &&
            (parsed < Minimum || parsed > Maximum || normalized < Minimum || normalized > Maximum))
        {
            error = string.Format(
                CultureInfo.CurrentCulture,
                "允许范围为 {0}～{1}。", Minimum, Maximum);
            return false;
        }
        // Legacy reaches here with out-of-range input and clamps it: with Maximum 10, input 12
        // yields 10.
        value = Math.Min(Maximum, Math.Max(Minimum, normalized));
        return true;
    }

    private bool AcceptValue(double? value)
    {
        string draft = Text;
        // Compared before Value is set, so the status reflects a change from the previously
        // accepted value.
        bool valueChanged = !Equals(_acceptedValue, value);
        _committingValue = true;
        try
        {
            if (!Equals(Value, value)) SetCurrentValue(ValueProperty, value);
            BindingExpression? expression = GetBindingExpression(ValueProperty);
            // The binding otherwise waits for lost focus, so a dirty binding is pushed now to run
            // source validation at commit time.
            if (expression?.IsDirty == true) expression.UpdateSource();
            if (expression?.HasError == true)
            {
                var errors = Validation.GetErrors(this);
                string? reason = errors.Count > 0
                    ? errors[0].ErrorContent?.ToString()
                    : null;
                // Reloading from the source brings Value back to what the source holds, and
                // _acceptedValue follows it.
                expression.UpdateTarget();
                _acceptedValue = Value;
                // The reload rewrites Text, so the user's draft is put back for RejectDraft to
                // keep or replace.
                WriteText(draft);
                return RejectDraft("输入未被接受。" + reason);
            }
            _acceptedValue = Value;
        }
        finally { _committingValue = false; }
        if (valueChanged || HasUncommittedText || InputFeedback.GetHasError(this))
            InputFeedback.Clear(this);
        // Replaces the draft with the canonical format, for example after clamping or rounding.
        RestoreTextFromValue();
        LastCommitStatus = valueChanged ? InputCommitStatus.Accepted : InputCommitStatus.Unchanged;
        return true;
    }

    /// <summary>
    /// PreserveText keeps the bad text and shows an error; every other mode, Legacy included,
    /// writes back the accepted value and shows a notice naming the rejected and restored text.
    /// </summary>
    private bool RejectDraft(string error)
    {
        CommitFailureVersion++;
        if (InvalidInputBehavior == NumberInvalidInputBehavior.PreserveText)
        {
            InputFeedback.SetError(this, error);
            LastCommitStatus = InputCommitStatus.Rejected;
        }
        else
        {
            string rejected = Text;
            RestoreTextFromValue();
            InputFeedback.SetNotice(
                this,
                $"输入“{rejected}”未应用，已恢复为 {Text}。{error}");
            LastCommitStatus = InputCommitStatus.Restored;
        }
        Debug.WriteLine($"[FsNumberBox] {LastCommitStatus}: {error}");
        return false;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Writes made by the control itself leave feedback alone.
        if (_writingText) return;
        InputFeedback.ClearNotice(this);
        // A shown error is rechecked on each edit, so it disappears as soon as the draft parses
        // and is in range.
        if (InputFeedback.GetHasError(this))
        {
            if (TryReadDraft(out _, out string error)) InputFeedback.Clear(this);
            else InputFeedback.SetError(this, error);
        }
    }

    protected override void OnValueChanged(DependencyObject d, double? oldValue)
    {
        // The base handler writes Text from Value; the flag hides that write from OnTextChanged
        // and is restored to its earlier state for nested calls.
        bool restoreFromWriting = _writingText;
        _writingText = true;
        try { base.OnValueChanged(d, oldValue); }
        finally { _writingText = restoreFromWriting; }
        if (_committingValue) return;
        // A valid programmatic/source update means the content is accepted.
        _acceptedValue = Value;
        InputFeedback.Clear(this);
        // Without rounding the text is reformatted from the exact value, except while lost-focus
        // validation is running.
        if (!RoundValueToDecimalPlaces && !_upstreamFocusValidation)
            RestoreTextFromValue();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Keys belonging to an IME composition pass through untouched.
        if (_isComposing || e.Key == Key.ImeProcessed) return;
        if (e.IsRepeat && e.Key == _consumedKey)
        {
            e.Handled = true;
            return;
        }
        // Arrow and page keys are always handled, even when read-only, so the base NumberBox never
        // steps on its own.
        if (e.Key is Key.PageUp or Key.PageDown or Key.Up or Key.Down)
        {
            if (!IsReadOnly) TryStep(e.Key switch
            {
                Key.Up => SmallChange,
                Key.Down => -SmallChange,
                Key.PageUp => LargeChange,
                _ => -LargeChange,
            });
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Escape or Key.Enter)
        {
            // The spin buttons in a compact flyout are outside the normal visual
            // tree. Let the flyout owner close it and keep the editor focused.
            if (GetTemplateChild("PART_CompactIncrementDecrementFlyout") is WpfFlyout { IsOpen: true })
                return;
            // Legacy: a failed Enter commit stops the key; everything else continues.
            if (InvalidInputBehavior == NumberInvalidInputBehavior.Legacy)
            {
                if (e.Key == Key.Enter && !CommitInput()) e.Handled = true;
                return;
            }

            DataGridCell? cell = InputCommitScope.FindAncestor<DataGridCell>(this);
            // Escape inside an editing DataGrid cell is left for the grid to handle.
            if (e.Key == Key.Escape && cell?.IsEditing == true) return;
            // Tunnel does not run the core text-box commit before we get here.
            if (HasUncommittedText || InputFeedback.GetHasError(this))
            {
                bool accepted = true;
                if (e.Key == Key.Escape) CancelInput();
                else accepted = CommitInput();
                // In an editing cell a successful key continues so the grid can end the edit;
                // otherwise the key is consumed and remembered for its repeats and key-up.
                if (cell?.IsEditing != true || !accepted)
                {
                    _consumedKey = e.Key;
                    e.Handled = true;
                }
            }
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        // An Escape that ends an IME composition only resets the composing flag.
        if (_isComposing &&
            (e.Key == Key.Escape || (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Escape)))
        {
            _isComposing = false;
            return;
        }
        if (e.Key is Key.Escape or Key.Enter)
        {
            if (InvalidInputBehavior == NumberInvalidInputBehavior.Legacy)
            {
                // Legacy cancels on Escape key-up and handles both keys on release.
                if (e.Key == Key.Escape) CancelInput();
                e.Handled = true;
                return;
            }
            // Swallows the release only for the key consumed on key-down, then forgets it.
            if (_consumedKey == e.Key) e.Handled = true;
            _consumedKey = Key.None;
            return;
        }
        base.OnPreviewKeyUp(e);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        // The user's draft is saved before base handling can overwrite Text.
        string draft = Text;
        // Let the core TextBox bubble handler notify focus validation before the
        // accepted value is restored. Never feed that pre-change value back through
        // Value, or OnValueChanged would classify it as a programmatic update.
        _upstreamFocusValidation = true;
        _writingText = true;
        try { base.OnLostFocus(e); }
        finally
        {
            // Value is put back to the accepted value and the draft rewritten, so the commit below
            // parses what the user typed.
            SetCurrentValue(ValueProperty, _acceptedValue);
            _upstreamFocusValidation = false;
            _writingText = false;
            WriteText(draft);
        }
        // Commits only when focus has really left, no composition is active and no editing
        // DataGrid cell owns the commit.
        if (!IsKeyboardFocusWithin && !_isComposing &&
            InputCommitScope.FindAncestor<DataGridCell>(this)?.IsEditing != true)
            CommitInput();
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Otherwise the wheel scrolls as usual.
        if (!ChangeValueOnMouseWheel || !IsKeyboardFocusWithin || IsReadOnly)
        {
            base.OnPreviewMouseWheel(e);
            return;
        }
        // One step per event whatever the delta size: a delta of 240 still moves one SmallChange.
        TryStep((e.Delta > 0 ? 1 : -1) * SmallChange);
        e.Handled = true;
    }

    private string FormatValue(double? value) => FormatValue(value, NumberFormatter);

    /// <summary>
    /// A null value or missing formatter yields empty text.
    /// </summary>
    private string FormatValue(double? value, INumberFormatter? formatter) =>
        value is { } number && formatter is not null
            ? formatter.FormatDouble(NormalizeValue(number))
            : string.Empty;

    private double NormalizeValue(double value) =>
        RoundValueToDecimalPlaces ? Math.Round(value, DecimalPlaces) : value;

    private static void OnNumberFormatterChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Text is refreshed only if it still shows the accepted value as the old formatter
        // produced it.
        var box = (FsNumberBox)d;
        // Preserved draft or validation feedback must not be erased by a formatter change.
        if (!InputFeedback.GetHasError(box) &&
            box.Text == box.FormatValue(box._acceptedValue, e.OldValue as INumberFormatter))
            box.RestoreTextFromValue();
    }

    private static void OnRoundingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (FsNumberBox)d;
        // Rebuilds the text as shown under the old rounding setting; only text still matching it
        // is reformatted, so a typed draft survives.
        string? oldDisplayed = box._acceptedValue is { } value
            ? box.NumberFormatter?.FormatDouble((bool)e.OldValue
                ? Math.Round(value, box.DecimalPlaces)
                : value) ?? string.Empty
            : string.Empty;
        if (box.Text == oldDisplayed) box.RestoreTextFromValue();
    }

    /// <summary>
    /// Subclass hook that rewrites the text from the accepted value.
    /// </summary>
    protected void RefreshFormattedText() => RestoreTextFromValue();

    private void RestoreTextFromValue()
    {
        WriteText(FormatValue(_acceptedValue));
        // Caret goes to the end after each rewrite.
        CaretIndex = Text.Length;
    }

    private void WriteText(string text)
    {
        // Saves and restores the flag so a nested write keeps the outer state.
        bool wasWriting = _writingText;
        _writingText = true;
        try { SetCurrentValue(TextProperty, text); }
        finally { _writingText = wasWriting; }
    }

    // InvalidInputOverwritten disables paste upstream, but 2.1.0 can still paste in a
    // readonly box. Keep the restriction regardless of validation mode.
    protected override void OnClipboardPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (IsReadOnly) e.CancelCommand();
    }

    public override void OnApplyTemplate()
    {
        // Handlers on the previous template's buttons are removed before the new parts are wired.
        foreach (ButtonBase button in _actionButtons)
            button.Click -= OnActionButtonClick;
        _actionButtons.Clear();

        foreach (string partName in new[] {
            "PART_ClearButton", "PART_InlineIncrementButton", "PART_InlineDecrementButton",
            "PART_CompactIncrementButton", "PART_CompactDecrementButton" })
        {
            if (GetTemplateChild(partName) is not ButtonBase button) continue;
            button.Click += OnActionButtonClick;
            _actionButtons.Add(button);
        }

        // Formatted text is in place while the base template code runs; a draft that differed from
        // the accepted value is written back afterwards.
        string draft = Text;
        bool hasInvalidDraft = HasUncommittedText;
        RestoreTextFromValue();
        try { base.OnApplyTemplate(); }
        finally
        {
            if (hasInvalidDraft) WriteText(draft);
            else if (!RoundValueToDecimalPlaces) RestoreTextFromValue();
        }

        // WPF UI's concrete button templates duplicate the TextBox padding in their
        // MinWidth/MinHeight and repeat it on the outer FsNumberBox template. Normalize
        // these actions after those templates have populated their child visuals.
        foreach (string partName in ActionButtonPartNames)
        {
            if (GetTemplateChild(partName) is not ButtonBase button) continue;
            button.MinWidth = 0;
            button.MinHeight = 0;
            button.Width = ActionButtonSize;
            button.Height = ActionButtonSize;
            button.Margin = new Thickness(0, 0, ActionButtonSpacing, 0);
            button.Padding = new Thickness(0);
            button.VerticalAlignment = VerticalAlignment.Center;
        }
        // The flyout part only exists after the template is applied, so its visibility is synced
        // here.
        UpdateSpinFlyoutVisibility();
    }

    private void OnActionButtonClick(object sender, RoutedEventArgs e)
    {
        // Handled at once so the base NumberBox does not also act on the click.
        e.Handled = true;
        if (IsReadOnly || !IsEnabled) return;
        var button = (FrameworkElement)sender;
        if (button.Name == "PART_ClearButton")
        {
            // The clear button does nothing unless AllowEmpty; when allowed it empties the text
            // and commits null.
            if (AllowEmpty)
            {
                WriteText(string.Empty);
                CommitInput();
            }
        }
        else TryStep(button.Name.Contains("Decrement") ? -SmallChange : SmallChange);
    }

    private static void OnAllowEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The focus-validation lock can replace the core ClearButton template part after
        // ClearButtonEnabled was last coerced, so AllowEmpty needs its own repair hook.
        d.CoerceValue(ClearButtonEnabledProperty);
    }

    /// <summary>
    /// Enabled only when AllowEmpty is true and the requested value is true.
    /// </summary>
    private static object CoerceClearButtonEnabled(DependencyObject d, object value) =>
        ((FsNumberBox)d).AllowEmpty && (bool)value;

    private static void OnClearButtonEnabledChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (FsNumberBox)d;
        // Shown only while focus is inside and there is text to clear.
        box.SetCurrentValue(
            ShowClearButtonProperty,
            (bool)e.NewValue && box.IsKeyboardFocusWithin && box.Text.Length > 0);
    }

    private static void OnSpinButtonPlacementModeChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FsNumberBox)d).UpdateSpinFlyoutVisibility();

    // Keep the flyout's Visibility and width reserve synchronized with the actual
    // SpinButtonPlacementMode.
    private void UpdateSpinFlyoutVisibility()
    {
        // When placement is not Compact the flyout is closed, collapsed and given zero width so it
        // reserves no space; in Compact mode the template's values come back.
        if (GetTemplateChild("PART_CompactIncrementDecrementFlyout") is not FrameworkElement flyout) return;
        if (SpinButtonPlacementMode != NumberBoxSpinButtonPlacementMode.Compact)
        {
            if (flyout is WpfFlyout open)
                open.SetCurrentValue(WpfFlyout.IsOpenProperty, false);
            flyout.Visibility = Visibility.Collapsed;
            flyout.MinWidth = 0;
            flyout.Width = 0;
        }
        else
        {
            flyout.ClearValue(VisibilityProperty);
            flyout.ClearValue(MinWidthProperty);
            flyout.ClearValue(WidthProperty);
        }
    }

    /// <summary>
    /// For example 20 becomes 15 and -1 becomes 0, the range Math.Round accepts for digits.
    /// </summary>
    private static object CoerceDecimalPlaces(DependencyObject d, object value) =>
        Math.Max(0, Math.Min(15, (int)value));

    /// <summary>
    /// During lost-focus validation any incoming Value is replaced by the accepted value.
    /// </summary>
    private static object CoerceFocusValue(DependencyObject d, object value) =>
        ((FsNumberBox)d)._upstreamFocusValidation
            ? ((FsNumberBox)d)._acceptedValue
            : value;

    private static void OnDecimalPlacesChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (FsNumberBox)d;
        // Refresh only according to the policy that was active when the displayed
        // text was formatted. Otherwise shortening the rounding width can replace
        // a faithful full-precision display without an accepted value changing.
        bool wasRoundedDisplay = box.RoundValueToDecimalPlaces && !InputFeedback.GetHasError(box) &&
            box.Text == (box._acceptedValue is { } value && box.NumberFormatter is not null
                ? box.NumberFormatter.FormatDouble(Math.Round(value, (int)e.OldValue))
                : string.Empty);
        // Keeps the base MaxDecimalPlaces in step with DecimalPlaces.
        box.SetCurrentValue(MaxDecimalPlacesProperty, e.NewValue);
        if (wasRoundedDisplay)
            box.RestoreTextFromValue();
    }
}
