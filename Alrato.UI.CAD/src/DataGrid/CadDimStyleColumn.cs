/*
 * Edits a dimension style by name. The editor wraps a CadDimStyleComboBox fed by the column's
 * snapshot provider and links its selected-name property to CadNameCellEditor's value. The cell
 * display uses the base column's text.
 */
using System.Windows;
using System.Windows.Controls;
using Alrato.UI.CAD.DimStyles;

namespace Alrato.UI.CAD.DataGrid;

public sealed class CadDimStyleColumn : CadEditColumn
{
    public ICadDimStyleSnapshotProvider SnapshotProvider { get; set; } = CadDimStyleSnapshotProvider.Default;
    protected override DependencyProperty EditorValueProperty => CadNameCellEditor.ValueProperty;

    protected override FrameworkElement CreateEditor()
    {
        var combo = new CadDimStyleComboBox { SnapshotProvider = SnapshotProvider };
        return new CadNameCellEditor(combo, CadDimStyleComboBox.SelectedDimStyleNameProperty)
        {
            IsContextValid = IsContextValid
        };
    }
}
