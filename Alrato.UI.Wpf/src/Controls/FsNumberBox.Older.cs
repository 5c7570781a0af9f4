/*
 * A WPF UI NumberBox subclass that treats typed text as a draft, which becomes Value only on
 * commit: Enter, losing focus, stepping keys, the mouse wheel, or the clear and spin buttons.
 * Every commit path goes through TryReadDraft, which parses, rounds and range-checks the text,
 * then through AcceptValue, which writes Value and pushes the binding, or through RejectDraft,
 * which keeps the text with an error or restores the accepted value with a notice, depending on
 * InvalidInputBehavior. _acceptedValue is the shared reference for what counts as uncommitted. The
 * _writingText, _committingValue and _upstreamFocusValidation flags keep writes made by the
 * control or its base class from being mistaken for user edits or external value changes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfNumberBox = Wpf.Ui.Controls.NumberBox;
using WpfTextBox = Wpf.Ui.Controls.TextBox;
using Flyout = Wpf.Ui.Controls.Flyout;
using INumberParser = Wpf.Ui.Controls.INumberParser;
using NumberBoxSpinButtonPlacementMode = Wpf.Ui.Controls.NumberBoxSpinButtonPlacementMode;
using NumberBoxValidationMode = Wpf.Ui.Controls.NumberBoxValidationMode;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Controls;

/// <summary>表单语义的数值输入框：显示文本只是草稿，失焦或回车才提交。</summary>
public class FsNumberBox : WpfNumberBox
{
    /// <summary>
    /// Set while the control itself writes Text, so OnTextChanged skips the notice clearing and
    /// revalidation that are meant for user typing.
    /// </summary>
    private bool _writingText;
    /// <summary>
    /// Set during AcceptValue so that OnValueChanged does not treat the commit's own Value write as
    /// an external change.
    /// </summary>
    private bool _committingValue;
    /// <summary>
    /// Set only while the base focus-loss logic runs; CoerceFocusValue then pins Value to
    /// _acceptedValue.
    /// </summary>
    private bool _upstreamFocusValidation;
    /// <summary>
    /// True between the start of an IME composition and its completed text input; key handling and
    /// the focus-loss commit stand aside in the meantime.
    /// </summary>
    private bool _isComposing;
    private const double ActionButtonSize = 24;
    private const double ActionButtonSpacing = 4;
    private static readonly string[] ActionButtonPartNames =
    {
        "PART_ClearButton",
        "PART_CompactIncrementDecrementButton",
        "PART_InlineIncrementButton",
        "PART_InlineDecrementButton"
    };
    /// <summary>
    /// Last committed value; Text is compared against the formatted form of this value, not against
    /// Value, to detect a draft.
    /// </summary>
    private double? _acceptedValue;
    private readonly List<ButtonBase> _actionButtons = new();
    /// <summary>
    /// Key whose down press was consumed, so that its auto-repeats and its key-up are swallowed as
    /// well.
    /// </summary>
    private Key _consumedKey = Key.None;

    public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register(
        nameof(DecimalPlaces), typeof(int), typeof(FsNumberBox), new FrameworkPropertyMetadata(
            2, OnDecimalPlacesChanged, CoerceDecimalPlaces));
    public static readonly DependencyProperty AllowEmptyProperty = DependencyProperty.Register(
        nameof(AllowEmpty), typeof(bool), typeof(FsNumberBox), new PropertyMetadata(false, OnAllowEmptyChanged));
    public static readonly DependencyProperty ChangeValueOnMouseWheelProperty = DependencyProperty.Register(
        nameof(ChangeValueOnMouseWheel), typeof(bool), typeof(FsNumberBox), new PropertyMetadata(false));
    /// <summary>
    /// Legacy, the default, clamps out-of-range drafts and keeps Enter and Esc away from the base
    /// class; the other modes reject out-of-range drafts and cooperate with an editing
    /// DataGridCell.
    /// </summary>
    public static readonly DependencyProperty InvalidInputBehaviorProperty = DependencyProperty.Register(
        nameof(InvalidInputBehavior), typeof(NumberInvalidInputBehavior), typeof(FsNumberBox),
        new PropertyMetadata(NumberInvalidInputBehavior.Legacy));

    /// <summary>覆盖 WPF UI 数值框的属性元数据默认值。</summary>
    static FsNumberBox()
    {
        // Value binds two-way and updates its source on lost focus, and it is coerced through
        // CoerceFocusValue so the base focus-loss pass cannot change it.
        ValueProperty.OverrideMetadata(typeof(FsNumberBox), new FrameworkPropertyMetadata(
            null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            propertyChangedCallback: null, CoerceFocusValue, false, UpdateSourceTrigger.LostFocus));
        AcceptsExpressionProperty.OverrideMetadata(typeof(FsNumberBox), new FrameworkPropertyMetadata(false));
        // Defaults to true but is coerced against AllowEmpty, so the clear button appears only on
        // boxes that may be emptied.
        WpfTextBox.ClearButtonEnabledProperty.OverrideMetadata(typeof(FsNumberBox),
            new FrameworkPropertyMetadata(true, OnClearButtonEnabledChanged, CoerceClearButtonEnabled));
        MaxDecimalPlacesProperty.OverrideMetadata(typeof(FsNumberBox), new FrameworkPropertyMetadata(2));
        SpinButtonPlacementModeProperty.OverrideMetadata(typeof(FsNumberBox), new FrameworkPropertyMetadata(
            NumberBoxSpinButtonPlacementMode.Hidden, OnSpinButtonPlacementModeChanged));
        ValidationModeProperty.OverrideMetadata(typeof(FsNumberBox), new FrameworkPropertyMetadata(NumberBoxValidationMode.InvalidInputOverwritten));
    }

    public FsNumberBox()
    {
        // Runs the coercion once, so the default true is reduced to false while AllowEmpty is
        // still false.
        CoerceValue(WpfTextBox.ClearButtonEnabledProperty);
        TextCompositionManager.AddPreviewTextInputStartHandler(this, (_, _) => _isComposing = true);
        TextCompositionManager.AddPreviewTextInputHandler(this, (_, _) => _isComposing = false);
    }

    public int DecimalPlaces { get => (int)GetValue(DecimalPlacesProperty); set => SetValue(DecimalPlacesProperty, value); }
    public bool AllowEmpty { get => (bool)GetValue(AllowEmptyProperty); set => SetValue(AllowEmptyProperty, value); }
    public bool ChangeValueOnMouseWheel { get => (bool)GetValue(ChangeValueOnMouseWheelProperty); set => SetValue(ChangeValueOnMouseWheelProperty, value); }
    public NumberInvalidInputBehavior InvalidInputBehavior { get => (NumberInvalidInputBehavior)GetValue(InvalidInputBehaviorProperty); set => SetValue(InvalidInputBehaviorProperty, value); }
    public InputCommitStatus LastCommitStatus { get; private set; }
    /// <summary>
    /// Example: with _acceptedValue 3, the reference is the formatter's text for 3; any other text,
    /// including empty text, makes this true.
    /// </summary>
    public bool HasUncommittedText => Text != FormatValue(_acceptedValue);

    /// <summary>可见提交失败版本，供只读声明式行控制器在删除 DataGrid 控件后继续感知。</summary>
    internal long CommitFailureVersion { get; private set; }

    /// <summary>提交当前输入；按钮和单元格提交共用唯一语义。</summary>
    public bool CommitInput()
    {
        if (IsReadOnly)
        {
            // 只读控件也承载隐藏草稿或键盘错误，控制器必须能可靠判断并阻止假成功。
            if (HasUncommittedText || InputFeedback.GetHasError(this)) return RejectDraft("只读字段的未提交输入尚未应用。");
            LastCommitStatus = InputCommitStatus.Unchanged;
            return true;
        }
        // With nothing typed and no pending error there is nothing to commit, so the result is
        // Unchanged and success.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this)) { LastCommitStatus = InputCommitStatus.Unchanged; return true; }
        return TryReadDraft(out var value, out var error) ? AcceptValue(value) : RejectDraft(error);
    }

    /// <summary>恢复最后已提交数值，清除草稿及旧建议通知。</summary>
    public void CancelInput()
    {
        RestoreTextFromValue();
        InputFeedback.Clear(this);
        LastCommitStatus = InputCommitStatus.Unchanged;
    }

    /// <summary>按键盘或按钮约定步进，并按小数位数舍入以规避 0.1 的二进制尾差。</summary>
    public bool TryStep(double change)
    {
        // A disabled or read-only box refuses to step and returns false without recording a
        // failure.
        if (IsReadOnly || !IsEnabled) return false;
        // Steps from the parsed draft rather than from Value, and an empty draft steps from 0.
        // Example: draft 1.2, change 0.1 and DecimalPlaces 2 give 1.3000000000000003, which is
        // rounded to 1.3, clamped to Minimum..Maximum and committed.
        return TryReadDraft(out var value, out var error)
            ? AcceptValue(Math.Min(Maximum, Math.Max(Minimum, Math.Round((value ?? 0) + change, DecimalPlaces))))
            : RejectDraft(error);
    }


    private bool TryReadDraft(out double? value, out string error)
    {
        value = null;
        error = string.Empty;
        var text = Text.Trim();
        // Blank or whitespace-only text is a valid null only when AllowEmpty is set.
        if (text.Length == 0) { if (AllowEmpty) return true; error = "请输入数值。"; return false; }
        // Parsing requires NumberFormatter to also be an INumberParser; otherwise every non-empty
        // draft is rejected.
        if (NumberFormatter is not INumberParser parser) { error = "数值格式设置无法解析输入。"; return false; }
        double? parsed;
        try { parsed = parser.ParseDouble(text); }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        { error = "请输入有效数值。"; return false; }
        // A null parse result, NaN or infinity is treated like a parse failure.
        if (parsed is not { } raw || double.IsNaN(raw) || double.IsInfinity(raw))
        { error = "请输入有效数值。"; return false; }
        var rounded = Math.Round(raw, DecimalPlaces);
        // Outside Legacy mode, both the raw value and the rounded value must be in range. Example:
        // with Minimum 0, Maximum 10 and 2 places, "10.004" rounds to 10 but the raw value exceeds
        // 10, so it is rejected; Legacy mode clamps it to 10 instead.
        if (InvalidInputBehavior != NumberInvalidInputBehavior.Legacy &&
            (raw < Minimum || raw > Maximum || rounded < Minimum || rounded > Maximum))
        { error = $"允许范围为 {Minimum}～{Maximum}。"; return false; }
        value = Math.Min(Maximum, Math.Max(Minimum, rounded));
        return true;
    }

    private bool AcceptValue(double? value)
    {
        var oldText = Text;
        // Compared with the accepted value rather than Value, so committing the same number again
        // reports Unchanged.
        var changed = !Equals(_acceptedValue, value);
        _committingValue = true;
        try
        {
            if (!Equals(Value, value)) SetCurrentValue(ValueProperty, value);
            var binding = GetBindingExpression(ValueProperty);
            // Pushes the value explicitly because the binding's own trigger is LostFocus, while an
            // Enter commit happens with focus still in the box.
            if (binding?.IsDirty == true) binding.UpdateSource();
            if (binding?.HasError == true)
            {
                // WPF 不会把用户验证器返回的错误保留在绑定表达式中。只有本次显式提交才读取它。
                var validationErrors = Validation.GetErrors(this);
                var error = validationErrors.Count > 0 ? validationErrors[0].ErrorContent?.ToString() : null;
                // Pulls the source's value back into Value, then rewrites the pre-commit text so
                // the user's draft stays visible while the failure is reported.
                binding.UpdateTarget();
                _acceptedValue = Value;
                WriteText(oldText);
                return RejectDraft("输入未被接受。" + error);
            }
            _acceptedValue = Value;
        }
        finally { _committingValue = false; }
        // 更新源时上游可能再次回显同一个已提交值。此时绝不能清除刚显示的提交状态。
        if (changed || HasUncommittedText || InputFeedback.GetHasError(this)) InputFeedback.Clear(this);
        RestoreTextFromValue();
        LastCommitStatus = changed ? InputCommitStatus.Accepted : InputCommitStatus.Unchanged;
        return true;
    }

    private bool RejectDraft(string error)
    {
        // Counts every rejection in either branch, so observers can detect a failure without
        // seeing the returned flag.
        CommitFailureVersion++;
        // PreserveText leaves the draft in place and flags an error; every other mode restores the
        // accepted value instead.
        if (InvalidInputBehavior == NumberInvalidInputBehavior.PreserveText)
        {
            InputFeedback.SetError(this, error);
            LastCommitStatus = InputCommitStatus.Rejected;
        }
        else
        {
            // 传统模式必须让用户看到被覆盖的原始草稿，避免静默改写。
            var rejected = Text;
            RestoreTextFromValue();
            InputFeedback.SetNotice(this, $"输入“{rejected}”未应用，已恢复为 {Text}。{error}");
            LastCommitStatus = InputCommitStatus.Restored;
        }
        Debug.WriteLine($"[{nameof(FsNumberBox)}] {LastCommitStatus}: {error}");
        return false;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Writes made through WriteText or during value and focus handling do not count as edits.
        if (_writingText) return;
        InputFeedback.ClearNotice(this);
        // 在错误通知出现的下一次键入时实时校验；只有合法输入才清除错误。
        if (InputFeedback.GetHasError(this))
        {
            if (TryReadDraft(out _, out var error)) InputFeedback.Clear(this);
            else InputFeedback.SetError(this, error);
        }
    }

    protected override void OnValueChanged(DependencyObject d, double? oldValue)
    {
        // Saves and restores the flag rather than clearing it, so a call nested inside an already
        // guarded write keeps the suppression.
        var wasWritingText = _writingText;
        _writingText = true;
        try { base.OnValueChanged(d, oldValue); }
        finally { _writingText = wasWritingText; }
        // A Value change that no commit caused, such as one from the binding source, becomes the
        // new accepted value and drops stale feedback.
        if (!_committingValue)
        {
            _acceptedValue = Value;
            InputFeedback.Clear(this);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // After the IME check, auto-repeats of a key consumed on its first press are swallowed, so
        // holding Enter does not commit again or pass the key to the grid.
        if (_isComposing || e.Key == Key.ImeProcessed) return;
        // IME 合成期间的按键归输入法所有。
        if (e.IsRepeat && e.Key == _consumedKey) { e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.Up or Key.Down or Key.PageUp or Key.PageDown:
                // Up and Down step by SmallChange, and PageUp and PageDown by LargeChange; the key
                // is marked handled even when read-only, so the base class never receives it.
                if (!IsReadOnly) TryStep(e.Key == Key.Up ? SmallChange : e.Key == Key.Down ? -SmallChange : e.Key == Key.PageUp ? LargeChange : -LargeChange);
                e.Handled = true;
                break;
            case Key.Enter or Key.Escape:
                // While the compact spin flyout is open, the key is left unhandled and the base
                // handler is not run.
                if (GetTemplateChild("PART_CompactIncrementDecrementFlyout") is Flyout { IsOpen: true }) return;
                // Enter 提交，提交失败时吞掉按键。
                if (InvalidInputBehavior == NumberInvalidInputBehavior.Legacy)
                {
                    // In Legacy mode only a failed Enter commit is consumed; a successful one lets
                    // the key continue.
                    if (e.Key == Key.Enter && !CommitInput()) e.Handled = true;
                    break;
                }
                var cell = InputCommitScope.FindAncestor<DataGridCell>(this);
                // 正在编辑的 DataGridCell 自己处理 Esc 取消；编辑器不得重复消费。
                if (e.Key == Key.Escape && cell?.IsEditing == true) return;
                // With no draft and no error, the key passes on untouched so a DataGrid can use it
                // normally.
                if (!HasUncommittedText && !InputFeedback.GetHasError(this)) break;
                var committed = true;
                if (e.Key == Key.Escape) CancelInput();
                else committed = CommitInput();
                // Inside an editing cell, a successful commit leaves the key for the grid to
                // finish editing; in every other case the key is consumed and remembered for the
                // repeat and key-up handling.
                if (cell?.IsEditing != true || !committed) { _consumedKey = e.Key; e.Handled = true; }
                break;
            default: base.OnPreviewKeyDown(e); break;
        }
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        // IME 合成期间的 Esc 由输入法处理，本次抬起只结束合成状态。
        if (_isComposing && (e.Key == Key.Escape || e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.Escape))
        {
            _isComposing = false;
            return;
        }
        switch (e.Key)
        {
            case Key.Enter or Key.Escape:
                if (InvalidInputBehavior == NumberInvalidInputBehavior.Legacy)
                {
                    // 不交给 WPF UI 基类处理；Esc 恢复已提交值。
                    if (e.Key == Key.Escape) CancelInput();
                    e.Handled = true;
                }
                else
                {
                    // 按下时已消费的按键，抬起时也不交给基类或 DataGrid。
                    if (_consumedKey == e.Key) e.Handled = true;
                    // Reset after every Enter or Esc release, so a later, unrelated press is not
                    // swallowed.
                    _consumedKey = Key.None;
                }
                break;
            default: base.OnPreviewKeyUp(e); break;
        }
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        // Keeps the draft, because the base focus-loss handling may rewrite Text from Value.
        var hiddenText = Text;
        _upstreamFocusValidation = true;
        _writingText = true;
        try { base.OnLostFocus(e); }
        finally
        {
            // 父类的焦点验证器会把当前值写回 Value；还原已提交值而不让父类自己再次验证。
            SetCurrentValue(ValueProperty, _acceptedValue);
            _upstreamFocusValidation = false;
            _writingText = false;
            // Puts the draft back so the commit below sees what was typed; that commit is skipped
            // when focus moved to a child such as an action button, or while an IME composition is
            // active.
            WriteText(hiddenText);
        }
        // DataGrid 正在编辑的单元格由其自身提交流程处理，这里不重复提交。
        if (!IsKeyboardFocusWithin && !_isComposing && (InputCommitScope.FindAncestor<DataGridCell>(this)?.IsEditing) != true) CommitInput();
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Only a focused, editable box with the option turned on reacts; otherwise the base class
        // handles the wheel as usual.
        if (ChangeValueOnMouseWheel && IsKeyboardFocusWithin && !IsReadOnly)
        {
            // Only the sign of Delta matters: a delta of 120 and a larger one both step by a
            // single SmallChange.
            TryStep((e.Delta > 0 ? 1 : -1) * SmallChange);
            e.Handled = true;
            return;
        }
        base.OnPreviewMouseWheel(e);
    }

    /// <summary>
    /// A null value or a missing formatter yields empty text; rounding first keeps the text in line
    /// with DecimalPlaces.
    /// </summary>
    private string FormatValue(double? value) =>
        value is { } number && NumberFormatter is not null
            ? NumberFormatter.FormatDouble(Math.Round(number, DecimalPlaces)) : string.Empty;

    private void RestoreTextFromValue()
    {
        WriteText(FormatValue(_acceptedValue));
        // Puts the caret at the end after the text is replaced.
        CaretIndex = Text.Length;
    }

    private void WriteText(string text)
    {
        var wasWritingText = _writingText;
        _writingText = true;
        try { SetCurrentValue(TextBox.TextProperty, text); }
        finally { _writingText = wasWritingText; }
    }

    protected override void OnClipboardPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Paste is cancelled only while the box is read-only.
        if (IsReadOnly) e.CancelCommand();
    }

    public override void OnApplyTemplate()
    {
        // Detaching from the previous template's buttons keeps a re-applied template from leaving
        // duplicate or stale handlers.
        foreach (var button in _actionButtons) button.Click -= OnActionButtonClick;
        _actionButtons.Clear();
        string[] actionButtonNames = { "PART_ClearButton", "PART_InlineIncrementButton",
            "PART_InlineDecrementButton", "PART_CompactIncrementButton", "PART_CompactDecrementButton" };
        foreach (var name in actionButtonNames)
        if (GetTemplateChild(name) is ButtonBase button)
        {
            button.Click += OnActionButtonClick;
            _actionButtons.Add(button);
        }

        // 基类应用模板时会按 Value 改写文本；先还原文本，结束后恢复未提交的草稿。
        var hiddenText = Text;
        // Only a real draft is written back afterwards; otherwise the formatted accepted value
        // stays.
        var restoreHiddenText = HasUncommittedText;
        RestoreTextFromValue();
        try { base.OnApplyTemplate(); }
        finally { if (restoreHiddenText) WriteText(hiddenText); }
        // 统一上游模板中操作按钮的尺寸、间距与对齐。
        foreach (var name in ActionButtonPartNames)
        if (GetTemplateChild(name) is ButtonBase button)
        {
            // Zeroing the minimum sizes lets the fixed 24 by 24 size take effect.
            button.MinWidth = button.MinHeight = 0;
            button.Width = button.Height = ActionButtonSize;
            button.Margin = new Thickness(0, 0, ActionButtonSpacing, 0);
            button.Padding = new Thickness(0);
            button.VerticalAlignment = VerticalAlignment.Center;
        }
        // Re-run here because the flyout part exists only once a template is loaded.
        UpdateSpinFlyoutVisibility();
    }

    private void OnActionButtonClick(object sender, RoutedEventArgs e)
    {
        // 按钮点击也是一次 Focus() 获取键盘焦点；阻止它冒泡到观察 ButtonBase.Click 的行控制器。
        e.Handled = true;
        // Handled is set first, so a refused click also stops bubbling.
        if (IsReadOnly || !IsEnabled) return;
        var button = (FrameworkElement)sender;
        if (button.Name == "PART_ClearButton")
        {
            // The clear button acts only when AllowEmpty is set; it commits an empty draft, which
            // TryReadDraft accepts as null.
            if (AllowEmpty) { WriteText(string.Empty); CommitInput(); }
            return;
        }
        // Any part name containing Decrement steps down, and the rest step up.
        var change = button.Name.Contains("Decrement") ? -SmallChange : SmallChange;
        TryStep(change);
    }

    // “可清空”和“清空按钮可见”同一事实的唯一写入口。
    private static void OnAllowEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.CoerceValue(WpfTextBox.ClearButtonEnabledProperty);
    /// <summary>
    /// Example: AllowEmpty false with a requested true coerces to false; both must be true.
    /// </summary>
    private static object? CoerceClearButtonEnabled(DependencyObject d, object? value) =>
        ((FsNumberBox)d).AllowEmpty && (bool)value!;

    private static void OnClearButtonEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (FsNumberBox)d;
        // The clear button is shown only when it is enabled, the box has keyboard focus and the
        // text is non-empty.
        box.SetCurrentValue(WpfTextBox.ShowClearButtonProperty,
            (bool)e.NewValue && box.IsKeyboardFocusWithin && box.Text.Length > 0);
    }
    private static void OnSpinButtonPlacementModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    { ((FsNumberBox)d).UpdateSpinFlyoutVisibility(); }

    // WPF UI 3.x 的 Inline、Hidden 都不是受支持式样中的 Flyout 模式。清除和菜单同时存在
    // 会在表格单元格中挤占标签，因此把上游菜单按钮、全部呈现和布局一起折叠。
    private void UpdateSpinFlyoutVisibility()
    {
        // Before a template is applied there is no flyout part, so there is nothing to do.
        if (GetTemplateChild("PART_CompactIncrementDecrementFlyout") is not FrameworkElement flyout) return;
        if (SpinButtonPlacementMode != NumberBoxSpinButtonPlacementMode.Compact)
        {
            if (flyout is Flyout typedFlyout)
                typedFlyout.SetCurrentValue(Flyout.IsOpenProperty, false);
            flyout.Visibility = Visibility.Collapsed;
            flyout.MinWidth = 0;
            flyout.Width = 0;
            return;
        }
        // Compact mode clears the local overrides so the template's own values apply again.
        flyout.ClearValue(VisibilityProperty);
        flyout.ClearValue(MinWidthProperty);
        flyout.ClearValue(WidthProperty);
    }


    /// <summary>
    /// Clamped to 0..15, the digit range Math.Round accepts; for example, 20 becomes 15 and -1
    /// becomes 0.
    /// </summary>
    private static object CoerceDecimalPlaces(DependencyObject d, object value) =>
        Math.Max(0, Math.Min(15, (int)value));

    // 父类失焦校验期间，Value 固定为已提交值。
    private static object? CoerceFocusValue(DependencyObject d, object? value) =>
        ((FsNumberBox)d)._upstreamFocusValidation ? ((FsNumberBox)d)._acceptedValue : value;
    /// <summary>
    /// Mirrors DecimalPlaces into the base class's MaxDecimalPlaces, so the two settings never
    /// diverge.
    /// </summary>
    private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.SetCurrentValue(MaxDecimalPlacesProperty, e.NewValue);
}
