/*
 * An editable drop-down editor for lineweight values that lists the standard lineweights, each row
 * showing a LineweightSample stroke beside the display name. It can leave out the ByLayer and
 * ByBlock entries. Typed text is checked by TryParse, which applies the same ByLayer/ByBlock
 * filter as the list, and Format turns a value back into its display name. Changing
 * AllowByLayerByBlock rebuilds the list but keeps the typed draft. Opening the drop-down selects
 * the entry that matches the draft without losing the input feedback already shown. Pick passes
 * the current value and the same filter to the picker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Alrato.UI.CAD.DataGrid;
using Alrato.UI.CAD.Pickers;
using Alrato.UI.CAD.Values;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.CAD.Lineweights;

/// <summary>
/// 线宽编辑器；表示粗细只作辨识，毫米度量仍由文字显式说明。
/// </summary>
public class CadLineweightComboBox : CadValueCellEditor<CadLineweightValue>
{
    private readonly ComboBox _selector;
    private bool _allowByLayerByBlock;

    /// <summary>
    /// 创建可编辑的线宽下拉选择器。
    /// </summary>
    public CadLineweightComboBox()
    {
        ComboBox selector = new() { IsEditable = true };
        // Text search is off, so typing does not move the selection or complete text from the
        // items. The draft is matched to an item only when the drop-down opens.
        selector.IsTextSearchEnabled = false;
        selector.VerticalContentAlignment = VerticalAlignment.Center;
        selector.MaxDropDownHeight = 320;
        _selector = selector;
        _allowByLayerByBlock = true;
        _selector.SetResourceReference(StyleProperty, "Alrato.UI.ComboBox");
        // An item picked from the list puts its DisplayName in the edit box, which is the same
        // text that Format produces.
        System.Windows.Controls.TextSearch.SetTextPath(_selector, "DisplayName");
        // The tooltip is bound to the box's own Text, so it always shows the current text,
        // including a draft that is not valid.
        _selector.SetBinding(ToolTipProperty, new Binding(nameof(_selector.Text)) { Source = _selector });
        _selector.ItemTemplate = CreateItemTemplate();
        UseDraftSelector(_selector);
        // Fills the list once with the default setting, where ByLayer and ByBlock are allowed.
        RefreshOptions();
        _selector.DropDownOpened += (_, _) => LocateDraft();
    }

    /// <summary>
    /// 控件的下拉菜单是否打开。
    /// </summary>
    public bool IsDropDownOpen
    {
        get => _selector.IsDropDownOpen;
        set => _selector.IsDropDownOpen = value;
    }

    /// <summary>
    /// 是否允许选择随层和随块线宽。
    /// </summary>
    public bool AllowByLayerByBlock
    {
        get => _allowByLayerByBlock;
        set
        {
            // Setting the same value again returns early, so the list is not rebuilt and the draft
            // is not touched.
            if (_allowByLayerByBlock == value) return;
            _allowByLayerByBlock = value;
            RefreshOptions();
        }
    }

    /// <summary>
    /// The draft is saved before ItemsSource is replaced and written back after it. This keeps the
    /// user's typing even if the rebuild changes the text. When AllowByLayerByBlock is false, every
    /// entry with IsByLayer or IsByBlock is left out.
    /// </summary>
    private void RefreshOptions()
    {
        string draft = DraftText;
        _selector.ItemsSource = CadLineweightValue.StandardLineweights
            .Where(value => AllowByLayerByBlock || !value.IsByLayer && !value.IsByBlock)
            .ToArray();
        DraftText = draft;
    }

    /// <summary>
    /// Setting SelectedItem can rewrite the text and the validation state, so the draft, the error
    /// flag and the message are read first. Afterwards the error is restored as an error, or a
    /// non-empty message as a notice. A draft that does not parse clears the selection.
    /// </summary>
    private void LocateDraft()
    {
        string draft = DraftText;
        bool error = InputFeedback.GetHasError(this);
        string message = InputFeedback.GetMessage(this);
        _selector.SelectedItem = TryParse(draft, out CadLineweightValue? value) ? value : null;
        DraftText = draft;
        if (error) InputFeedback.SetError(this, message);
        else if (message.Length > 0) InputFeedback.SetNotice(this, message);
    }

    /// <inheritdoc />
    protected override bool TryParse(string text, out CadLineweightValue? value)
    {
        // When the text parses to ByLayer or ByBlock but these are not allowed, value still holds
        // the parsed lineweight, yet the method returns false. Callers must check the return
        // value, not the value.
        bool parsed = CadLineweightValue.TryParse(text, out CadLineweightValue resolved);
        value = parsed ? resolved : null;
        return parsed && (AllowByLayerByBlock || !resolved.IsByLayer && !resolved.IsByBlock);
    }

    /// <inheritdoc />
    protected override string Format(CadLineweightValue? value) => value?.DisplayName ?? "";

    /// <inheritdoc />
    protected override CadPickerResult<CadLineweightValue> Pick(CadLineweightValue? initial) =>
        PickerFacade.PickLineweight(new CadLineweightPickerOptions
        {
            InitialLineweight = initial,
            AllowByLayerByBlock = AllowByLayerByBlock,
        });

    /// <summary>
    /// Each row is a horizontal StackPanel holding the sample stroke and then the DisplayName text,
    /// centred vertically.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        FrameworkElementFactory panel = new(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(MarginProperty, new Thickness(2, 3, 8, 3));
        FrameworkElementFactory sample = new(typeof(LineweightSample));
        // A Binding with no path binds the sample to the row's whole CadLineweightValue item.
        sample.SetBinding(LineweightSample.ValueProperty, new Binding());
        sample.SetValue(MarginProperty, new Thickness(0, 0, 10, 0));
        panel.AppendChild(sample);
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLineweightValue.DisplayName)));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(text);
        return new DataTemplate { VisualTree = panel };
    }
}
