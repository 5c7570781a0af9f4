/*
 * Edits one typed value in a WPF data grid cell, holding draft text in a TextBox (or an editable
 * ComboBox) beside a button that runs a synchronous picker. Subclasses supply parsing, formatting
 * and the picker, while this base class keeps the draft text and the bound Value in step.
 * CommitInput parses the draft and writes it through CadEditorBinding.Accept, and CancelInput
 * restores the formatted Value. A generation counter, together with snapshots of the grid's
 * current cell, lets OpenPicker drop a result that arrives after the editor's context has moved
 * on. Every failure goes through Reject, which sets error feedback and bumps CommitFailureVersion.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Alrato.UI.CAD.Pickers;
using Alrato.UI.Wpf.Editing;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace Alrato.UI.CAD.DataGrid;

/// <summary>有语义类型的单值单元格控制器。</summary>
public abstract class CadValueCellEditor<T> : UserControl, IInputCommitParticipant where T : class
{
    /// <summary>
    /// Any change to Value, whether from the binding source or from a commit, runs CancelInput
    /// through OnValueChanged, so the draft is reset to the new formatted value unless a picker is
    /// open.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(T), typeof(CadValueCellEditor<T>),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(CadValueCellEditor<T>),
        new PropertyMetadata(false, (d, e) => ((CadValueCellEditor<T>)d).OnReadOnlyChanged((bool)e.NewValue)));

    private readonly TextBox _input = new()
    { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, MinWidth = 0 };
    private readonly Button _pickerButton = new()
    { Content = new SymbolIcon(SymbolRegular.MoreHorizontal24), HorizontalAlignment = HorizontalAlignment.Stretch,
        Width = 24, MinHeight = 0, Padding = new Thickness(0), ToolTip = "原生选值" };
    private ComboBox? _draftSelector;
    /// <summary>
    /// Bumped on unload and on DataContext change; OpenPicker compares it with a snapshot taken
    /// before Pick to spot a stale result.
    /// </summary>
    private int _generation;

    /// <summary>
    /// The picker button docks right and the input fills the rest; UseDraftSelector swaps the
    /// input, the last child, for its selector.
    /// </summary>
    protected CadValueCellEditor()
    {
        var panel = new DockPanel();
        DockPanel.SetDock(_pickerButton, Dock.Right);
        panel.Children.Add(_pickerButton);
        panel.Children.Add(_input);
        Content = panel;
        _pickerButton.Click += (_, _) => OpenPicker();
        _input.TextChanged += (_, _) => InputFeedback.Clear(this);
        PreviewKeyDown += OnEditorKeyDown;
        // Unloading or rebinding makes the result of a pick already under way stale.
        Unloaded += (_, _) => _generation++;
        DataContextChanged += (_, _) => _generation++;
    }

    public T? Value { get => (T?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string DraftText
    {
        get => _draftSelector?.Text ?? _input.Text;
        set { if (_draftSelector != null) _draftSelector.Text = value; else _input.Text = value; }
    }
    /// <summary>统一的 CAD 选值门面；类型化控制器据此委托共享语义。</summary>
    public ICadPickerFacade? PickerFacade { get; set; }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    /// <summary>宿主提供外层单元格是否仍与当前 DataRow 契约一致。</summary>
    public Func<bool>? IsContextValid { get; set; }
    /// <summary>
    /// This is a text comparison, so an input such as "1.0" still counts as uncommitted when
    /// Format(Value) yields "1", even if both parse to the same value.
    /// </summary>
    public bool HasUncommittedText => DraftText != Format(Value);
    public long CommitFailureVersion { get; private set; }

    protected abstract bool TryParse(string text, out T? value);
    protected abstract string Format(T? value);
    protected abstract CadPickerResult<T> Pick(T? initial);

    /// <summary>支持输入的取值控件需在需要期用其可编辑文本框替换默认 TextBox。</summary>
    protected void UseDraftSelector(ComboBox selector)
    {
        // The typed text is captured before the swap so it carries over to the selector, and the
        // read-only state is reapplied at the end so the selector's IsEnabled matches.
        var draft = DraftText;
        _draftSelector = selector;
        var panel = (DockPanel)Content;
        panel.Children.Remove(_input);
        panel.Children.Add(selector);
        // The editable text box inside the ComboBox raises TextChanged as a bubbling routed event,
        // so it is caught with AddHandler on the selector.
        selector.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => InputFeedback.Clear(this)));
        selector.SelectionChanged += (_, _) => InputFeedback.Clear(this);
        DraftText = draft;
        OnReadOnlyChanged(IsReadOnly);
    }

    public bool CommitInput()
    {
        // While a picker is open, the commit is refused without Reject, so no error is shown and
        // CommitFailureVersion stays the same.
        if (CadDataGridInteraction.IsPickerOpen(this))
            return false;
        if (_draftSelector != null) _draftSelector.IsDropDownOpen = false;
        // A standing error forces the text to be validated again even when it already matches the
        // formatted Value.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this)) return true;
        if (!CadEditorBinding.CanEdit(this, IsReadOnly) || IsContextValid?.Invoke() == false)
            return Reject("当前字段不可提交。");
        if (!TryParse(DraftText, out var parsed))
            return Reject("请输入有效的 CAD 语义值。");
        // If Value changes, OnValueChanged resets the draft. When Accept fails, the user's typed
        // text is restored before Reject so it is not lost.
        var draft = DraftText;
        if (!EqualityComparer<T?>.Default.Equals(parsed, Value) &&
            !CadEditorBinding.Accept(this, ValueProperty, parsed, out var error))
        {
            DraftText = draft;
            return Reject(error);
        }
        // The text is normalized from Value, not from parsed, so it shows what the binding
        // actually holds after Accept.
        DraftText = Format(Value);
        InputFeedback.Clear(this);
        return true;
    }

    /// <summary>放弃输入并恢复结构化值的归一化文本。</summary>
    public void CancelInput()
    {
        if (CadDataGridInteraction.IsPickerOpen(this))
            return;
        if (_draftSelector != null) _draftSelector.IsDropDownOpen = false;
        DraftText = Format(Value);
        InputFeedback.Clear(this);
    }

    public void OpenPicker()
    {
        if (!IsLoaded || !CadEditorBinding.CanEdit(this, IsReadOnly) ||
            IsContextValid?.Invoke() == false)
            return;
        // These snapshots are checked again after Pick, because the grid can change its current
        // row, column or editing state while the picker is open.
        var version = _generation;
        var context = DataContext;
        var cell = CadEditorBinding.Ancestor<DataGridCell>(this);
        var grid = CadEditorBinding.Ancestor<System.Windows.Controls.DataGrid>(this);
        var row = grid?.CurrentItem;
        var column = grid?.CurrentColumn;
        // The parse result is ignored; if an unparsable draft leaves draftValue null, the picker
        // starts from the current Value.
        TryParse(DraftText, out var draftValue);
        var initial = draftValue ?? Value;
        // The suspension is disposed only when the method returns, after the result has been
        // applied and focus restored.
        using var picking = CadDataGridInteraction.SuspendPicker(grid);
        var result = Pick(initial);
        System.Diagnostics.Debug.WriteLine($"[CadPicker] {typeof(T).Name}: {result.Status}");
        // For example, if the user left cell editing or the grid moved to another row during the
        // pick, the result is discarded and focus is not touched.
        if (!IsLoaded || version != _generation || !ReferenceEquals(context, DataContext) ||
            IsContextValid?.Invoke() == false || !CadEditorBinding.CanEdit(this, IsReadOnly) ||
            cell != null && (!cell.IsEditing || !ReferenceEquals(row, grid?.CurrentItem) ||
            !ReferenceEquals(column, grid?.CurrentColumn)))
            return;
        // A confirmed pick only changes the draft text, so the value still needs CommitInput.
        // Statuses other than Confirmed and Failed change nothing.
        if (result.Status == CadPickerStatus.Confirmed)
            DraftText = Format(result.Value);
        else if (result.Status == CadPickerStatus.Failed)
            Reject(result.Error ?? "原生选值失败。");
        FocusInput(false);
    }

    private bool Reject(string error)
    {
        // Incremented on every rejection, so a host can detect a repeated failure even when the
        // error message is the same.
        CommitFailureVersion++;
        InputFeedback.SetError(this, error);
        return false;
    }
    internal void FocusDraft() => FocusInput(true);
    private void FocusInput(bool selectAll)
    {
        if (_draftSelector == null)
        {
            _input.Focus();
            if (selectAll) _input.SelectAll();
            return;
        }
        _draftSelector.Focus();
        // The editable text box is the template part PART_EditableTextBox, and ApplyTemplate makes
        // sure it exists before FindName looks for it.
        _draftSelector.ApplyTemplate();
        if (_draftSelector.Template?.FindName("PART_EditableTextBox", _draftSelector) is TextBox box)
        {
            box.Focus();
            if (selectAll) box.SelectAll();
        }
    }
    private void OnReadOnlyChanged(bool value)
    {
        _input.IsReadOnly = value;
        _pickerButton.IsEnabled = !value;
        if (_draftSelector != null) _draftSelector.IsEnabled = !value;
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((CadValueCellEditor<T>)d).CancelInput();

    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        // While the dropdown is open, Escape only closes it, and every other key is left to the
        // ComboBox.
        if (_draftSelector?.IsDropDownOpen == true)
        {
            if (e.Key == Key.Escape)
            {
                _draftSelector.IsDropDownOpen = false;
                e.Handled = true;
            }
            return;
        }
        // When the enclosing cell is in editing mode, Enter and Escape are left to the grid.
        if (CadEditorBinding.Ancestor<DataGridCell>(this)?.IsEditing == true) return;
        if (e.Key == Key.Escape && (HasUncommittedText || InputFeedback.GetHasError(this)))
        {
            CancelInput();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && HasUncommittedText)
        {
            // The result is ignored, but Enter is marked handled even when the commit fails, so
            // the key goes no further.
            CommitInput();
            e.Handled = true;
        }
    }
}
