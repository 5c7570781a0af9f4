/*
 * Numbers selected single-line texts in two phases that share a preview object. Prepare opens each
 * selected object read-only in its own transaction and filters out ineligible ones. It snapshots
 * the rest keyed by handle, converts their anchors to UCS and hands them to TextSequencePlanner.
 * Apply takes that preview, re-reads every planned text and compares it with its snapshot, then
 * writes only the changed strings, re-verifies them and commits once. Any mismatch throws before
 * Commit, so disposing the uncommitted transaction discards every write. Both phases require that
 * no outer transaction is active.
 */
using System.Diagnostics;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Text.Sequence.Calculation;
using Alrato.CAD.Kit.Text.Sequence.Models;

namespace Alrato.CAD.Kit.Text.Sequence.Services;

/// <summary>
/// Reads selected Texts in UCS coordinates, computes an in-memory plan,
/// and writes only the changed strings after the complete plan has been verified.
/// The caller must not have an active transaction.
/// </summary>
public sealed class TextSequenceService
{
    /// <summary>
    /// Builds a read-only preview. Non-Text, locked, field-bearing,
    /// erased or foreign objects are skipped; valid Texts are not modified.
    /// </summary>
    public TextSequencePreview Prepare(
        Database database,
        IEnumerable<ObjectId> selectedIds,
        Matrix3d userCoordinateSystem,
        TextSequenceOptions options,
        CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        if (options is null) throw new ArgumentNullException(nameof(options));
        options.Validate();

        // Snapshot anchors are in world coordinates, so the inverse of the UCS matrix maps them
        // into the user frame that the planner receives.
        var worldToUcs = userCoordinateSystem.Inverse();
        var snapshots = new Dictionary<string, TextSequenceCadSnapshot>(StringComparer.Ordinal);
        var skipped = new List<TextSequenceSkipped>();
        var inputs = new List<TextSequenceInput>();
        var seen = new HashSet<ObjectId>();
        var spaceId = database.CurrentSpaceId;

        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var objectId in selectedIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A duplicate id in the selection is processed only once; a repeat would otherwise
            // make snapshots.Add throw on the same key.
            if (!seen.Add(objectId)) continue;
            var key = objectId.ToString();
            try
            {
                if (objectId.IsNull || !objectId.IsValid || objectId.IsErased ||
                    objectId.Database != database)
                {
                    Skip(skipped, key, "对象无效、已删除或属于其他数据库");
                    continue;
                }

                // Once the id is known to be valid, the key switches from the id text to the
                // handle as 16 uppercase hex digits, e.g. handle 0x2A1 becomes 00000000000002A1.
                key = objectId.Handle.Value.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
                var selected = transaction.GetObject(objectId, OpenMode.ForRead);
                if (selected is AttributeReference or AttributeDefinition)
                {
                    Skip(skipped, key, "属性不参与普通文字编号");
                    continue;
                }
                // This is an exact type check rather than "is", so subclasses of DBText are
                // skipped as well.
                if (selected.GetType() != typeof(DBText))
                {
                    Skip(skipped, key, "仅支持顶层普通 DBText：" + selected.GetType().Name);
                    continue;
                }

                var text = (DBText)selected;
                var rejectionReason = GetRejectionReason(text, transaction, spaceId);
                if (rejectionReason is not null)
                {
                    Skip(skipped, key, rejectionReason);
                    continue;
                }

                var snapshot = TextSequenceCadSnapshot.Read(text);
                var ucsAnchor = snapshot.Anchor.TransformBy(worldToUcs);
                snapshots.Add(key, snapshot);
                inputs.Add(new TextSequenceInput(
                    key, ucsAnchor.X, ucsAnchor.Y, ucsAnchor.Z, snapshot.Text));
                Trace($"read {key}: UCS=({ucsAnchor.X:R},{ucsAnchor.Y:R},{ucsAnchor.Z:R}), defaultAlignment={snapshot.IsDefaultAlignment}");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                Skip(skipped, key, "读取失败：" + exception.ErrorStatus.ToString());
                Trace($"read failed {key}: {exception}");
            }
        }

        // The read transaction is never committed, so Prepare leaves the database as it found it.
        cancellationToken.ThrowIfCancellationRequested();
        var plan = TextSequencePlanner.Build(inputs, options);
        Trace($"prepared eligible={plan.Changes.Count}, changed={plan.ChangedCount}, skipped={skipped.Count}");
        return new TextSequencePreview(database, spaceId, plan, snapshots, skipped);
    }

    /// <summary>
    /// Reopens the current objects to verify their original semantic values,
    /// writes every changed string, verifies the written strings and commits all
    /// changes in one AutoCAD transaction.
    /// </summary>
    public TextSequenceApplyResult Apply(
        Database database,
        TextSequencePreview preview,
        CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // The preview's snapshot ids and owner checks are tied to one database and one space, so
        // they would not hold anywhere else.
        if (!ReferenceEquals(database, preview.Database) ||
            database.CurrentSpaceId != preview.SpaceId)
            throw new InvalidOperationException("数据库或当前空间已改变，请重新执行编号预检。");
        var plan = preview.Plan;
        // A plan with nothing to change may run without undo recording because it writes nothing.
        if (plan.ChangedCount > 0 && !database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，不能执行文字编号；本次未写入。");

        using var transaction = database.TransactionManager.StartTransaction();
        // This first pass verifies every planned text, including unchanged ones, before any write,
        // so a stale object stops the run with nothing modified.
        foreach (var change in plan.Changes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            OpenVerifiedText(transaction, preview, change.Key, OpenMode.ForRead);
        }

        foreach (var change in plan.Changes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!change.RequiresWrite) continue;
            // Only texts whose string actually changes are reopened for write, and each one is
            // checked against its snapshot again at that point.
            var text = OpenVerifiedText(transaction, preview, change.Key, OpenMode.ForWrite);
            cancellationToken.ThrowIfCancellationRequested();
            EnsurePreviewSpace(database, preview.SpaceId);
            Trace($"applying {change.Key}: index={change.Index}, old={change.OriginalText}, new={change.NewText}");
            text.TextString = change.NewText;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // With zero changes the transaction is disposed without Commit, and the result counts
        // every planned text as unchanged.
        if (plan.ChangedCount > 0)
        {
            foreach (var change in plan.Changes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var written = (DBText)transaction.GetObject(
                    preview.Snapshots[change.Key].Id, OpenMode.ForRead);
                // After writing, each text must still pass the eligibility rules and hold exactly
                // the planned string. Otherwise, throwing here abandons the uncommitted
                // transaction and all of its writes.
                if (GetRejectionReason(written, transaction, preview.SpaceId) is not null ||
                    !string.Equals(written.TextString, change.NewText, StringComparison.Ordinal))
                    throw new InvalidOperationException("对象 " + change.Key + " 的编号或写入资格与预览不一致；本次未提交修改。");
            }
            cancellationToken.ThrowIfCancellationRequested();
            EnsurePreviewSpace(database, preview.SpaceId);
            transaction.Commit();
        }
        Trace($"completed changed={plan.ChangedCount}");
        return new TextSequenceApplyResult(plan.ChangedCount, plan.Changes.Count - plan.ChangedCount);
    }

    private static DBText OpenVerifiedText(
        Transaction transaction,
        TextSequencePreview preview,
        string key,
        OpenMode mode)
    {
        var expected = preview.Snapshots[key];
        var opened = transaction.GetObject(expected.Id, mode) as DBText;
        // A fresh snapshot of the opened object must equal the one taken in Prepare, so an edit to
        // its anchor or string since then fails here.
        if (opened is null || opened.GetType() != typeof(DBText) ||
            GetRejectionReason(opened, transaction, preview.SpaceId) is not null ||
            TextSequenceCadSnapshot.Read(opened) != expected)
            throw new InvalidOperationException("对象 " + key + " 已改变或不可写，请重新预检；本次未提交修改。");
        return opened;
    }

    private static void EnsurePreviewSpace(Database database, ObjectId spaceId)
    {
        if (database.CurrentSpaceId != spaceId)
            throw new InvalidOperationException("当前空间已改变，请重新执行编号预检；本次未提交修改。");
    }

    /// <summary>
    /// Returns null when the text is eligible, or else a reason. Prepare, the pre-write check and
    /// the post-write check all use it, so they apply the same rules: owned directly by the preview
    /// space, no field, and a layer that is not locked.
    /// </summary>
    private static string? GetRejectionReason(DBText text, Transaction transaction, ObjectId spaceId)
    {
        if (text.OwnerId != spaceId) return "对象不是当前空间的顶层文字";
        // A literal "%<" in the string is treated like a field even when HasFields is false.
        if (text.HasFields || text.TextString.IndexOf("%<", StringComparison.Ordinal) >= 0)
            return "含字段的文字保持原值";
        var layer = (LayerTableRecord)transaction.GetObject(text.LayerId, OpenMode.ForRead);
        return layer.IsLocked ? "文字所在图层已锁定" : null;
    }

    private static void EnsureDatabase(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // The service commits or discards its own transaction as a unit, and inside an outer
        // transaction that outcome would not be final.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("编号服务拥有自己的事务，请在没有外层事务的命令上下文调用。");
    }

    private static void Skip(ICollection<TextSequenceSkipped> skipped, string key, string reason)
    {
        skipped.Add(new TextSequenceSkipped(key, reason));
        Trace("skip " + key + ": " + reason);
    }

    /// <summary>
    /// Because the method is conditional on DEBUG, its calls and their interpolated message
    /// arguments are dropped from release builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message)
        => Debug.WriteLine("[Alrato.CAD.Kit.Text.Sequence] " + message);
}
