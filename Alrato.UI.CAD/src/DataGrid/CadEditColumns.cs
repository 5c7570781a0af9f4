/*
 * Defines DataGrid columns for CAD values (distances or angles in units, layer, linetype and text
 * style names, and lineweights), each overriding CreateEditor and EditorValueProperty. The unit
 * and name editors keep a draft in an inner control and write it to the source only in
 * CommitInput. CadEditorBinding.Accept pushes the draft through the editor's binding and reads
 * back validation errors. A rejected commit increments CommitFailureVersion and sets
 * InputFeedback. Any change to Value calls CancelInput, so the draft follows the source. Unit
 * display cells copy the column binding one-way and format it through a converter.
 */
using Alrato.UI.CAD.Units;
using Alrato.UI.CAD.Values;
using Alrato.UI.Wpf.Editing;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Alrato.UI.CAD.DataGrid;

/// <summary>编辑器与源绑定之间的公共辅助。</summary>
internal static class CadEditorBinding
{
    /// <summary>
    /// Walks visual parents starting at node itself, so node is returned when it already is a T;
    /// null input or no match yields null.
    /// </summary>
    internal static T? Ancestor<T>(DependencyObject? node) where T : DependencyObject
    {
        for (; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is T match) return match;
        }
        return null;
    }

    /// <summary>
    /// Editing is refused when the flag is set, when the editor is disabled, or when its containing
    /// cell or grid is read-only; an editor with no grid ancestor counts as editable.
    /// </summary>
    internal static bool CanEdit(FrameworkElement editor, bool readOnly)
    {
        if (readOnly || !editor.IsEnabled || Ancestor<DataGridCell>(editor)?.IsReadOnly == true) return false;
        System.Windows.Controls.DataGrid? grid = Ancestor<System.Windows.Controls.DataGrid>(editor);
        return grid == null || !grid.IsReadOnly;
    }

    /// <summary>
    /// SetCurrentValue changes the property without replacing its binding. The source is then
    /// updated explicitly. The result is true when there is no binding or no validation error. On
    /// failure, error takes the first validation message or a generic one.
    /// </summary>
    internal static bool Accept(FrameworkElement editor, DependencyProperty property, object? value, out string error)
    {
        error = "";
        editor.SetCurrentValue(property, value);
        BindingExpression? expression = editor.GetBindingExpression(property);
        // IsDirty is only set when the new value differs from the bound one, so an unchanged value
        // never reaches the source.
        if (expression?.IsDirty == true) expression.UpdateSource();
        if (expression == null || !expression.HasError) return true;
        var errors = Validation.GetErrors(editor);
        error = errors.Count != 0
            ? errors[0].ErrorContent?.ToString() ?? "源值拒绝了输入。"
            : "源值拒绝了输入。";
        Debug.WriteLine("[CadEdit] source rejected: " + error);
        // Reverts the editor property to the source value; in these editors that fires the Value
        // change callback and resets the draft, which is why callers restore their draft text
        // afterwards.
        expression.UpdateTarget();
        return false;
    }

    /// <summary>
    /// Builds a fresh binding from the column's settings. When editing is true it is TwoWay with an
    /// Explicit trigger, so only Accept writes the source; otherwise it is OneWay. Exception
    /// validation and error notification are always on, so setter exceptions reach
    /// Validation.GetErrors. Async bindings throw.
    /// </summary>
    internal static Binding Copy(Binding original, bool editing = false)
    {
        if (original.IsAsync) throw new NotSupportedException("CAD 编辑列不支持异步源绑定。");
        Binding binding = new()
        {
            Path = original.Path,
            XPath = original.XPath,
            Converter = original.Converter,
            ConverterCulture = original.ConverterCulture,
            ConverterParameter = original.ConverterParameter,
            Mode = editing ? BindingMode.TwoWay : BindingMode.OneWay,
            UpdateSourceTrigger = editing ? UpdateSourceTrigger.Explicit : UpdateSourceTrigger.Default,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = original.ValidatesOnDataErrors,
            ValidatesOnNotifyDataErrors = original.ValidatesOnNotifyDataErrors,
            NotifyOnValidationError = true,
            UpdateSourceExceptionFilter = original.UpdateSourceExceptionFilter,
            FallbackValue = original.FallbackValue,
            TargetNullValue = original.TargetNullValue,
            StringFormat = original.StringFormat,
            BindsDirectlyToSource = original.BindsDirectlyToSource
        };
        // A Binding accepts only one of RelativeSource, ElementName and Source, so they are copied
        // in that order of precedence and the first one set wins.
        if (original.RelativeSource != null) binding.RelativeSource = original.RelativeSource;
        else if (!string.IsNullOrEmpty(original.ElementName)) binding.ElementName = original.ElementName;
        else if (original.Source != null) binding.Source = original.Source;
        // Validation rule instances are shared with the original binding, not cloned.
        foreach (ValidationRule rule in original.ValidationRules) binding.ValidationRules.Add(rule);
        return binding;
    }
}

/// <summary>
/// 生产编辑单位列。显示列不得硬编码 mm，也不使用 DataGrid 自动生成绑定。
/// </summary>
public sealed class CadUnitColumn : CadEditColumn
{
    protected override DependencyProperty EditorValueProperty => CadUnitCellEditor.ValueProperty;
    public CadUnitQuantity Quantity { get; set; }
    public CadDistanceUnit DistanceUnit { get; set; } = CadDistanceUnit.Decimal;
    public CadAngleUnit AngleUnit { get; set; } = CadAngleUnit.Degrees;
    public int Precision { get; set; } = 2;
    public ICadUnitConverter UnitConverter { get; set; } = CadUnitFormatter.Default;

    protected override FrameworkElement CreateEditor()
    {
        // Only Angle produces an angle box; every other quantity gets a distance box.
        CadUnitBox editor = Quantity == CadUnitQuantity.Angle
            ? new CadAngleBox { UnitConverter = UnitConverter, AngleUnit = AngleUnit }
            : new CadDistanceBox { UnitConverter = UnitConverter, DistanceUnit = DistanceUnit };
        // Precision is clamped to 0..8, e.g. 12 gives 8 and -1 gives 0; the display converter
        // applies the same clamp.
        editor.DecimalPlaces = Math.Max(0, Math.Min(8, Precision));
        editor.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.DataGridEditingNumberBox");
        // The column's IsContextValid check is handed to the editor, which consults it on every
        // commit.
        return new CadUnitCellEditor(editor) { IsContextValid = IsContextValid };
    }
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        TextBlock block = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(6, 0, 6, 0)
        };
        // The display cell reads through a one-way copy, and the original converter is wrapped so
        // that it runs before unit formatting.
        Binding binding = CadEditorBinding.Copy(Binding, false);
        binding.Converter = new DisplayConverter(this, binding.Converter);
        block.SetBinding(TextBlock.TextProperty, binding);
        return block;
    }
    private sealed class DisplayConverter(CadUnitColumn column, IValueConverter? inner)
        : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type type, object? parameter, System.Globalization.CultureInfo culture)
        {
            // The inner converter is asked for double?; when there is none, or it returns null,
            // the raw bound value is used. Anything that is not a double, such as null or a
            // string, displays as an empty string.
            object raw = inner?.Convert(value, typeof(double?), parameter, culture) ?? value;
            if (raw is not double v) return "";
            int precision = Math.Max(0, Math.Min(8, column.Precision));
            return column.Quantity == CadUnitQuantity.Angle
                ? column.UnitConverter.FormatAngle(v, column.AngleUnit, precision)
                : column.UnitConverter.FormatDistance(v, column.DistanceUnit, precision);
        }
        /// <summary>
        /// Display bindings are one-way, so converting back is unsupported.
        /// </summary>
        public object ConvertBack(object value, Type type, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}

/// <summary>显示、值域校验并离开单元格时应用的单位编辑器。</summary>
public sealed class CadUnitCellEditor : UserControl, IInputCommitParticipant
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(CadUnitCellEditor),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnValueChanged));

    public CadUnitCellEditor(CadUnitBox input)
    {
        Input = input ?? throw new ArgumentNullException(nameof(input));
        Content = Input;
    }
    public CadUnitBox Input { get; }
    public double? Value
    {
        get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value);
    }
    public Func<bool>? IsContextValid { get; set; }
    /// <summary>
    /// Pending when the box still holds unparsed text or its parsed value differs from Value; two
    /// nulls compare equal.
    /// </summary>
    public bool HasUncommittedText => Input.HasUncommittedText || !Equals(Input.Value, Value);
    public long CommitFailureVersion { get; private set; }

    /// <summary>
    /// Commit order: an open picker returns false without recording a failure. A non-editable field
    /// or an invalid context is rejected only if something is pending. Next the box parses its
    /// text, and a parse failure reports the box's own message. The source is written only when the
    /// parsed value differs from Value.
    /// </summary>
    public bool CommitInput()
    {
        if (CadDataGridInteraction.IsPickerOpen(this)) return false;
        if (!CadEditorBinding.CanEdit(this, Input.IsReadOnly) || IsContextValid?.Invoke() == false)
        {
            return HasUncommittedText ? Reject("当前字段不可提交。") : true;
        }
        // Saved before Accept because a rejected write reverts Value, whose callback cancels the
        // box; restoring the text keeps the user's entry visible beside the error.
        string text = Input.Text;
        if (!Input.CommitInput()) return Reject(InputFeedback.GetMessage(Input));
        if (!Equals(Input.Value, Value) &&
            !CadEditorBinding.Accept(this, ValueProperty, Input.Value, out string source))
        {
            Input.Text = text;
            return Reject(source);
        }
        InputFeedback.Clear(this);
        return true;
    }
    /// <summary>
    /// Skipped while the picker is open. Otherwise the box value is reset to Value before its text
    /// is cancelled, so the cancelled text matches the source.
    /// </summary>
    public void CancelInput()
    {
        if (CadDataGridInteraction.IsPickerOpen(this)) return;
        Input.SetCurrentValue(global::Wpf.Ui.Controls.NumberBox.ValueProperty, Value);
        Input.CancelInput();
        InputFeedback.Clear(this);
    }
    /// <summary>
    /// CommitFailureVersion grows by one on each rejected commit, even when the message repeats.
    /// </summary>
    private bool Reject(string error)
    {
        CommitFailureVersion++;
        InputFeedback.SetError(this, error);
        return false;
    }
    /// <summary>
    /// Every change of Value discards the draft, whether it comes from the source or from Accept's
    /// revert.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CadUnitCellEditor)d).CancelInput();
}

/// <summary>CAD 图层名称列；值只来自模型快照。</summary>
public sealed class CadLayerColumn : CadEditColumn
{
    protected override DependencyProperty EditorValueProperty => CadNameCellEditor.ValueProperty;
    public Layers.ICadLayerSnapshotProvider SnapshotProvider { get; set; }
        = Layers.CadLayerSnapshotProvider.Default;
    /// <summary>
    /// The layer combo box holds the draft in SelectedLayerNameProperty; Value is committed only
    /// through CommitInput.
    /// </summary>
    protected override FrameworkElement CreateEditor()
        => new CadNameCellEditor(new Layers.CadLayerComboBox
        {
            SnapshotProvider = SnapshotProvider
        }, Layers.CadLayerComboBox.SelectedLayerNameProperty)
        { IsContextValid = IsContextValid };
}
/// <summary>CAD 线型名称列，候选与快照解析统一复用 CadLinetypeComboBox。</summary>
public sealed class CadLinetypeColumn : CadEditColumn
{
    protected override DependencyProperty EditorValueProperty => CadNameCellEditor.ValueProperty;
    public Linetypes.ICadLinetypeSnapshotProvider SnapshotProvider { get; set; }
        = Linetypes.CadLinetypeSnapshotProvider.Default;
    /// <summary>
    /// Same pattern as the layer column, with the linetype name as the draft property.
    /// </summary>
    protected override FrameworkElement CreateEditor()
        => new CadNameCellEditor(new Linetypes.CadLinetypeComboBox
        {
            SnapshotProvider = SnapshotProvider
        }, Linetypes.CadLinetypeComboBox.SelectedLinetypeNameProperty)
        { IsContextValid = IsContextValid };
}
/// <summary>CAD 文字样式名称列。</summary>
public sealed class CadTextStyleColumn : CadEditColumn
{
    protected override DependencyProperty EditorValueProperty => CadNameCellEditor.ValueProperty;
    public TextStyles.ICadTextStyleSnapshotProvider SnapshotProvider { get; set; }
        = TextStyles.CadTextStyleSnapshotProvider.Default;
    /// <summary>
    /// Same pattern, with the text style name as the draft property.
    /// </summary>
    protected override FrameworkElement CreateEditor()
        => new CadNameCellEditor(new TextStyles.CadTextStyleComboBox
        {
            SnapshotProvider = SnapshotProvider
        }, TextStyles.CadTextStyleComboBox.SelectedTextStyleNameProperty)
        { IsContextValid = IsContextValid };
}

/// <summary>CAD 名称编辑器，选择器弹出时 Esc 属于弹出框。</summary>
public sealed class CadNameCellEditor : UserControl, IInputCommitParticipant
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(CadNameCellEditor),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) =>
                ((CadNameCellEditor)d).CancelInput()));
    /// <summary>
    /// Read-only is enforced by disabling the inner combo box.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(CadNameCellEditor),
        new PropertyMetadata(false, (d, e) =>
            ((CadNameCellEditor)d).Input.IsEnabled = !(bool)e.NewValue));
    /// <summary>
    /// The combo box property that holds the draft name; DraftName reads and writes it.
    /// </summary>
    private readonly DependencyProperty _selectionProperty;

    public ComboBox Input { get; }
    public CadNameCellEditor(ComboBox input, DependencyProperty selectionProperty)
    {
        Input = input;
        _selectionProperty = selectionProperty;
        input.SetResourceReference(StyleProperty, "Alrato.UI.ComboBox");
        Content = input;
        // Tracks the last draft so feedback is cleared only when the selected name actually
        // changes; selection events that keep the same name leave an error visible.
        string previousDraftName = DraftName;
        input.SelectionChanged += (_, _) =>
        {
            string draft = DraftName;
            if (draft == previousDraftName) return;
            previousDraftName = draft;
            InputFeedback.Clear(this);
        };
        PreviewKeyDown += (_, e) =>
        {
            // Escape is left alone while the cell is in grid edit mode or the drop-down is open,
            // so the grid or the popup handles it.
            if (CadEditorBinding.Ancestor<DataGridCell>(this)?.IsEditing == true
                || input.IsDropDownOpen)
            {
                return;
            }
            if (e.Key == Key.Escape && HasUncommittedText)
            {
                CancelInput();
                e.Handled = true;
            }
        };
    }
    public string? Value { get => (string?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string DraftName
    {
        get => (string)Input.GetValue(_selectionProperty);
        set => Input.SetCurrentValue(_selectionProperty, value);
    }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public Func<bool>? IsContextValid { get; set; }
    /// <summary>
    /// A null Value counts as "", so a null Value with an empty draft is not pending.
    /// </summary>
    public bool HasUncommittedText => DraftName != (Value ?? "");
    public long CommitFailureVersion { get; private set; }
    public bool CommitInput()
    {
        // Nothing pending and no error shown means success. An error still shown forces a retry
        // even when the draft matches Value.
        if (!HasUncommittedText && !InputFeedback.GetHasError(this)) return true;
        if (!CadEditorBinding.CanEdit(this, IsReadOnly) || IsContextValid?.Invoke() == false)
        {
            return Reject("当前目录字段不可提交。");
        }
        string draft = DraftName;
        if (!CadEditorBinding.Accept(this, ValueProperty, draft, out string error))
        {
            DraftName = draft;
            return Reject(error);
        }
        InputFeedback.Clear(this);
        return true;
    }
    public void CancelInput()
    {
        // The drop-down is closed first, so the reset draft is not left inside an open list.
        Input.IsDropDownOpen = false;
        DraftName = Value ?? "";
        InputFeedback.Clear(this);
    }
    private bool Reject(string error)
    {
        CommitFailureVersion++;
        InputFeedback.SetError(this, error);
        return false;
    }
}
/// <summary>CAD 线宽列，CAD 专属候选与哨兵解析由 CadLineweightComboBox 承接。</summary>
public sealed class CadLineweightColumn : CadEditColumn
{
    protected override DependencyProperty EditorValueProperty => CadValueCellEditor<CadLineweightValue>.ValueProperty;
    public Pickers.ICadPickerFacade PickerFacade { get; set; } = Pickers.CadPickerFacade.Default;
    public bool AllowByLayerByBlock { get; set; } = true;
    /// <summary>
    /// The editor is built with the column's picker facade, its ByLayer/ByBlock option and its
    /// context check.
    /// </summary>
    protected override FrameworkElement CreateEditor() => new CadLineweightCellEditor
    {
        PickerFacade = PickerFacade,
        AllowByLayerByBlock = AllowByLayerByBlock,
        IsContextValid = IsContextValid
    };
}
/// <summary>CAD 线宽单元格专属编辑器。</summary>
public sealed class CadLineweightCellEditor : Lineweights.CadLineweightComboBox;
