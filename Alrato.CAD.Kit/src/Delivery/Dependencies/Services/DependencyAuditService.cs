/*
 * Builds a read-only dependency report for one Database. It first notes nested xref records from
 * the host xref graph. It then opens one transaction and makes two passes over a snapshot of block
 * table ids. The first pass indexes block insertions and raster images in the host's own records
 * by their target. The second emits one Dwg entry per xref record, and image entries come from the
 * image dictionary. The local Entry function reads that index, so it must only run after the first
 * pass.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Delivery.Dependencies.Calculation;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;

namespace Alrato.CAD.Kit.Delivery.Dependencies.Services;

/// <summary>只读依赖审计。正式入口在 Database 级宿主组合，不能由当前文档代表后台表格。</summary>
public sealed class DependencyAuditService
{
    /// <summary>
    /// Treats the database as named; callers with unnamed documents pass false to AnalyzeDrawing so
    /// relative paths are not resolved.
    /// </summary>
    public DependencyAuditReport Analyze(Database database, CancellationToken cancellationToken = default) => AnalyzeDrawing(database, true, cancellationToken);

    public DependencyAuditReport AnalyzeDrawing(Database database, bool isNamedDrawing, CancellationToken cancellationToken = default)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        cancellationToken.ThrowIfCancellationRequested();
        string fileName = database.Filename;
        // An unnamed drawing, or a name that yields no directory, leaves both values empty. That
        // makes IsNamedDrawing false and passes Resolve an empty drawing file.
        string drawingDirectory = isNamedDrawing ? DependencyPathRules.DrawingDirectory(fileName) : "";
        string drawingFile = drawingDirectory.Length > 0 ? fileName : "";
        var entries = new List<DependencyEntry>();
        var diagnostics = new List<string>();
        var references = new Dictionary<ObjectId, List<DependencyReference>>();
        var nestedExternalRecords = new HashSet<ObjectId>();
        // Only nested nodes with a block record are kept, and the graph is disposed before the
        // transaction starts.
        using (var graph = database.GetHostDwgXrefGraph(true))
        {
            for (int i = 0; i < graph.NumNodes; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                XrefGraphNode node = graph.GetXrefNode(i);
                if (node.IsNested && !node.BlockTableRecordId.IsNull) nestedExternalRecords.Add(node.BlockTableRecordId);
            }
        }
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // The snapshot lets both passes visit the same records.
        ObjectId[] ids = blockTable.Cast<ObjectId>().ToArray();
        foreach (ObjectId id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            // Skipping xref and dependent records means only entities in the host's own blocks and
            // layouts count as references.
            if (record.IsFromExternalReference || record.IsDependent) { continue; }
            foreach (ObjectId refId in record)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (refId.IsErased) { continue; }
                try
                {
                    DBObject obj = transaction.GetObject(refId, OpenMode.ForRead);
                    // Insertions key on their block record and images on their definition. Any
                    // other entity yields Null and is ignored. Ordinary local blocks are indexed
                    // too but never looked up.
                    ObjectId key = obj is BlockReference reference ? reference.BlockTableRecord :
                        obj is RasterImage image ? image.ImageDefId : ObjectId.Null;
                    if (key.IsNull) { continue; }
                    if (!references.TryGetValue(key, out List<DependencyReference>? list))
                        references.Add(key, list = []);
                    list.Add(new DependencyReference(refId.Handle.ToString(), id.Handle.ToString()));
                }
                catch (Autodesk.AutoCAD.Runtime.Exception error)
                {
                    // A failed open adds a report-level diagnostic, which makes IsComplete false,
                    // and scanning continues.
                    string message = "引用实体 " + refId.Handle.ToString() + ": " + error.ErrorStatus.ToString();
                    diagnostics.Add(message);
                    Debug.WriteLine("[Alrato.CAD.Kit.Dependencies] " + message);
                }
            }
        }
        foreach (ObjectId id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            // Unlike the first pass, dependent xref records are kept here, so nested xrefs also
            // get entries.
            if (!record.IsFromExternalReference) continue;
            string resolved = "";
            string diagnostic = "";
            try
            {
                // Only an already resolved xref gives a host path. Otherwise resolved stays empty
                // and Entry falls back to PathName.
                if (record.XrefStatus == XrefStatus.Resolved)
                {
                    Database xrefDatabase = record.GetXrefDatabase(false);
                    if (xrefDatabase != null) resolved = xrefDatabase.Filename;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception error)
            {
                diagnostic = "宿主已有解析路径读取失败：" + error.ErrorStatus.ToString();
            }
            // An entry is nested if the record is dependent or the graph listed it as nested.
            // IsOverlay is applied to the built entry.
            entries.Add(Entry(id, record.Name, DependencyKind.Dwg, record.PathName, resolved, record.XrefStatus.ToString(), record.IsDependent || nestedExternalRecords.Contains(id), false, diagnostic) with { IsOverlay = record.IsFromOverlayReference });
        }
        ObjectId imageDictionary = RasterImageDef.GetImageDictionary(database);
        if (!imageDictionary.IsNull)
        {
            var dictionary = (DBDictionary)transaction.GetObject(imageDictionary, OpenMode.ForRead);
            foreach (DBDictionaryEntry pair in dictionary)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Values that are not image definitions are skipped without a diagnostic.
                    if (transaction.GetObject(pair.Value, OpenMode.ForRead) is not RasterImageDef definition) continue;
                    entries.Add(Entry(pair.Value, pair.Key, DependencyKind.Image, definition.SourceFileName, definition.ActiveFileName, definition.IsLoaded ? "Loaded" : "Unloaded", false, definition.IsEmbedded, ""));
                }
                catch (Autodesk.AutoCAD.Runtime.Exception error)
                {
                    // An unreadable definition still yields an entry with empty paths, state
                    // Unknown and a diagnostic that makes the report incomplete.
                    entries.Add(Entry(pair.Value, pair.Key, DependencyKind.Image, "", "", "Unknown", false, false, "图像定义读取失败：" + error.ErrorStatus.ToString()));
                }
            }
        }
        Debug.WriteLine($"[Alrato.CAD.Kit.Dependencies] read entries={entries.Count}; errors={diagnostics.Count}; recursive=false");
        // The report keeps Database.Filename even when unnamed; IsNamedDrawing records whether a
        // drawing directory was derived.
        var report = new DependencyAuditReport(fileName, Array.AsReadOnly(entries.ToArray()), Array.AsReadOnly(diagnostics.ToArray())) {
            IsNamedDrawing = drawingFile.Length > 0
        };
        return report;

        // Embedded images get Embedded evidence without touching the disk. Otherwise an absolute
        // host path wins: resolved C:\x\a.dwg is normalised and probed, and the stored path is
        // ignored. An empty resolved path sends the stored path through Resolve instead. Path
        // errors become NotChecked evidence rather than aborting the audit.
        DependencyEntry Entry(ObjectId id, string name, DependencyKind kind, string stored, string resolved, string state, bool isNested, bool embedded, string diagnostic)
        {
            DependencyFileEvidence evidence;
            if (embedded) evidence = new DependencyFileEvidence("", DependencyFileStatus.Embedded, 0, 0, "嵌入图像，无需外部文件。");
            else
            {
                try
                {
                    string candidate = DependencyPathRules.IsAbsolute(resolved) ? Path.GetFullPath(resolved) : DependencyPathRules.Resolve(stored, drawingFile);
                    evidence = DependencyFileProbe.Check(candidate);
                }
                catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException)
                {
                    evidence = new DependencyFileEvidence("", DependencyFileStatus.NotChecked, 0, 0, error.Message);
                }
            }
            if (evidence.Status != DependencyFileStatus.Found && evidence.Status != DependencyFileStatus.Embedded)
                Debug.WriteLine($"[Alrato.CAD.Kit.Dependencies] key={id.Handle}; declared={stored}; host={state}; file={evidence.Status}; reason={evidence.Reason}");
            // The id is an xref record or image definition id, matching the first pass's keys; ids
            // with no references get an empty array.
            return new DependencyEntry(id.Handle.ToString(), name, kind, stored, drawingDirectory, resolved, state, isNested, embedded, Array.AsReadOnly(references.TryGetValue(id, out List<DependencyReference>? list) ? list.ToArray() : Array.Empty<DependencyReference>()), evidence, diagnostic);
        }
    }
}
