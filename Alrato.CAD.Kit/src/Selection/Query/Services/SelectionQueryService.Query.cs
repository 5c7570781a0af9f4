/*
 * Runs a read-only condition query over objects in an AutoCAD database and returns a preview with
 * per-object rows and a SHA-256 stamp. SelectionQueryScope chooses the candidates: explicit ids,
 * one layout block table record, or every layout record. Query passes a ready expression, while
 * QuerySimilar first reads reference objects and builds an expression from their snapshots; both
 * then run Execute. Execute does all reads in one transaction, validates each id, sorts rows by
 * key and hashes options, expression, scope and row stamps. Failures and cancellation after the
 * argument checks come back as preview statuses rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Selection.Query.Calculation;
using Alrato.CAD.Kit.Selection.Query.Models;

namespace Alrato.CAD.Kit.Selection.Query.Services;

/// <summary>选择查询的完整读取作用域。</summary>
public sealed class SelectionQueryScope
{
    internal bool UsesIds { get; }
    internal bool IncludesAllLayouts { get; }
    internal ObjectId SpaceId { get; }
    internal IReadOnlyList<ObjectId> Ids { get; }
    /// <summary>
    /// Duplicate ids are dropped here, keeping first-seen order, and the sequence is copied to an
    /// array, so the scope no longer depends on the caller's enumerable.
    /// </summary>
    private SelectionQueryScope(bool usesIds, ObjectId spaceId, IEnumerable<ObjectId> ids, bool allLayouts = false) { UsesIds = usesIds; SpaceId = spaceId; Ids = Array.AsReadOnly(ids.Distinct().ToArray()); IncludesAllLayouts = allLayouts; }
    /// <summary>当前命令已确定的全部对象。</summary>
    public static SelectionQueryScope ForObjects(IEnumerable<ObjectId> ids) => new(true, ObjectId.Null, ids ?? throw new ArgumentNullException(nameof(ids)));
    /// <summary>模型或纸空间容器。</summary>
    public static SelectionQueryScope ForSpace(ObjectId spaceId) => new(false, spaceId, Array.Empty<ObjectId>());
    /// <summary>全部模型空间和布局空间。</summary>
    public static SelectionQueryScope AllLayouts() => new(false, ObjectId.Null, Array.Empty<ObjectId>(), true);
}

/// <summary>读取指定范围，不改变 CAD 状态或选集。</summary>
public sealed class SelectionQueryService
{
    /// <summary>执行条件查询。</summary>
    public SelectionQueryPreview Query(Database database, SelectionQueryScope scope, SelectionExpression expression, SelectionQueryOptions options, CancellationToken cancellationToken = default)
        => Execute(database, scope, expression, options, null, SelectionMatchFields.None, cancellationToken);
    /// <summary>基于参考对象构建相似查询。</summary>
    public SelectionQueryPreview QuerySimilar(Database database, IReadOnlyList<ObjectId> referenceIds, SelectionMatchFields fields, SelectionQueryScope scope, SelectionQueryOptions options, CancellationToken cancellationToken = default)
        => Execute(database, scope, null, options, referenceIds?.Distinct().ToArray() ?? throw new ArgumentNullException(nameof(referenceIds)), fields, cancellationToken);
    private SelectionQueryPreview Execute(Database database, SelectionQueryScope scope, SelectionExpression? expression, SelectionQueryOptions options, ObjectId[]? references, SelectionMatchFields matchFields, CancellationToken token)
    {
        // These checks run before the try block, so null arguments throw to the caller instead of
        // becoming a Failed preview.
        if (database == null) throw new ArgumentNullException(nameof(database));
        if (scope == null) throw new ArgumentNullException(nameof(scope));
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Declared outside the try so every catch can still report it; it stays Null if the
        // failure comes before CurrentSpaceId is read.
        ObjectId originSpace = ObjectId.Null;
        try
        {
            CheckCancellation(options, token);
            originSpace = database.CurrentSpaceId;
            var snapshot = new StringBuilder();
            // One transaction serves every reference and candidate read; it is disposed at the end
            // of the scope without a Commit call in this method.
            using var tr = database.TransactionManager.StartTransaction();
            if (references != null)
            {
                // Keeps each SelectionField whose flag from SelectionFieldNames.Flag overlaps
                // matchFields, so references are read only for the fields being matched.
                SelectionField[] fields = ((SelectionField[])Enum.GetValues(typeof(SelectionField))).Where(x => (matchFields & SelectionFieldNames.Flag(x)) != 0).ToArray();
                SelectionQueryEvaluator.Normalize(new SelectionCondition(SelectionField.EntityType, SelectionOperator.Equal, new SelectionValue(SelectionValueKind.Text, "INSERT", 0d, ""), null, true), options);
                var snapshots = new List<SelectionEntitySnapshot>();
                foreach (var id in references)
                {
                    CheckCancellation(options, token);
                    ValidateId(database, id);
                    // The fixed entity-type condition is only there to satisfy the reader; from
                    // the result only Snapshot and Stamp are used.
                    var row = ReadCandidate(tr, id, fields, options, new SelectionCondition(SelectionField.EntityType, SelectionOperator.Equal, new SelectionValue(SelectionValueKind.Text, "INSERT", 0d, ""), null, true));
                    // A single unsupported or unreadable reference rejects the whole query; the
                    // ArgumentException becomes an InvalidQuery preview.
                    if (row.Status == SelectionObjectStatus.Unsupported || row.Status == SelectionObjectStatus.ReadFailed) throw new ArgumentException("参考 " + row.Key + " 不支持或读取失败：" + row.Detail);
                    snapshots.Add(row.Snapshot);
                    // Reference stamps feed the final hash, so a change to a reference object
                    // changes the preview stamp.
                    snapshot.Append(SelectionSnapshotReader.Pack(row.Stamp));
                }
                expression = SelectionSimilarityBuilder.Build(snapshots, matchFields);
            }
            // A plain Query with a null expression ends here as InvalidQuery.
            var normalized = SelectionQueryEvaluator.Normalize(expression ?? throw new ArgumentException("缺少条件。"), options);
            // Candidates are read only for the fields the normalized expression uses.
            var fieldsUsed = SelectionQueryEvaluator.Fields(normalized);
            var candidates = GetCandidates(database, tr, scope, options, token);
            var rows = new List<SelectionQueryRow>();
            foreach (var id in candidates)
            {
                CheckCancellation(options, token);
                // An erased or foreign candidate fails the whole query as InvalidQuery rather than
                // producing a row.
                ValidateId(database, id);
                rows.Add(ReadCandidate(tr, id, fieldsUsed, options, normalized));
            }
            CheckCancellation(options, token);
            // Ordinal ordering by key makes the stamp independent of the order in which the
            // database enumerates objects.
            var ordered = rows.OrderBy(x => x.Key, StringComparer.Ordinal).ToArray();
            // Tolerance is written with "R" and the invariant culture so the same value yields the
            // same text under any locale; a null space id contributes an empty string.
            var text = SelectionSnapshotReader.Pack(options.ColorMode.ToString(), options.AbsoluteTolerance.ToString("R", CultureInfo.InvariantCulture), ExpressionStamp(normalized), scope.UsesIds.ToString(), scope.IncludesAllLayouts.ToString(), scope.SpaceId.IsNull ? "" : scope.SpaceId.Handle.ToString(), snapshot.ToString(), string.Concat(ordered.Select(x => SelectionSnapshotReader.Pack(x.Stamp))));
            using var sha = SHA256.Create();
            var stamp = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery] Completed candidates=" + rows.Count + " matches=" + rows.Count(x => x.Status == SelectionObjectStatus.Matched));
            // The rerun delegate calls Execute again with the same inputs and a new token, so a
            // similarity query reads its references again as well.
            return new SelectionQueryPreview(database, originSpace, SelectionQueryStatus.Completed, "查询完成；不改变图纸或选集。", ordered, normalized, options, stamp, next => Execute(database, scope, expression, options, references, matchFields, next));
        }
        catch (OperationCanceledException exception)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery] Cancelled " + exception.Message);
            // Cancelled previews carry no rows, no expression, an empty stamp and no rerun
            // delegate.
            return new SelectionQueryPreview(database, originSpace, SelectionQueryStatus.Cancelled, "查询已取消，部分扫描结果不能应用。", Array.Empty<SelectionQueryRow>(), null, options, "", null);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception) when (exception.ErrorStatus.ToString().EndsWith("UserBreak", StringComparison.OrdinalIgnoreCase))
        {
            // A host user break is recognised by the ErrorStatus name ending in "UserBreak", in
            // any letter case.
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery] NativeCancelled " + exception);
            return new SelectionQueryPreview(database, originSpace, SelectionQueryStatus.Cancelled, "宿主中止查询，部分结果不能应用。", Array.Empty<SelectionQueryRow>(), null, options, "", null);
        }
        catch (ArgumentException exception)
        {
            // Covers invalid or foreign ids, rejected references, a non-layout scope and a missing
            // expression.
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery] InvalidQuery " + exception);
            return new SelectionQueryPreview(database, originSpace, SelectionQueryStatus.InvalidQuery, exception.Message, Array.Empty<SelectionQueryRow>(), null, options, "", null);
        }
        catch (Exception exception)
        {
            // Any other error, including errors from non-AutoCAD code in the reader, becomes
            // Failed with its message.
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery] Failed " + exception);
            return new SelectionQueryPreview(database, originSpace, SelectionQueryStatus.Failed, exception.Message, Array.Empty<SelectionQueryRow>(), null, options, "", null);
        }
    }
    private static ObjectId[] GetCandidates(Database database, Transaction tr, SelectionQueryScope scope, SelectionQueryOptions options, CancellationToken token)
    {
        // Explicit ids are already distinct and are not checked against any space here; Execute
        // validates each one before reading.
        if (scope.UsesIds) return scope.Ids.ToArray();
        if (scope.IncludesAllLayouts)
        {
            var ids = new List<ObjectId>();
            var blocks = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (var item in blocks)
            {
                CheckCancellation(options, token);
                var record = (BlockTableRecord)tr.GetObject(item, OpenMode.ForRead);
                // Only layout records, meaning model space and paper space layouts, are scanned;
                // block definitions are skipped.
                if (!record.IsLayout) continue;
                foreach (var id in record) { CheckCancellation(options, token); ids.Add(id); }
            }
            // Distinct is kept as a guard in case an id is reached twice across records.
            return ids.Distinct().ToArray();
        }
        ValidateId(database, scope.SpaceId);
        var space = tr.GetObject(scope.SpaceId, OpenMode.ForRead) as BlockTableRecord;
        // A valid id that is not a block table record, or is a block definition, is rejected so a
        // scope never reaches into block contents.
        if (space == null || !space.IsLayout) throw new ArgumentException("范围必须是明确的模型或纸空间，不能是块定义。");
        var candidates = new List<ObjectId>();
        foreach (var id in space) { CheckCancellation(options, token); candidates.Add(id); }
        return candidates.Distinct().ToArray();
    }
    private static void ValidateId(Database database, ObjectId id)
    {
        // The database match compares unmanaged pointers, so an id from another open drawing is
        // rejected even if its handle exists here.
        if (id.IsNull || !id.IsValid || id.IsErased || !id.Database.UnmanagedObject.Equals(database.UnmanagedObject)) throw new ArgumentException("对象或范围已删除、无效或属于其他数据库；请重新查询。");
    }
    private static void CheckCancellation(SelectionQueryOptions options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The host callback is optional; when it is null, only the token can cancel.
        if (options.CancellationRequested?.Invoke() == true) throw new OperationCanceledException("宿主请求中止查询。");
    }
    /// <summary>
    /// Recursive: a SelectionCondition packs field, operator and values, while anything else is
    /// cast to SelectionGroup and packs its junction followed by each child's packed stamp.
    /// </summary>
    private static string ExpressionStamp(SelectionExpression expression) => expression is SelectionCondition condition ? SelectionSnapshotReader.Pack("Condition", condition.Field.ToString(), condition.Operator.ToString(), ValueStamp(condition.Value), condition.Upper == null ? "" : ValueStamp(condition.Upper)) : SelectionSnapshotReader.Pack(((SelectionGroup)expression).Junction.ToString(), string.Concat(((SelectionGroup)expression).Children.Select(x => SelectionSnapshotReader.Pack(ExpressionStamp(x)))));
    /// <summary>
    /// A null IsSolid packs as an empty string, and Number uses round-trip formatting so the exact
    /// double is preserved.
    /// </summary>
    private static string ValueStamp(SelectionValue value) => SelectionSnapshotReader.Pack(value.Kind.ToString(), value.Text, value.Number.ToString("R", CultureInfo.InvariantCulture), value.Identity, value.Category, value.IsSolid?.ToString() ?? "");
    private static SelectionQueryRow ReadCandidate(Transaction transaction, ObjectId id, IReadOnlyList<SelectionField> fields, SelectionQueryOptions options, SelectionExpression expression)
    {
        // Cancellation is rethrown unchanged, and a CAD user break is converted to
        // OperationCanceledException so Execute reports Cancelled.
        try { return SelectionSnapshotReader.Read(transaction, id, fields, options, expression); }
        catch (OperationCanceledException) { throw; }
        catch (Autodesk.AutoCAD.Runtime.Exception exception) when (exception.ErrorStatus.ToString().EndsWith("UserBreak", StringComparison.OrdinalIgnoreCase)) { throw new OperationCanceledException("CAD 中止对象读取。", exception); }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            // Any other AutoCAD error becomes a ReadFailed row keyed by handle with an empty value
            // dictionary, so one bad object does not abort the scan.
            var handle = id.Handle.ToString();
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery][ReadFailed][" + handle + "] " + exception);
            var failedSnapshot = new SelectionEntitySnapshot(handle, new Dictionary<SelectionField, SelectionValue>(), new[] { exception.Message });
            // The stamp includes the error message, so a different failure on the same object
            // changes the preview stamp.
            return new SelectionQueryRow(id, ObjectId.Null, "", handle, SelectionObjectStatus.ReadFailed, false, ObjectId.Null, "对象读取失败：" + exception.Message, failedSnapshot, SelectionSnapshotReader.Pack(handle, "ReadFailed", exception.Message));
        }
    }
}
