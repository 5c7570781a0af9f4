/*
 * Shows a color as a small swatch next to a text label, and edits it with CadColorCellEditor. The
 * editor receives the picker facade, both kind flags and IsContextValid. The swatch and the label
 * read the same column Binding through separate copies, each with its own converter wrapping the
 * original one. The tooltip gets the raw bound value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Alrato.UI.CAD.Pickers;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.DataGrid;

public sealed class CadColorColumn : CadEditColumn
{
    public ICadPickerFacade PickerFacade { get; set; } = CadPickerFacade.Default;

    public bool AllowByLayerByBlock { get; set; } = true;

    public bool AllowTrueColor { get; set; } = true;

    protected override DependencyProperty EditorValueProperty => CadValueCellEditor<CadColorValue>.ValueProperty;

    protected override FrameworkElement CreateEditor() => new CadColorCellEditor
    {
        PickerFacade = PickerFacade,
        AllowByLayerByBlock = AllowByLayerByBlock,
        AllowTrueColor = AllowTrueColor,
        IsContextValid = IsContextValid
    };

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 6, 0)
        };
        var sample = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 7, 0)
        };
        sample.SetResourceReference(Border.BorderBrushProperty, "Alrato.UI.ControlBorderBrush");
        // Each target needs its own copy because the converter is replaced on each copy. The
        // original converter is kept inside DisplayConverter and still runs first.
        var brush = CadEditorBinding.Copy(Binding);
        brush.Converter = new DisplayConverter(brush.Converter, true);
        sample.SetBinding(Border.BackgroundProperty, brush);
        panel.Children.Add(sample);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var label = CadEditorBinding.Copy(Binding);
        label.Converter = new DisplayConverter(label.Converter, false);
        text.SetBinding(TextBlock.TextProperty, label);
        panel.Children.Add(text);
        panel.SetBinding(FrameworkElement.ToolTipProperty, CadEditorBinding.Copy(Binding));
        return panel;
    }

    private sealed class DisplayConverter(IValueConverter? inner, bool brush) : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The wrapped converter, if there is one, is asked for a CadColorValue; a result of
            // any other type becomes null.
            var color = (inner is null ? value : inner.Convert(value, typeof(CadColorValue), parameter, culture)) as CadColorValue;
            // Only ACI and true colors fill the swatch. ByLayer, ByBlock, other kinds and null get
            // a transparent brush, so only the border shows.
            if (brush)
                return color?.Kind is CadColorKind.Aci or CadColorKind.TrueColor
                    ? color.ToDisplayBrush()
                    : Brushes.Transparent;
            // ACI shows its index, so index 1 reads "ACI 1". ByLayer and ByBlock get fixed labels.
            // Anything else uses the semantic string, or empty text for null.
            return color?.Kind switch
            {
                CadColorKind.Aci => $"ACI {color.AciIndex}",
                CadColorKind.ByLayer => "随层",
                CadColorKind.ByBlock => "随块",
                _ => color?.ToSemanticString() ?? ""
            };
        }

        /// <summary>
        /// The swatch and the label are display-only, so there is no reverse conversion.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
