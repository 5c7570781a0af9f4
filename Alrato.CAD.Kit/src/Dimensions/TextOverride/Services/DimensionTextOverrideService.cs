/*
 * Audits selected dimensions for text overrides in a read-only transaction, then resets only the
 * approved ones in a separate write transaction. Analyze keys each distinct object by its hex
 * handle and builds a report item for it. For each supported dimension it also stores a binding
 * that snapshots the original text, the layer lock and the CAD state. Apply rebuilds a plan from
 * the preview and approved keys. It re-verifies every binding before and after writing and commits
 * only if nothing has drifted. Both entry points refuse to run inside an outer transaction, and
 * they poll the cancellation token and the host user break between steps.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Services;

/// <summary>覆盖文字检查只读；复位只清除用户通过覆盖文字写入的文字值。</summary>
public sealed class DimensionTextOverrideService
{
    /// <summary>
    /// AutoCAD exceptions with this status are excluded from IsObjectReadError. They leave Analyze
    /// instead of becoming ReadFailed items.
    /// </summary>
    private const int PropagatedErrorStatus = 180;

    /// <summary>
    /// The transaction is disposed without Commit, so nothing is written. The report gets one item
    /// per distinct id, in input order, but bindings are added only for Supported items, so only
    /// those can be reset later.
    /// </summary>
    public DimensionTextPreview Analyze(
        Database database, IEnumerable<ObjectId> selectedIds, CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        CheckCancellation(cancellationToken);
        var currentSpace = database.CurrentSpaceId;
        var items = new List<DimensionTextAuditItem>();
        var bindings = new Dictionary<string, DimensionTextBinding>(StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartTransaction();
        // Distinct collapses repeated ids so each object yields one item and bindings.Add never
        // sees a repeated handle key.
        foreach (var id in selectedIds.Distinct())
        {
            CheckCancellation(cancellationToken);
            // This placeholder is used until the handle is known, numbered by position: the third
            // item gets "invalid:3". Hex handle keys contain no colon, so the two kinds cannot
            // collide.
            string key = "invalid:" + (items.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string? original = null;
            var originalAvailable = false;
            double? measurement = null, scale = null;
            int? decimals = null;
            try
            {
                if (!IsLiveId(database, id))
                {
                    Unsupported("对象无效、已删除或属于其他数据库。");
                    continue;
                }

                // The handle is written in uppercase hex, so handle 255 becomes "FF". Keys are
                // later compared ordinally and case-sensitively.
                key = id.Handle.Value.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
                if (transaction.GetObject(id, OpenMode.ForRead) is not Dimension dimension)
                {
                    Unsupported("不是尺寸标注。");
                    continue;
                }

                // The text is read before the rejection check so rejected items still report it.
                // originalAvailable tells catch and Unsupported whether this point was reached.
                original = dimension.DimensionText;
                originalAvailable = true;
                var rejection = GetRejection(dimension, currentSpace);
                if (rejection is not null)
                {
                    Unsupported(rejection);
                    continue;
                }

                // This snapshot is stored in the binding and later compared with != in
                // VerifyDimension to detect any change in state.
                var cadState = DimensionTextCadState.Read(dimension, transaction);
                measurement = cadState.Measurement;
                scale = cadState.LinearScaleFactor;
                decimals = cadState.DecimalPlaces;
                var layer = (LayerTableRecord)transaction.GetObject(dimension.LayerId, OpenMode.ForRead);
                // A locked layer does not reject the item. The lock flag goes into both the item
                // and the binding, and Apply requires it to be unchanged.
                string? lockedNote = layer.IsLocked ? "图层已锁定，只读报告并保留覆盖。" : null;
                var item = new DimensionTextAuditItem(
                    key, original, true, DimensionTextOverrideClassifier.Classify(original),
                    measurement, scale, decimals, DimensionTextReadStatus.Supported, layer.IsLocked, lockedNote);
                items.Add(item);
                bindings.Add(key, new DimensionTextBinding(id, original, layer.IsLocked, cadState));
                Trace($"read key={key} kind={item.Kind} locked={item.IsLocked} raw={DimensionTextOverrideClassifier.DisplayOriginal(original)} measurement={measurement:R} resettable={item.CanReset}");
            }
            catch (Exception ex) when (IsObjectReadError(ex))
            {
                // A read error yields a ReadFailed item with no binding, so Apply can never target
                // it. Other exceptions, including cancellation, leave the loop and dispose the
                // transaction.
                items.Add(new DimensionTextAuditItem(
                    key, original, originalAvailable,
                    DimensionTextOverrideClassifier.Classify(original), measurement, scale, decimals,
                    DimensionTextReadStatus.ReadFailed, false, "读取失败：" + ex.Message));
                Trace($"read failed key={key}: {ex}");
            }

            // The local function captures key, original and the numeric fields as they stand when
            // called. An object rejected after its text was read still reports that text.
            void Unsupported(string reason)
            {
                items.Add(new DimensionTextAuditItem(
                    key, original, originalAvailable, DimensionTextOverrideClassifier.Classify(original),
                    measurement, scale, decimals, DimensionTextReadStatus.Unsupported, false, reason));
                Trace($"unsupported key={key} reason={reason} raw={DimensionTextOverrideClassifier.DisplayOriginal(original)}");
            }
        }
        CheckCancellation(cancellationToken);
        Trace($"audit completed selected={items.Count}; no write transaction committed");
        return new DimensionTextPreview(database, currentSpace, new DimensionTextAuditReport(items), bindings);
    }

    public DimensionTextResetResult Apply(
        Database database, DimensionTextPreview preview, IEnumerable<string> approvedKeys, CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Database identity is compared by unmanaged pointer, so a different managed wrapper of
        // the same drawing still passes.
        if (!SameDatabase(database, preview.SourceDatabase) || database.CurrentSpaceId != preview.CurrentSpace)
        {
            throw new InvalidOperationException("数据库或当前空间已变化，请重新检查。未提交修改。");
        }
        CheckCancellation(cancellationToken);

        var plan = DimensionTextResetPlanner.Build(preview.Report.Items, approvedKeys);
        // An empty plan returns with committed false before the undo and working-database checks,
        // so a no-op never fails on those.
        if (plan.Changes.Count == 0)
            return new DimensionTextResetResult(0, plan.UnchangedApprovedCount, plan.NotApprovedCount, false);
        if (!database.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，无法保证本次复位的回滚与撤销。请启用撤销后重新检查；未修改图纸。");
        DimensionBlockRecompute.RequireWorkingDatabase(database);

        // Any exception inside the try, including a failed verification or cancellation, aborts
        // the whole transaction and is rethrown. Either all planned resets commit or none do.
        using var transaction = database.TransactionManager.StartTransaction();
        try
        {
            // The first pass, with no changed keys, expects every bound dimension to still hold
            // its original text. Drift on any binding, even one outside the plan, stops the reset.
            VerifyBindings(database, transaction, preview, null, cancellationToken);
            foreach (var change in plan.Changes)
            {
                CheckCancellation(cancellationToken);
                var binding = preview.Bindings[change.Key];
                var dimension = (Dimension)transaction.GetObject(binding.Id, OpenMode.ForWrite);
                CheckCancellation(cancellationToken);
                // Verification is repeated after the object is opened for write. A dimension on a
                // locked layer that is now write-enabled fails here.
                VerifyDimension(dimension, transaction, preview.CurrentSpace, binding, change.OriginalText);
                Trace($"reset key={change.Key} old={DimensionTextOverrideClassifier.DisplayOriginal(change.OriginalText)} new=\"\"");
                dimension.DimensionText = change.NewText;
                CheckCancellation(cancellationToken);
                // The dimension block is recomputed right after the text changes, so the commit
                // stores geometry that matches the new text.
                DimensionBlockRecompute.Run(database, dimension);
                CheckCancellation(cancellationToken);
            }

            var changedKeys = new HashSet<string>(plan.Changes.Select(change => change.Key), StringComparer.Ordinal);
            // The second pass expects changed keys to hold an empty string. If a planned NewText
            // were anything else, this check would throw and abort.
            VerifyBindings(database, transaction, preview, changedKeys, cancellationToken);
            CheckCancellation(cancellationToken);
            DimensionBlockRecompute.RequireWorkingDatabase(database);
            Trace($"committing reset changes={plan.Changes.Count} notApproved={plan.NotApprovedCount}");
            transaction.Commit();
            return new DimensionTextResetResult(
                plan.Changes.Count, plan.UnchangedApprovedCount, plan.NotApprovedCount, true);
        }
        catch { transaction.Abort(); throw; }
    }

    private static void VerifyBindings(
        Database database, Transaction transaction, DimensionTextPreview preview,
        ISet<string>? changedKeys, CancellationToken cancellationToken)
    {
        if (database.CurrentSpaceId != preview.CurrentSpace) throw new InvalidOperationException("当前空间已变化，请重新检查。未提交修改。");
        foreach (var pair in preview.Bindings)
        {
            CheckCancellation(cancellationToken);
            var binding = pair.Value;
            Dimension? dimension;
            if (!IsLiveId(database, binding.Id) || (dimension = transaction.GetObject(binding.Id, OpenMode.ForRead) as Dimension) is null)
                throw StalePreview(pair.Key);
            // Example: if key "FF" was reset, its expected text becomes "". Every unchanged key
            // must still match the text captured in the preview.
            var currentOriginal = changedKeys is not null && changedKeys.Contains(pair.Key)
                ? string.Empty : binding.OriginalText;
            VerifyDimension(dimension, transaction, preview.CurrentSpace, binding, currentOriginal);
        }
    }

    private static void VerifyDimension(
        Dimension dimension, Transaction transaction, ObjectId currentSpace, DimensionTextBinding binding, string expectedText)
    {
        // All three checks must hold: the object is still eligible, its text is identical
        // ordinally, and its CAD state equals the snapshot by the state type's own equality.
        if (GetRejection(dimension, currentSpace) is not null
            || !string.Equals(dimension.DimensionText, expectedText, StringComparison.Ordinal)
            || DimensionTextCadState.Read(dimension, transaction) != binding.State)
            throw StalePreview(binding.Id.Handle.ToString());
        var layer = (LayerTableRecord)transaction.GetObject(dimension.LayerId, OpenMode.ForRead);
        // The lock state must match the snapshot, and a dimension on a locked layer must not be
        // open for write.
        if (layer.IsLocked != binding.IsLocked || (layer.IsLocked && dimension.IsWriteEnabled))
            throw StalePreview(binding.Id.Handle.ToString());
    }

    /// <summary>
    /// The rules are checked in order and the first failure's message is returned; null means
    /// eligible. The exact type test excludes subclasses. The RX class name must equal the one
    /// registered for that managed type.
    /// </summary>
    private static string? GetRejection(Dimension dimension, ObjectId currentSpace)
    {
        var type = dimension.GetType();
        if (type != typeof(RotatedDimension) && type != typeof(AlignedDimension)
            || !string.Equals(dimension.GetRXClass().Name, RXObject.GetClass(type)?.Name, StringComparison.Ordinal))
            return "仅支持原生普通旋转标注和对齐标注；其他类型、自定义及代理对象不处理。";
        if (dimension.OwnerId != currentSpace) return "不是当前空间的顶层标注；不进入块或外部参照。";
        if (dimension.Annotative != AnnotativeStates.False) return "注释性标注首版仅报告原文，不复位。";
        if (dimension.DynamicDimension) return "动态标注首版不复位。";
        // Fields are detected both by the HasFields flag and by the classifier reading the text as
        // a field expression.
        if (dimension.HasFields || DimensionTextOverrideClassifier.Classify(dimension.DimensionText) == DimensionTextOverrideKind.FieldExpression)
            return "含字段的标注仅报告原文，不清除字段。";
        return null;
    }

    private static void ValidateDatabase(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // Each entry point starts its own transaction, and its Commit or Abort must govern all
        // writes, so an active outer transaction is refused.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("覆盖检查/复位服务拥有自己的事务，请在外层事务结束后调用。");
    }

    private static bool IsLiveId(Database database, ObjectId id)
        => !id.IsNull && id.IsValid && !id.IsErased && SameDatabase(id.Database, database);

    private static bool SameDatabase(Database first, Database second)
        => first.UnmanagedObject == second.UnmanagedObject;

    /// <summary>
    /// Any AutoCAD exception except the excluded status counts as a per-object read error. Among
    /// other exceptions, only these three types count, so OperationCanceledException propagates.
    /// </summary>
    private static bool IsObjectReadError(System.Exception exception)
        => exception is Autodesk.AutoCAD.Runtime.Exception acadException
            ? (int)acadException.ErrorStatus != PropagatedErrorStatus
            : exception is ArgumentException or InvalidOperationException or NotSupportedException;

    /// <summary>
    /// The token is checked before the host user-break flag. A user break raises
    /// OperationCanceledException carrying the same token.
    /// </summary>
    private static void CheckCancellation(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (HostApplicationServices.Current.UserBreak())
            throw new OperationCanceledException("用户取消标注文字覆盖操作。", token);
    }

    private static InvalidOperationException StalePreview(string key)
        => new($"对象 {key} 的覆盖、几何、位置、样式、外观或保留状态已变化，请重新检查；本次未提交修改。");

    /// <summary>
    /// Conditional("DEBUG") removes the calls and their interpolated arguments from non-DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit.Dimensions.TextOverride] " + message);
}
