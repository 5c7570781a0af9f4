/*
 * Builds the value choices offered for the layer, linetype and color selection fields of a drawing
 * database. One read-only transaction reads the layer and linetype table record names, which are
 * sorted case-insensitively and given a transparent swatch. Colors are a fixed list of ByLayer,
 * ByBlock and ACI indexes 1 to 255, each with a hex swatch.
 */
namespace Alrato.CAD.Kit.Selection.Query.Interaction;

using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Selection.Query.Models;
using Alrato.CAD.Kit.Selection.Query.ViewModels;

internal static class SelectionPropertyCatalogReader
{
    internal static IReadOnlyDictionary<SelectionField, SelectionValueChoice[]> Read(Database database)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        LayerTable layers = (LayerTable)transaction.GetObject(
            database.LayerTableId,
            OpenMode.ForRead);
        LinetypeTable linetypes = (LinetypeTable)transaction.GetObject(
            database.LinetypeTableId,
            OpenMode.ForRead);
        var colors = new List<SelectionValueChoice>
        {
            new("ByLayer", "随层 ByLayer", "Transparent"),
            new("ByBlock", "随块 ByBlock", "Transparent")
        };
        // Indexes 1 to 255 give 255 entries, so the color list ends with 257 choices after the two
        // entries above.
        for (short colorIndex = 1; colorIndex <= 255; colorIndex++)
        {
            using Color color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            // For index 12 the value is "ACI:12" and, falling to the default name, the label is
            // the name followed by " (ACI:12)".
            string value = "ACI:" + colorIndex.ToString(CultureInfo.InvariantCulture);
            string name = colorIndex switch
            {
                1 => "红",
                2 => "黄",
                3 => "绿",
                4 => "青",
                5 => "蓝",
                6 => "品红",
                7 => "白/黑",
                _ => "索引色"
            };
            // The swatch is uppercase #RRGGBB from the color's RGB, so red 255, green 0, blue 0
            // gives "#FF0000".
            colors.Add(new SelectionValueChoice(
                value,
                name + " (" + value + ")",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "#{0:X2}{1:X2}{2:X2}",
                    color.Red,
                    color.Green,
                    color.Blue)));
        }

        // Each ToArray runs its lazy GetObject query while the transaction is still open, before
        // the using declaration disposes it on return.
        return new Dictionary<SelectionField, SelectionValueChoice[]>
        {
            [SelectionField.Layer] = layers.Cast<ObjectId>()
                .Select(id => ((LayerTableRecord)transaction.GetObject(
                    id,
                    OpenMode.ForRead)).Name)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Select(x => new SelectionValueChoice(
                    x,
                    x,
                    "Transparent"))
                .ToArray(),
            [SelectionField.Linetype] = linetypes.Cast<ObjectId>()
                .Select(id => ((LinetypeTableRecord)transaction.GetObject(
                    id,
                    OpenMode.ForRead)).Name)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Select(x => new SelectionValueChoice(
                    x,
                    x,
                    "Transparent"))
                .ToArray(),
            [SelectionField.Color] = colors.ToArray()
        };
    }
}
