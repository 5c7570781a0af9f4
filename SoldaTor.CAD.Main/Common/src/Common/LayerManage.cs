using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace SoldaTor.CAD.Common.LayerManage.Utils
{
    /// <summary>
    /// The plug-in's layers, named by tag: the tag is what the code asks for, the layer name what
    /// the drawing holds, with its colour.
    /// </summary>
    public static class LayerManager
    {
        sealed class LayerSpec
        {
            public LayerSpec(string name, short colorIndex)
            {
                Name = name;
                ColorIndex = colorIndex;
            }

            public string Name { get; }
            public short ColorIndex { get; }
        }

        static readonly Dictionary<string, LayerSpec> Layers = new Dictionary<string, LayerSpec>(StringComparer.OrdinalIgnoreCase)
        {
            ["AxisTag"] = new LayerSpec("轴线", 1),
            ["AxisCircleTag"] = new LayerSpec("轴号", 3),
            ["AxisNumberTextTag"] = new LayerSpec("轴号文字", 7),
        };

        /// <summary>The layer name of a tag; null for an unknown tag.</summary>
        public static string GetLayerNameByTag(string tag) => Layers.TryGetValue(tag ?? string.Empty, out var spec) ? spec.Name : null;

        /// <summary>
        /// Makes the tag's layer exist in the transaction's database and returns its name.
        /// </summary>
        public static string EnsureLayerExist(Transaction trans, string tag)
        {
            if (!Layers.TryGetValue(tag ?? string.Empty, out var spec))
                throw new ArgumentException("未知的图层标签: " + tag, nameof(tag));
            var db = HostApplicationServices.WorkingDatabase;
            var table = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!table.Has(spec.Name))
            {
                table.UpgradeOpen();
                var record = new LayerTableRecord
                {
                    Name = spec.Name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, spec.ColorIndex)
                };
                table.Add(record);
                trans.AddNewlyCreatedDBObject(record, true);
            }
            return spec.Name;
        }
    }
}
