/*
 * Reads, creates and edits notes stored as block references in a drawing's model and layout
 * spaces. Each public method opens its own transaction. Read methods turn each note into an entry
 * carrying a stamp and diagnostics. Create and Apply validate and freeze a draft, move it into
 * block-local coordinates, and have NoteEntityWriter build a new block definition. They then seal
 * that definition and store the seal with the note data. Verify re-reads the stored data and
 * recomputes the seal, and both writers call it before committing, so any mismatch aborts the
 * whole transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Models;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using static Alrato.CAD.Kit.Review.Annotations.Services.NoteCad;
using CadPoint = Autodesk.AutoCAD.Geometry.Point3d;
namespace Alrato.CAD.Kit.Review.Annotations.Services;

public sealed class NoteService
{
    /// <summary>
    /// Scans every layout-space block record, including model space, for note references. A note
    /// that fails to read is reported in diagnostics and skipped; it does not stop the scan.
    /// </summary>
    public IReadOnlyList<NoteEntry> Read(Database database, out IReadOnlyList<string> diagnostics,
        CancellationToken token = default)
    {
        List<NoteEntry> entries = [];
        List<string> messages = [];
        using var tr = database.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            var space = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (!space.IsLayout) continue;
            var layout = (Layout)tr.GetObject(space.LayoutId, OpenMode.ForRead);
            foreach (ObjectId itemId in space)
            {
                // Checked once per entity, so a cancel leaves the transaction uncommitted and
                // returns no partial list.
                token.ThrowIfCancellationRequested();
                if (tr.GetObject(itemId, OpenMode.ForRead) is not BlockReference block || !IsNote(block, tr)) continue;
                try
                {
                    var entry = ReadEntry(database, tr, block, layout.LayoutName);
                    entries.Add(entry);
                    // An entry that reads but carries a diagnostic is still returned, and its
                    // message is also listed here.
                    if (!entry.IntegrityValid) messages.Add(block.Handle + "：" + entry.Diagnostic);
                }
                catch (System.Exception ex)
                {
                    messages.Add(block.Handle + "：" + ex.Message);
                    Debug.WriteLine("[Alrato.CAD.Kit.Note][read] " + block.Handle + " " + ex);
                }
            }
        }
        diagnostics = messages.AsReadOnly();
        // Handles are hexadecimal strings, so they are parsed before sorting. For example "1A"
        // becomes 26 and sorts after "9", where a plain string sort would put it first.
        return [.. entries.OrderBy(x => System.Convert.ToUInt64(x.Handle, 16))];
    }

    /// <summary>
    /// Reads one note by handle. Require throws if the handle is not a top-level note in a layout
    /// space.
    /// </summary>
    public NoteEntry Read(Database database, string handle)
    {
        using var tr = database.TransactionManager.StartTransaction();
        var block = Require(database, tr, handle);
        var space = (BlockTableRecord)tr.GetObject(block.OwnerId, OpenMode.ForRead);
        var layout = (Layout)tr.GetObject(space.LayoutId, OpenMode.ForRead);
        return ReadEntry(database, tr, block, layout.LayoutName);
    }

    public string Create(Database database, ObjectId spaceId, NoteDraft draft, CancellationToken token = default)
    {
        RequireWrite(database);
        // Validation runs on the raw draft and again after freezing, so the geometry is checked
        // both before and after NoteCodec.Freeze.
        NoteGeometry.Validate(draft);
        var normalized = NoteCodec.Freeze(draft);
        NoteGeometry.Validate(normalized);
        using var tr = database.TransactionManager.StartTransaction();
        token.ThrowIfCancellationRequested();
        // The target must be a layout-space record of this same database; any other object or
        // another drawing's record is rejected.
        if (tr.GetObject(spaceId, OpenMode.ForWrite) is not BlockTableRecord space || !space.IsLayout
            || space.Database != database)
            throw new System.ArgumentException("目标必须为本图模型或布局空间。");
        Layer(database, tr, normalized.Options.Layer);
        Style(database, tr, normalized.Options.TextStyle);
        // The first boundary point becomes the insertion point. The displacement below maps that
        // point to the origin, so the definition stores geometry relative to it.
        CadPoint anchor = Point(normalized.Boundary[0]);
        var local = Transform(normalized, Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(anchor.GetVectorTo(CadPoint.Origin)),
            1, null, null);
        var record = NoteEntityWriter.Create(database, tr, local);
        var block = new BlockReference(anchor, record.ObjectId);
        block.SetDatabaseDefaults(database);
        block.Layer = normalized.Options.Layer;
        block.ColorIndex = normalized.Options.Color;
        space.AppendEntity(block);
        tr.AddNewlyCreatedDBObject(block, true);
        // Seal is passed false here, the same value Verify uses for hashes that start with "2:".
        Write(block, tr, local, Seal(record, tr, false));
        Verify(block, tr);
        // A cancel this late still discards everything, because the transaction is disposed
        // without a commit.
        token.ThrowIfCancellationRequested();
        // The handle is read before Commit, while the new reference is still in scope.
        string handle = block.Handle.ToString();
        tr.Commit();
        Debug.WriteLine($"[Alrato.CAD.Kit.Note][create committed] {handle} {normalized.Kind}");
        return handle;
    }

    /// <summary>
    /// Replaces a note's content in place and keeps its handle. This fails if the note changed
    /// after the entry was read, because the stamp no longer matches.
    /// </summary>
    public void Apply(Database database, NoteEntry expected, NoteDraft replacement, CancellationToken token = default)
    {
        RequireWrite(database);
        if (expected is null) throw new System.ArgumentNullException(nameof(expected));
        NoteGeometry.Validate(replacement);
        var normalized = NoteCodec.Freeze(replacement);
        NoteGeometry.Validate(normalized);
        using var tr = database.TransactionManager.StartTransaction();
        token.ThrowIfCancellationRequested();
        var block = Require(database, tr, expected.Handle);
        // The stamp comparison makes stale edits fail instead of overwriting newer changes.
        if (Stamp(database, block, tr) != expected.Stamp)
            throw new System.InvalidOperationException("批注或所在空间已改变，请刷新后重新编辑。");
        Verify(block, tr);
        if (!Supported(block)) throw new System.InvalidOperationException("当前只支持正向二维等比变换批注的编辑。");
        var layer = (LayerTableRecord)tr.GetObject(block.LayerId, OpenMode.ForRead);
        if (layer.IsLocked) throw new System.InvalidOperationException("批注在锁定图层中，不能编辑。");
        Layer(database, tr, normalized.Options.Layer);
        Style(database, tr, normalized.Options.TextStyle);
        var oldRecord = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        // The old definition may be erased only when this reference is its sole user. Otherwise
        // other references still depend on it.
        bool useOldRecord = oldRecord.GetBlockReferenceIds(true, true).Count == 1;
        // The inverse block transform maps world coordinates back to block-local ones. For
        // example, a reference scaled by 2 gets a scale argument of 0.5.
        var local = Transform(normalized, block.BlockTransform.Inverse(),
            1 / block.ScaleFactors.X, null, null);
        var record = NoteEntityWriter.Create(database, tr, local);
        block.UpgradeOpen();
        block.BlockTableRecord = record.ObjectId;
        block.Layer = normalized.Options.Layer;
        block.ColorIndex = normalized.Options.Color;
        Write(block, tr, local, Seal(record, tr, false));
        // The erase happens after the reference points at the new record, so the reference never
        // points at an erased definition.
        if (useOldRecord)
        {
            oldRecord.UpgradeOpen();
            oldRecord.Erase();
        }
        Verify(block, tr);
        token.ThrowIfCancellationRequested();
        tr.Commit();
        Debug.WriteLine($"[Alrato.CAD.Kit.Note][edit committed] {expected.Handle}");
    }

    /// <summary>
    /// Returns the world-space extents of the note's block reference.
    /// </summary>
    public Extents3d Extents(Database database, string handle)
    {
        using var tr = database.TransactionManager.StartTransaction();
        return Require(database, tr, handle).GeometricExtents;
    }

    static BlockReference Require(Database db, Transaction tr, string handle)
    {
        // A handle that resolves to a non-block object, or to a block that is not a note, gets the
        // same error message.
        var block = tr.GetObject(Resolve(db, handle), OpenMode.ForRead) as BlockReference
                    ?? throw new System.InvalidOperationException("所选对象不是本图的 Kit 批注。");
        if (!IsNote(block, tr)) throw new System.InvalidOperationException("所选对象不是本图的 Kit 批注。");
        if (tr.GetObject(block.OwnerId, OpenMode.ForRead) is not BlockTableRecord owner || !owner.IsLayout)
            throw new System.InvalidOperationException("只支持模型或布局顶层批注。");
        return block;
    }

    /// <summary>
    /// Builds an entry in world coordinates. Unsupported transforms, a locked layer and non-ACI
    /// colours each add a diagnostic, but only a failed Verify makes the entry non-editable.
    /// </summary>
    static NoteEntry ReadEntry(Database db, Transaction tr, BlockReference block, string layout)
    {
        string diagnostic = string.Empty;
        bool editable = true;
        var (payload, _) = NoteCad.Read(block, tr);
        var value = payload;
        try
        {
            Verify(block, tr);
            if (!Supported(block)) diagnostic = "镜像、非等比或倾斜变换可定位，暂不编辑。";
        }
        catch (System.Exception ex)
        {
            diagnostic = ex.Message;
            editable = false;
        }
        // The reference's colour is used only when it is an ACI index from 1 to 255. Values
        // outside that range fall back to the colour stored in the note data.
        int color = block.ColorIndex is >= 1 and <= 255 ? block.ColorIndex : value.Options.Color;
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        // The text style is taken from the first MText found in the definition, replacing the
        // stored style name.
        foreach (ObjectId id in definition)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is MText text)
            {
                var style = (TextStyleTableRecord)tr.GetObject(text.TextStyleId, OpenMode.ForRead);
                value = value with { Options = value.Options with { TextStyle = style.Name } };
                break;
            }
        }
        // Maps the local data back to world coordinates using the absolute X scale and the
        // reference's own layer and colour.
        value = Transform(value, block.BlockTransform, System.Math.Abs(block.ScaleFactors.X),
            block.Layer, color);
        var layerRecord = (LayerTableRecord)tr.GetObject(block.LayerId, OpenMode.ForRead);
        if (layerRecord.IsLocked) diagnostic += " 批注图层已锁定。";
        if (block.ColorIndex is not (>= 1 and <= 255))
            diagnostic += " 批注参照已改为真彩或随层颜色，当前编辑器只支持 ACI 色号。";
        var handle = block.Handle;
        // IntegrityValid is true only when no diagnostic text was collected.
        return new NoteEntry(handle.ToString(), layout, value, Stamp(db, block, tr),
            diagnostic.Length == 0, diagnostic, editable);
    }

    /// <summary>
    /// Throws unless the stored data validates and the seal recomputed over the current definition
    /// equals the stored hash. The Seal flag is false for hashes prefixed "2:" and true otherwise.
    /// </summary>
    static void Verify(BlockReference block, Transaction tr)
    {
        var (draft, hash) = NoteCad.Read(block, tr);
        NoteGeometry.Validate(draft);
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        if (Seal(definition, tr, !hash.StartsWith("2:", System.StringComparison.Ordinal)) != hash)
            throw new System.InvalidOperationException("批注内部结构已由外部操作改变，保留原对象并停止覆盖。");
    }
}
