/*
 * Reads every dimension style of the active AutoCAD document into CadDimStyleItem records, and
 * also offers a fixed fallback list. Reading happens inside one read-only transaction. Styles with
 * blank names are skipped, and an annotative flag that cannot be read counts as false. A missing
 * document gives an empty list, while any other failure is logged and rethrown as
 * InvalidOperationException.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.UI.CAD.DimStyles;

/// <summary>从 AutoCAD DIMSTYLE 符号表读取标注样式快照。</summary>
public sealed class CadDimStyleSnapshotProvider : ICadDimStyleSnapshotProvider
{
    public static CadDimStyleSnapshotProvider Default { get; } = new();

    public IReadOnlyList<CadDimStyleItem> GetDimStyles()
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null || doc.Database is null)
                return Array.Empty<CadDimStyleItem>();

            var db = doc.Database;
            var items = new List<CadDimStyleItem>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dimStyleTable = tr.GetObject(db.DimStyleTableId, OpenMode.ForRead) as DimStyleTable;
                if (dimStyleTable is not null)
                {
                    foreach (ObjectId id in dimStyleTable)
                    {
                        var record = tr.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord;
                        if (record is not null)
                        {
                            var name = record.Name;
                            if (string.IsNullOrWhiteSpace(name))
                                continue;

                            var isAnnotative = false;
                            try
                            {
                                // Annotative is read inside its own try, so a style whose flag
                                // cannot be read is still listed.
                                isAnnotative = record.Annotative == AnnotativeStates.True;
                            }
                            catch (System.Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine(ex);
                            }

                            // The values taken are DIMSCALE, DIMTXT and DIMASZ in that order,
                            // followed by the annotative flag. isMissing is false because the
                            // style exists in the table.
                            items.Add(new CadDimStyleItem(
                                name,
                                record.Dimscale,
                                record.Dimtxt,
                                record.Dimasz,
                                isAnnotative,
                                isMissing: false));
                        }
                    }
                }

                // Committing ends the read transaction normally instead of letting the using block
                // abort it.
                tr.Commit();
                return items;
            }
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[CadDimStyleSnapshotProvider] 读取标注样式失败: {ex.Message}");
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException("读取 CAD 目录失败。", ex);
        }
    }

    /// <summary>
    /// Uses the same argument order as the constructor call above; for example, ISO-25 has scale
    /// 1.0, text 2.5 and arrows 2.5. Of the four entries built here, only the last is annotative,
    /// and none is marked missing.
    /// </summary>
    public static IReadOnlyList<CadDimStyleItem> CreateFallbackDimStyles()
        =>
        [
            CadDimStyleItem.Standard,
            new CadDimStyleItem("ISO-25", 1.0, 2.5, 2.5, false, false),
            new CadDimStyleItem("ARCH-100 (1:100)", 100.0, 2.5, 2.0, false, false),
            new CadDimStyleItem("DETAIL-50 (1:50)", 50.0, 2.5, 2.0, false, false),
            new CadDimStyleItem("ANNOTATIVE (注释性)", 1.0, 2.5, 2.5, true, false),
        ];
}
