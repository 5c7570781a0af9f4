/*
 * Aligns single-line DBText objects in two phases. Prepare reads the reference and the selected
 * texts inside a transaction it never commits, and sets aside unsupported or incompatible objects
 * with a reason. It passes the readable texts' bounds to the planner and returns a preview that
 * carries snapshots, the frame and the plan. Apply checks the preview against the live drawing,
 * moves each text that needs it along the frame's X axis, and verifies everything again. It
 * commits only if every check passes, so any exception leaves the transaction to abort on
 * disposal. Both phases require no outer transaction and the target database to be the host's
 * working database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Text.Alignment.Calculation;
using Alrato.CAD.Kit.Text.Alignment.Models;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Text.Alignment.Services;

public sealed class TextAlignmentService
{
    /// <summary>
    /// Validation runs before any transaction opens, so bad arguments or a cancelled token never
    /// touch the drawing.
    /// </summary>
    public TextAlignmentPreview Prepare(Database database, ObjectId referenceId, IEnumerable<ObjectId> selectedIds, TextAlignmentOptions options, CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (selectedIds == null) throw new ArgumentNullException("selectedIds");
        TextAlignmentPlanner.ValidateOptions(options);
        cancellationToken.ThrowIfCancellationRequested();
        if (!ValidId(database, referenceId)) throw new ArgumentException("参考文字无效或不属于当前数据库。", "referenceId");
        using (Transaction tr = database.TransactionManager.StartTransaction())
        {
            ObjectId spaceId = database.CurrentSpaceId;
            DBObject refObj = tr.GetObject(referenceId, OpenMode.ForRead);
            string? refReason = Unsupported(refObj, tr, spaceId);
            if (refReason != null) throw new InvalidOperationException("参考文字不能使用：" + refReason);
            DBText refText = (DBText)refObj;
            EnsureFonts(refText, tr, database);
            // Seeded with the reference style, so EnsureFonts runs once per distinct text style
            // rather than once per text.
            HashSet<ObjectId> checkedStyles = new HashSet<ObjectId> { refText.TextStyleId };
            TextAlignmentFrame refFrame = new TextAlignmentFrame(refText);
            TextAlignmentBounds refBounds = refFrame.ReadBounds(refText, database);
            TextAlignmentCadSnapshot refSnap = TextAlignmentCadSnapshot.Read(refText, tr);
            // Handle strings serve as plan keys and as keys into the ordinal snapshot dictionary.
            TextAlignmentInput refInput = new TextAlignmentInput(referenceId.Handle.ToString(), refBounds);
            List<TextAlignmentInput> targets = new List<TextAlignmentInput>();
            Dictionary<string, TextAlignmentCadSnapshot> snaps = new Dictionary<string, TextAlignmentCadSnapshot>(StringComparer.Ordinal);
            List<TextAlignmentSkipped> skipped = new List<TextAlignmentSkipped>();
            HashSet<ObjectId> seen = new();
            bool referenceWasSelected = false;
            foreach (ObjectId id in selectedIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Duplicate ids are dropped silently, and only the first occurrence is processed.
                if (!seen.Add(id)) continue;
                // A selected reference is excluded from the targets, but the preview records that
                // it was selected.
                if (id == referenceId) { referenceWasSelected = true; continue; }
                // Invalid ids are recorded under a fixed label rather than a handle.
                if (!ValidId(database, id)) { skipped.Add(new TextAlignmentSkipped("无效对象", "对象已删除、无效或不属于当前数据库。")); continue; }
                string key = id.Handle.ToString();
                DBObject item = tr.GetObject(id, OpenMode.ForRead);
                string? reason = Unsupported(item, tr, spaceId);
                // The cast is safe here because Unsupported returns a reason for anything that is
                // not a plain DBText.
                if (reason == null) reason = refFrame.Incompatibility((DBText)item, options.PositionTolerance);
                if (reason != null) { skipped.Add(new TextAlignmentSkipped(key, reason)); TextAlignmentService.DebugLog("skip key=" + key + ": " + reason); continue; }
                DBText text = (DBText)item;
                if (checkedStyles.Add(text.TextStyleId)) EnsureFonts(text, tr, database);
                TextAlignmentService.DebugLog($"read key={key}; position={text.Position}; alignment={text.HorizontalMode}/{text.VerticalMode}");
                TextAlignmentBounds bounds = refFrame.ReadBounds(text, database);
                targets.Add(new TextAlignmentInput(key, bounds));
                // Add throws on a repeated key, and the seen check keeps ids distinct.
                snaps.Add(key, TextAlignmentCadSnapshot.Read(text, tr));
            }
            TextAlignmentPlan plan = TextAlignmentPlanner.CreatePlan(refInput, targets, options, cancellationToken);
            foreach (TextAlignmentChange c in plan.Changes) TextAlignmentService.DebugLog($"plan key={c.Key}; before={c.Before}; after={c.After}; dx={c.DeltaX:R}; mode={options.Mode}");
            TextAlignmentService.DebugLog($"prepared reference={refInput.Key}; changed={plan.ChangedCount}; skipped={skipped.Count}");
            // Nothing was written, and the transaction is disposed without Commit, so it aborts.
            return new TextAlignmentPreview(database, spaceId, refFrame, refSnap, plan, snaps, skipped, referenceWasSelected);
        }
    }

    public TextAlignmentApplyResult Apply(Database database, TextAlignmentPreview preview, CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (preview == null) throw new ArgumentNullException("preview");
        // Database identity is compared by native pointer, and a change of current space also
        // invalidates the preview.
        if (database.UnmanagedObject != preview.DatabaseIdentity || database.CurrentSpaceId != preview.SpaceId) throw new InvalidOperationException("数据库或当前空间已改变，请重新预检。");
        cancellationToken.ThrowIfCancellationRequested();
        // Undo recording is only demanded when something will be written, because an all-unchanged
        // plan never commits.
        if (preview.Plan.ChangedCount > 0 && !database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录，无法保证失败回滚和一次撤销；请先启用撤销记录。");
        using (Transaction tr = database.TransactionManager.StartTransaction())
        {
            try
            {
                // Every object is checked against its planned before-bounds with zero displacement
                // before anything is modified, so a stale preview fails without partial edits.
                Verify(database, tr, preview, preview.Reference, preview.Plan.Reference.Bounds, new Vector3d());
                foreach (TextAlignmentChange c in preview.Plan.Changes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Verify(database, tr, preview, preview.Snapshots[c.Key], c.Before, new Vector3d());
                }
                foreach (TextAlignmentChange c in preview.Plan.Changes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!c.RequiresWrite) continue;
                    TextAlignmentCadSnapshot snap = preview.Snapshots[c.Key];
                    DBText text = (DBText)tr.GetObject(snap.Id, OpenMode.ForRead);
                    // The object is opened for read first and upgraded only for texts that
                    // actually move.
                    text.UpgradeOpen();
                    cancellationToken.ThrowIfCancellationRequested();
                    // The text is re-verified after the upgrade, since its state must still match
                    // the snapshot just before the write.
                    Verify(database, tr, preview, snap, c.Before, new Vector3d());
                    TextAlignmentService.DebugLog($"apply key={c.Key}; dx={c.DeltaX:R}");
                    // Offset equals the frame X axis times DeltaX. For example, an axis of (1,0,0)
                    // and a DeltaX of 2.5 move the text by (2.5,0,0).
                    text.TransformBy(Matrix3d.Displacement(preview.Frame.XAxis * c.DeltaX));
                    // Align and Fit texts need AdjustAlignment after the move.
                    if (text.HorizontalMode == TextHorizontalMode.TextAlign || text.HorizontalMode == TextHorizontalMode.TextFit) text.AdjustAlignment(database);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The snapshot is now expected at the original state plus this displacement,
                    // and the bounds must equal the planned after-bounds.
                    Verify(database, tr, preview, snap, c.After, preview.Frame.XAxis * c.DeltaX);
                }
                // A final pass rechecks the reference and every change after all writes, so the
                // whole batch is confirmed together before committing.
                Verify(database, tr, preview, preview.Reference, preview.Plan.Reference.Bounds, new Vector3d());
                foreach (TextAlignmentChange c in preview.Plan.Changes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Verify(database, tr, preview, preview.Snapshots[c.Key], c.After, preview.Frame.XAxis * c.DeltaX);
                }
                cancellationToken.ThrowIfCancellationRequested();
                VerifyContext(database, preview.SpaceId);
                // Unchanged count is total changes minus written ones. For example, 5 changes with
                // ChangedCount 3 give 3 changed and 2 unchanged.
                TextAlignmentApplyResult result = new TextAlignmentApplyResult(preview.Plan.ChangedCount, preview.Plan.Changes.Count - preview.Plan.ChangedCount);
                TextAlignmentService.DebugLog($"validated; committing changed={preview.Plan.ChangedCount}");
                // Without a commit, disposal aborts the untouched transaction.
                if (preview.Plan.ChangedCount > 0) tr.Commit();
                return result;
            }
            catch (System.Exception e) { TextAlignmentService.DebugLog($"apply failed; transaction will abort: {e}"); throw; }
        }
    }

    /// <summary>
    /// Validity, object type and snapshot match (allowing the given displacement) are checked
    /// first. Then space and working database, and finally the measured bounds against the expected
    /// bounds within the plan's position tolerance.
    /// </summary>
    private static void Verify(Database database, Transaction transaction, TextAlignmentPreview preview, TextAlignmentCadSnapshot snapshot, TextAlignmentBounds expectedBounds, Vector3d displacement)
    {
        if (!ValidId(database, snapshot.Id)) throw new InvalidOperationException("预览中的对象已失效；整批回滚，请重新预检。");
        DBObject obj = transaction.GetObject(snapshot.Id, OpenMode.ForRead);
        if (Unsupported(obj, transaction, preview.SpaceId) != null || !(obj is DBText) || !snapshot.Matches((DBText)obj, transaction, displacement, preview.Plan.Options.PositionTolerance))
            throw new InvalidOperationException($"对象 {snapshot.Id.Handle} 的位置、属性或样式已改变；整批回滚，请重新预检。");
        VerifyContext(database, preview.SpaceId);
        if (!TextAlignmentFrame.BoundsEqual(preview.Frame.ReadBounds((DBText)obj, database), expectedBounds, preview.Plan.Options.PositionTolerance)) throw new InvalidOperationException($"对象 {snapshot.Id.Handle} 的实际文字框与计划不符；整批回滚。");
    }

    /// <summary>
    /// Returns a skip reason, or null when the text is usable. The type check comes first so that
    /// every later check can use the DBText safely.
    /// </summary>
    private static string? Unsupported(DBObject item, Transaction transaction, ObjectId spaceId)
    {
        DBText? text = item as DBText;
        // The exact runtime type and RX class name are both required, so subclasses of DBText such
        // as attribute objects are rejected.
        if (text == null || item.GetType() != typeof(DBText) || item.GetRXClass().Name != RXObject.GetClass(typeof(DBText)).Name) return "仅支持原生普通 DBText，不处理属性、派生或其他对象。";
        if (text.OwnerId != spaceId) return "对象不是当前空间的顶层文字。";
        // Text with fields, or containing the field marker "%<", is excluded.
        if (text.HasFields || text.TextString.IndexOf("%<", System.StringComparison.Ordinal) >= 0) return "含字段的文字不参与对齐。";
        if (String.IsNullOrWhiteSpace(text.TextString)) return "空白文字没有可靠视觉边界。";
        if (text.Annotative == AnnotativeStates.True) return "注释性文字的多个表示不在首版范围内。";
        if (text.IsMirroredInX || text.IsMirroredInY) return "镜像文字的阅读方向不在首版范围内。";
        if (!text.Visible) return "不可见文字不参与视觉对齐。";
        // The layer and style records are opened for read in the caller's transaction.
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(text.LayerId, OpenMode.ForRead);
        if (layer.IsLocked) return "文字所在图层已锁定。";
        TextStyleTableRecord style = (TextStyleTableRecord)transaction.GetObject(text.TextStyleId, OpenMode.ForRead);
        if (style.IsVertical) return "竖排文字样式不在首版范围内。";
        return null;
    }

    private static void EnsureFonts(DBText text, Transaction transaction, Database database) => TextFontAvailability.Ensure(text.TextStyleId, transaction, database);

    /// <summary>
    /// The id must be non-null, valid, not erased, and belong to this exact database instance,
    /// compared by native pointer.
    /// </summary>
    private static bool ValidId(Database database, ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && id.Database.UnmanagedObject == database.UnmanagedObject;
    private static void EnsureDatabase(Database database)
    {
        if (database == null) throw new ArgumentNullException("database");
        // Each phase owns its transaction, so a caller's active transaction is refused.
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("对齐服务拥有自己的事务，不能嵌入已有事务。");
        RequireWorkingDatabase(database);
    }
    /// <summary>
    /// Called within every Verify and before commit, so a space or working-database switch
    /// mid-apply aborts the batch.
    /// </summary>
    private static void VerifyContext(Database database, ObjectId spaceId)
    {
        if (database.CurrentSpaceId != spaceId) throw new InvalidOperationException("当前空间已改变，请重新预检。");
        RequireWorkingDatabase(database);
    }
    private static void RequireWorkingDatabase(Database database)
    {
        Database? working = HostApplicationServices.WorkingDatabase;
        // Working-database identity is also compared by native pointer, and the tool never
        // switches it itself.
        if (working == null || !database.UnmanagedObject.Equals(working.UnmanagedObject)) throw new InvalidOperationException("文字测量要求指定数据库为宿主当前 WorkingDatabase；工具不会自动切换。");
    }

    /// <summary>
    /// Under Conditional("DEBUG"), calls and their interpolated arguments are removed from
    /// non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    internal static void DebugLog(string message) => Trace.WriteLine("[FsCadTextAlign] " + message);
}

/// <summary>
/// Immutable copy of a text style's font and geometry settings, compared by record value equality.
/// </summary>
internal sealed record TextAlignmentStyleSnapshot(string File, string BigFont, string Typeface, bool Bold, bool Italic, int CharacterSet, int PitchAndFamily, double Size, double Width, double Oblique, bool Vertical)
{
    internal static TextAlignmentStyleSnapshot Read(TextStyleTableRecord style)
    {
        // Font face, weight, slant, character set and pitch come from the style's font descriptor,
        // and file names, size, width, oblique and vertical come from the style itself.
        Autodesk.AutoCAD.GraphicsInterface.FontDescriptor f = style.Font;
        return new TextAlignmentStyleSnapshot(style.FileName, style.BigFontFileName, f.TypeFace, f.Bold, f.Italic, f.CharacterSet, f.PitchAndFamily, style.TextSize, style.XScale, style.ObliquingAngle, style.IsVertical);
    }
}
