/*
 * Shows an arrowhead value in a grid cell as a catalog entry and edits it with a CadArrowheadBox.
 * The column's DocumentToken, CustomItems, AllowUseExisting and IsContextValid are copied onto
 * each new editor. The display converter reads the same token and custom list again, so the editor
 * and the cell resolve items the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Alrato.UI.CAD.Arrows;
using Alrato.UI.CAD.DataGrid;

namespace Alrato.UI.CAD.DataGrid;

public sealed class CadArrowheadColumn : CadEditColumn
{
    public nint DocumentToken { get; set; }
    public IReadOnlyList<CadArrowheadItem> CustomItems { get; set; } = Array.Empty<CadArrowheadItem>();
    public bool AllowUseExisting { get; set; } = true;
    protected override DependencyProperty EditorValueProperty => CadArrowheadBox.ValueProperty;
    protected override FrameworkElement CreateEditor() => new CadArrowheadBox
    {
        DocumentToken = DocumentToken,
        CustomItems = CustomItems,
        AllowUseExisting = AllowUseExisting,
        IsContextValid = IsContextValid
    };

    /// <summary>
    /// The outer ContentControl gets the bound arrowhead value as its content. Its template holds
    /// an inner ContentControl whose content binding has no path, so it takes that value from its
    /// data context and passes it through ItemConverter before the presentation template draws the
    /// item.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var factory = new FrameworkElementFactory(typeof(ContentControl));
        factory.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
        factory.SetValue(ContentControl.ContentTemplateProperty, CadArrowheadPresentation.Template());
        factory.SetBinding(ContentControl.ContentProperty, new Binding { Converter = new ItemConverter(this) });
        var element = new ContentControl
        {
            ContentTemplate = new DataTemplate { VisualTree = factory },
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        element.SetBinding(ContentControl.ContentProperty, CadEditorBinding.Copy(Binding));
        return element;
    }

    private sealed class ItemConverter(CadArrowheadColumn column) : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any value that is not an arrowhead yields null, which leaves the cell empty.
            if (value is not CadArrowheadValue arrow) return null;
            // A standard arrowhead with AllowUseExisting on gets an ad hoc item labelled by its
            // ToString, with no catalog lookup.
            if (arrow.Kind == CadArrowheadKind.Standard && column.AllowUseExisting)
                return new CadArrowheadItem(arrow, arrow.ToString(), null, true, null);
            // Standard catalog items are searched first, then custom items with the same document
            // token; if nothing matches by Equals, the Missing placeholder is shown.
            return CadArrowheadCatalog.StandardItems.Concat(column.CustomItems.Where(i => i.Value.DocumentToken == column.DocumentToken))
                       .FirstOrDefault(i => i.Value.Equals(arrow)) ?? CadArrowheadPresentation.Missing(arrow);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
