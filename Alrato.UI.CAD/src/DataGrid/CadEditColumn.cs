/*
 * Base column with a plain text display and a separate editor built by each subclass. The display,
 * the editor value and the clipboard copy all come from copies of the same Binding. The editor's
 * read-only state follows the cell's IsReadOnly. When editing starts by typing, the typed text
 * goes into the editor instead of being lost.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alrato.UI.CAD.DataGrid;

/// <summary>
///     text/edit 分离的通用列：按编辑器类型处理只读绑定、焦点和键入文本。
/// </summary>
public abstract class CadEditColumn : DataGridTemplateColumn
{
    public Func<bool>? IsContextValid { get; set; }
    public Binding Binding { get; set; } = new();
    protected abstract FrameworkElement CreateEditor();
    protected abstract DependencyProperty EditorValueProperty { get; }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        text.SetBinding(TextBlock.TextProperty, CadEditorBinding.Copy(Binding));
        return text;
    }

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        var editor = CreateEditor();
        var readOnly = new Binding("IsReadOnly") { Source = cell };
        switch (editor)
        {
            // The read-only wiring depends on the editor type. The unit editor binds its inner
            // TextBox directly, and an editor of any other type gets no read-only binding.
            case CadColorCellEditor c: c.SetBinding(CadColorCellEditor.IsReadOnlyProperty, readOnly); break;
            case CadLineweightCellEditor l: l.SetBinding(CadLineweightCellEditor.IsReadOnlyProperty, readOnly); break;
            case CadUnitCellEditor u: u.Input.SetBinding(TextBox.IsReadOnlyProperty, readOnly); break;
            case CadNameCellEditor n: n.SetBinding(CadNameCellEditor.IsReadOnlyProperty, readOnly); break;
            case Arrows.CadArrowheadBox a: a.SetBinding(Arrows.CadArrowheadBox.IsReadOnlyProperty, readOnly); break;
        }

        editor.SetBinding(EditorValueProperty, CadEditorBinding.Copy(Binding, true));
        return editor;
    }

    protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
    {
        // Text is present only when editing started from a text input event; a backspace character
        // starts an empty draft.
        var text = (editingEventArgs as System.Windows.Input.TextCompositionEventArgs)?.Text;
        if (text == "\b") text = "";
        switch (editingElement)
        {
            case CadColorCellEditor color:
                color.FocusDraft();
                // FocusDraft left focus in the draft's text box; the caret goes after the typed text.
                if (text is not null) { color.DraftText = text; if (System.Windows.Input.Keyboard.FocusedElement is TextBox box) box.CaretIndex = text.Length; }
                break;
            case CadLineweightCellEditor line:
                line.FocusDraft();
                if (text is not null) { line.DraftText = text; if (System.Windows.Input.Keyboard.FocusedElement is TextBox box) box.CaretIndex = text.Length; }
                break;
            case CadUnitCellEditor unit:
                unit.Input.Focus();
                // Without typed text, the whole existing value is selected and ready to be
                // overwritten.
                unit.Input.SelectAll();
                if (text is not null) { unit.Input.Text = text; unit.Input.CaretIndex = text.Length; }
                break;
            case CadNameCellEditor name:
                // Name and arrowhead editors only take focus; typed text is not passed to them.
                name.Input.Focus();
                break;
            case Arrows.CadArrowheadBox arrow:
                arrow.Input.Focus();
                break;
        }

        return null!;
    }

    public override object OnCopyingCellClipboardContent(object item)
    {
        // Copying falls back to the display binding only when no clipboard binding was set, so an
        // explicit clipboard binding is kept.
        ClipboardContentBinding ??= CadEditorBinding.Copy(Binding);
        return base.OnCopyingCellClipboardContent(item);
    }
}
