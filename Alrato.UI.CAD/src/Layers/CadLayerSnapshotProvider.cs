/*
 * Reads the layer table of the active AutoCAD drawing into a sorted, read-only list of
 * CadLayerItem values. A nonzero document token limits the read to the drawing whose unmanaged
 * pointer matches it; a zero token reads whichever drawing is active. All reads run in one
 * transaction, and any failure is thrown again wrapped in an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.Layers;

public sealed class CadLayerSnapshotProvider : ICadLayerSnapshotProvider
{
    /// <summary>
    /// Shared instance used by the combo box when no provider is set.
    /// </summary>
    public static CadLayerSnapshotProvider Default { get; } = new();

    /// <summary>
    /// 获取当前激活 CAD 图纸的图层快照。
    /// </summary>
    public IReadOnlyList<CadLayerItem> GetLayersSnapshot(nint documentToken = 0)
    {
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Database == null)
                return Array.Empty<CadLayerItem>();

            nint currentToken = doc.UnmanagedObject;
            // Zero means no filter; a nonzero token for a different drawing yields an empty list
            // instead of reading the wrong drawing.
            if (documentToken != IntPtr.Zero && documentToken != currentToken)
                return Array.Empty<CadLayerItem>();

            Database db = doc.Database;
            var items = new List<CadLayerItem>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Objects are opened for read only, and table entries that do not open as layer
                // records are skipped.
                if (tr.GetObject(db.LayerTableId, OpenMode.ForRead) is LayerTable layerTable)
                {
                    foreach (ObjectId id in layerTable)
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is not LayerTableRecord layer)
                            continue;

                        string name = layer.Name;
                        var color = CadColorValue.FromCadColor(layer.Color);

                        bool isOff = layer.IsOff;
                        bool isFrozen = layer.IsFrozen;
                        bool isLocked = layer.IsLocked;
                        bool isPlottable = layer.IsPlottable;
                        // Default used when the layer has no linetype id, or when the id does not
                        // open as a linetype record.
                        string linetypeName = "Continuous";
                        if (!layer.LinetypeObjectId.IsNull)
                        {
                            if (tr.GetObject(layer.LinetypeObjectId, OpenMode.ForRead) is LinetypeTableRecord ltr)
                            {
                                linetypeName = ltr.Name ?? "Continuous";
                            }
                        }

                        // Each item carries the token of the drawing it came from, and IsMissing
                        // is false for every item read here.
                        items.Add(new CadLayerItem(name, color, isOff, isFrozen, isLocked, isPlottable, linetypeName, currentToken, false));
                    }
                }
                // After the commit, the sort below gives layer "0" an empty key so it comes first,
                // and the rest are ordered without regard to case, so "b", "0", "A" becomes "0",
                // "A", "b".
                tr.Commit();
            }

            // "0" 图层排在最前面
            return items
                .OrderBy(l => l.Name == "0" ? string.Empty : l.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
        }
        catch (Exception ex)
        {
            // 将异常包装后向上抛出
            throw new InvalidOperationException("读取图层目录失败。", ex);
        }
    }
}
