/*
 * Manages external-reference definitions in two phases: Analyze audits the drawing's dependencies,
 * checks each requested definition against that audit and the live database, and returns a preview
 * that records the new paths and snapshots of all affected objects. Apply takes that preview,
 * re-checks every snapshot, and writes changed paths in one transaction that is committed only
 * when some path changes. For Reload, Unload, Detach and reloading Relocate it then runs the
 * native host call on the first binding and checks the outcome. Nothing is shared between calls
 * except the preview, so Analyze must run before Apply on the same database object and drawing
 * file. Each call opens its own transactions and refuses to run while another transaction is
 * active.
 */
using System.Collections;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.Delivery.Dependencies.Services;
using Alrato.CAD.Kit.ExternalReferences.Management.Calculation;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;
using Alrato.CAD.Kit.Runtime;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.ExternalReferences.Management.Services;

/// <summary>
/// Authorized, all-result-or-rollback external-reference management boundary.
/// Caller owns the database and its lifetime; the service owns short-lived transactions.
/// </summary>
public sealed class XrefManagementService
{
    /// <summary>
    /// Builds a read-only preview. Any mismatch between the audit, the live definition or the
    /// target file throws rather than returning a partial preview.
    /// </summary>
    public XrefPreview Analyze(
        Database database,
        XrefRequest request,
        CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (request is null || request.DefinitionKeys is null) throw new ArgumentNullException(nameof(request));
        // Keys are de-duplicated case-insensitively before the count is validated, so ["1A","1a"]
        // counts as one definition.
        var keys = request.DefinitionKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        XrefManagementOperationRules.ValidateCount(request.Operation, keys.Length);
        // The request stored in the preview carries the de-duplicated keys, so Apply sees the same
        // set that was checked.
        request = request with { DefinitionKeys = Array.AsReadOnly(keys) };

        var audit = new DependencyAuditService();
        var report = request.IsNamedDrawing is { } named ? audit.AnalyzeDrawing(database, named, cancellationToken) : audit.Analyze(database, cancellationToken);
        if (!report.IsComplete) throw new InvalidOperationException("依赖清单读取不完整，未生成写入预览。");

        var bindings = new List<XrefPreview.Binding>();
        var changes = new List<XrefChange>();
        // This transaction is only disposed and never committed, so Analyze leaves the database
        // unchanged.
        var transaction = database.TransactionManager.StartTransaction();
        try
        {
            foreach (var key in keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // SingleOrDefault also throws if two audit entries match the same key
                // case-insensitively.
                var entry = report.Entries.SingleOrDefault(item => string.Equals(item.DefinitionKey, key, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("当前清单中不存在定义：" + key);
                XrefManagementOperationRules.RequireMutable(entry);
                var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var id = table[entry.Name];
                var definition = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                // The live handle, xref flags, name, stored path and overlay flag must all equal
                // the audit entry; any difference means the drawing changed after the audit.
                if (id.Handle.ToString() != entry.DefinitionKey || !definition.IsFromExternalReference
                    || definition.IsDependent || definition.Name != entry.Name || definition.PathName != entry.StoredPath
                    || definition.IsFromOverlayReference != entry.IsOverlay)
                    throw Stale();
                RequireHostEvidence(definition, entry);
                // This snapshot is compared again by RequireOriginal during Apply.
                var original = StoredStateFiler.Read(definition);
                var protection = Protect(database, transaction, id, cancellationToken);
                var targetPath = entry.StoredPath;
                DependencyFileEvidence? evidence = null;
                // Only path-format, Relocate and Reload operations probe a file. Unload and Detach
                // keep evidence null and the target path equal to the stored path.
                if (XrefManagementOperationRules.IsPathFormat(request.Operation)
                    || request.Operation == XrefManagementOperation.Relocate
                    || request.Operation == XrefManagementOperation.Reload)
                {
                    var candidate = request.Operation == XrefManagementOperation.Relocate ? request.ReplacementPath! : entry.File.Path;
                    // Network files are accepted only when the request allows them and the
                    // operation is Reload or Relocate.
                    var allowNetwork = request.AllowSelectedNetworkFile
                        && (request.Operation == XrefManagementOperation.Reload || request.Operation == XrefManagementOperation.Relocate);
                    evidence = DependencyFileProbe.Check(candidate, allowNetwork);
                    if (evidence.Status != DependencyFileStatus.Found) throw new InvalidOperationException("目标文件未核实，不能执行：" + evidence.Reason);
                    // Reload keeps the stored path, so Apply writes no path for it and only runs
                    // the native reload.
                    if (request.Operation != XrefManagementOperation.Reload)
                        targetPath = XrefManagementOperationRules.BuildPath(request.Operation, report.IsNamedDrawing ? report.DrawingFile : "", evidence.Path);
                }
                // The expected post-write state is computed on a detached clone, so Apply can
                // compare the real definition against it after writing the path.
                var pathState = ClonedDefinitionState(definition, targetPath);
                var intent = XrefManagementOperationRules.IsPathFormat(request.Operation)
                    ? "只修改声明路径，不复制文件或重载。"
                    : request.Operation == XrefManagementOperation.Relocate
                        ? (XrefManagementOperationRules.ReloadAfterRelocate(entry.HostState)
                            ? "先提交路径，再尝试重载；重载失败保留新路径并报告。"
                            : "只更新路径，保持已卸载状态。")
                        : request.Operation == XrefManagementOperation.Detach
                            ? "拆离该定义及全部直接插入；父块定义中的插入也受影响。"
                            : "对一个定义执行原生操作，影响全部引用；SDK 调用中无法保证立即取消。";
                // The sixth argument counts affected references beyond those listed in the entry.
                // For example, 5 affected references (nested ones included) against 3 listed gives
                // 2.
                changes.Add(new XrefChange(entry.DefinitionKey, entry.Name, entry.StoredPath, targetPath,
                    entry.HostState, entry.References.Count, protection.References.Count - entry.References.Count, intent)
                { ReferenceImpacts = protection.Impacts });
                Trace("plan key=" + entry.DefinitionKey + "; operation=" + request.Operation
                    + "; old=" + entry.StoredPath + "; new=" + targetPath + "; host=" + entry.HostState
                    + "; affected=" + protection.References.Count);
                bindings.Add(new XrefPreview.Binding(id, entry, definition.IsFromOverlayReference, Metadata(definition),
                    original, pathState, protection.State, protection.References, protection.DetachedObjects,
                    protection.Impacts, evidence, targetPath));
            }
            // The drawing file is checked again after the loop, so a save-as during analysis makes
            // the preview stale.
            if (database.Filename != report.DrawingFile) throw Stale();
            Trace("preview " + request.Operation + "; definitions=" + bindings.Count);
            // The native database pointer is stored as the identity that Apply must match.
            return new XrefPreview(database.UnmanagedObject, report.DrawingFile, request, Array.AsReadOnly(bindings.ToArray()), Array.AsReadOnly(changes.ToArray()));
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Re-validates the preview, applies path writes all-or-nothing, then runs any native operation
    /// outside that transaction. Paths committed before a native failure stay committed.
    /// </summary>
    public XrefExecutionResult Apply(
        Database database,
        XrefPreview preview,
        CancellationToken cancellationToken = default)
    {
        Validate(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // The preview only applies to the same native database object under the same file name it
        // was built from.
        if (database.UnmanagedObject != preview.Identity || database.Filename != preview.DrawingFile) throw Stale();
        cancellationToken.ThrowIfCancellationRequested();
        // Path-format operations never call the host. Relocate calls it only when the first
        // binding's host state needs a reload. Reload, Unload and Detach always do.
        var native = !XrefManagementOperationRules.IsPathFormat(preview.Operation)
            && (preview.Operation != XrefManagementOperation.Relocate
                || XrefManagementOperationRules.ReloadAfterRelocate(preview.Bindings[0].Entry.HostState));
        if (native && !IsWorkingDatabase(database)) throw new InvalidOperationException("原生加载管理必须由调用方在目标 WorkingDatabase 的命令上下文执行。");
        var changes = preview.Bindings.Count(binding => binding.NewPath != binding.Entry.StoredPath);
        // Writes and native operations are refused while undo recording is off, so a user can
        // still undo the change.
        if ((changes > 0 || native) && !database.UndoRecording)
            throw new InvalidOperationException("撤销记录已关闭，未修改图纸；请先由用户启用撤销。");
        // Three passes run in order: verify every binding, write changed paths, then verify again.
        // An exception in any pass leaves the transaction uncommitted, so no path is kept.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            foreach (var binding in preview.Bindings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RequireOriginal(database, transaction, binding, cancellationToken);
                var targetFile = binding.TargetFile;
                var allowNetwork = preview.Request.AllowSelectedNetworkFile
                    && (preview.Operation == XrefManagementOperation.Reload || preview.Operation == XrefManagementOperation.Relocate);
                // Evidence records are compared by value, so any change in the probed file's
                // details since Analyze rejects the whole run.
                if (targetFile is not null && targetFile != DependencyFileProbe.Check(targetFile.Path, allowNetwork)) throw new InvalidOperationException("目标文件证据已变化，请刷新预览。");
            }
            foreach (var binding in preview.Bindings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unchanged paths are skipped, so Reload, Unload and Detach open nothing for write
                // here.
                if (binding.NewPath == binding.Entry.StoredPath) continue;
                var definition = (BlockTableRecord)transaction.GetObject(binding.Id, OpenMode.ForWrite);
                if (database.Filename != preview.DrawingFile || definition.PathName != binding.Entry.StoredPath) throw Stale();
                cancellationToken.ThrowIfCancellationRequested();
                definition.PathName = binding.NewPath;
                definition.DowngradeOpen();
            }
            foreach (var binding in preview.Bindings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var definition = (BlockTableRecord)transaction.GetObject(binding.Id, OpenMode.ForRead);
                // The written definition must match the clone-derived state, so the path change
                // cannot alter anything else on the definition.
                if (definition.PathName != binding.NewPath || ClonedDefinitionState(definition, binding.NewPath) != binding.ExpectedPathState)
                    throw new InvalidOperationException("路径写入后的定义状态超出授权，已回滚。");
                var current = Protect(database, transaction, binding.Id, cancellationToken);
                if (!new HashSet<ObjectId>(current.State.Keys).SetEquals(binding.Protected.Keys)
                    || !current.Impacts.SequenceEqual(binding.Impacts))
                    throw new InvalidOperationException("执行期间受影响引用集合已改变，已回滚。");
                RequireProtected(transaction, binding.Protected);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (database.Filename != preview.DrawingFile) throw Stale();
            // With no path changes the transaction is disposed uncommitted. Nothing was written,
            // so nothing is lost.
            if (changes > 0) transaction.Commit();
        }
        Trace($"paths committed={changes}; native={native}");
        // Only the first binding takes part in the native step and in the result's host state.
        var selected = preview.Bindings[0];
        if (!native) return new XrefExecutionResult(changes, false, true,
            selected.Entry.HostState, changes > 0 ? "路径已更新；未复制文件、未重载，原卸载状态保持。" : "没有需要修改的路径。");
        // From here on the path changes are committed. Returning early reports them, but the
        // native call is skipped.
        if (cancellationToken.IsCancellationRequested) return Cancelled();
        var target = selected.TargetFile;
        var targetStillCurrent = target is null || target == DependencyFileProbe.Check(target.Path, preview.Request.AllowSelectedNetworkFile);
        if (!targetStillCurrent)
            return new XrefExecutionResult(changes, false, false, Observe(database, selected.Id),
                $"路径已提交 {changes} 项；目标文件在执行期间变化，未开始重载。请重新预览。");
        if (cancellationToken.IsCancellationRequested) return Cancelled();
        // Working database and file name are checked again just before the native call, because
        // they may have changed since the path commit.
        if (database.Filename != preview.DrawingFile || !IsWorkingDatabase(database))
            return new XrefExecutionResult(changes, false, false, selected.Entry.HostState,
                $"{(changes > 0 ? $"路径已提交 {changes} 项；" : "")}工作数据库或图纸路径已变化，未开始原生操作。");
        Trace($"native start key={selected.Entry.DefinitionKey}; operation={preview.Operation}");
        var nativeHostPath = "";
        try
        {
            using var ids = new ObjectIdCollection(new[] { selected.Id });
            // Detach takes a single id. Unload and Reload take the one-element collection.
            if (preview.Operation == XrefManagementOperation.Detach) database.DetachXref(selected.Id);
            else if (preview.Operation == XrefManagementOperation.Unload) database.UnloadXrefs(ids);
            else database.ReloadXrefs(ids);
            // The verification transaction is never committed and is only used to read state after
            // the native call.
            using var verification = database.TransactionManager.StartTransaction();
            if (preview.Operation == XrefManagementOperation.Detach)
            {
                // Detach must erase the definition and every direct reference marked as removed by
                // detach.
                if (!selected.Id.IsErased || selected.References.Any(id => selected.DetachedObjects.Contains(id) && !id.IsErased))
                    throw new InvalidOperationException("拆离后定义或直接引用仍存在。");
                // Objects expected to vanish with the detach are excluded. Everything else must
                // keep its snapshot.
                RequireProtected(verification, selected.Protected.Where(pair => !selected.DetachedObjects.Contains(pair.Key)));
                return new XrefExecutionResult(changes, true, true, "Detached", "已拆离选定定义及其全部直接引用。");
            }
            var definition = (BlockTableRecord)verification.GetObject(selected.Id, OpenMode.ForRead);
            // The file actually loaded by the host is recorded so it can be reported and compared
            // with the confirmed target.
            if (definition.XrefStatus == XrefStatus.Resolved) nativeHostPath = definition.GetXrefDatabase(false)?.Filename ?? "";
            RequireProtected(verification, selected.Protected);
            var after = Protect(database, verification, selected.Id, CancellationToken.None);
            // The set of affected references and their impacts must still equal the preview's
            // after the native call.
            if (!new HashSet<ObjectId>(after.State.Keys).SetEquals(selected.Protected.Keys) || !after.Impacts.SequenceEqual(selected.Impacts))
                throw new InvalidOperationException("原生操作后的引用集合不符合预览。");
            if (definition.Name != selected.Entry.Name || definition.PathName != selected.NewPath
                || definition.IsFromOverlayReference != selected.Overlay || Metadata(definition) != selected.Metadata)
                throw new InvalidOperationException("原生操作后名称、路径或 Attach/Overlay 不符合预览。");
            var expected = preview.Operation == XrefManagementOperation.Unload ? XrefStatus.Unloaded : XrefStatus.Resolved;
            if (expected == XrefStatus.Resolved)
            {
                target = selected.TargetFile;
                // A resolved reload must have loaded the selected file, and that file's evidence
                // must still match what was probed.
                if (target is not null && (!XrefManagementOperationRules.MatchesSelectedFile(target.Path, nativeHostPath)
                    || target != DependencyFileProbe.Check(target.Path, preview.Request.AllowSelectedNetworkFile)))
                    throw new InvalidOperationException(
                        $"宿主实际加载文件与已确认目标不符，或文件证据已变化。选定：{target.Path}；实际：{nativeHostPath}");
            }
            // A returned call whose status differs from the expected one, such as still Unloaded
            // after Reload, is reported as not completed.
            var completed = definition.XrefStatus == expected;
            return new XrefExecutionResult(changes, true, completed, definition.XrefStatus.ToString(),
                completed ? (changes > 0 ? "路径已更新，重载成功。" : "原生操作完成；宿主状态=" + definition.XrefStatus)
                           : $"路径已提交 {changes} 项；原生调用已返回，但宿主状态为 {definition.XrefStatus}，未记作成功。")
            { LoadedFilePath = nativeHostPath };
        }
        catch (Exception error)
        {
            // The host call may already have changed state. The catch re-reads status through
            // Observe instead of assuming a rollback.
            Trace("native failure: " + error);
            return new XrefExecutionResult(changes, true, false, Observe(database, selected.Id),
                (changes > 0 ? "路径已更新，重载失败。" : "原生操作失败或后置校验失败。")
                + "已重新读取可观察状态；不保证 SDK 副作用已回滚。原因：" + error.Message)
            { LoadedFilePath = nativeHostPath };
        }
        // Reports the pre-operation host state, because no native call has run when this is used.
        XrefExecutionResult Cancelled() => new(changes, false, false, selected.Entry.HostState,
            changes > 0 ? $"路径已提交 {changes} 项；已取消后续原生操作。" : "原生操作已取消。");
    }

    /// <summary>
    /// Compares native pointers, so two wrapper objects for the same database count as one.
    /// </summary>
    private static bool IsWorkingDatabase(Database database)
    {
        var current = HostApplicationServices.WorkingDatabase;
        return current is not null && database.UnmanagedObject == current.UnmanagedObject;
    }

    /// <summary>
    /// Never throws. It returns "Detached" for an erased id, the status name, or "Unknown: "
    /// followed by the error message.
    /// </summary>
    private static string Observe(Database database, ObjectId id)
    {
        try
        {
            if (id.IsErased) return "Detached";
            using var transaction = database.TransactionManager.StartTransaction();
            return ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).XrefStatus.ToString();
        }
        catch (Exception error)
        {
            return "Unknown: " + error.Message;
        }
    }

    /// <summary>
    /// Snapshot of affected objects. State maps each protected id to its stored state.
    /// DetachedObjects lists ids expected to disappear on Detach. Impacts are sorted for
    /// order-stable comparison.
    /// </summary>
    private sealed record Protection(
        IReadOnlyDictionary<ObjectId, string> State,
        IReadOnlyCollection<ObjectId> References,
        IReadOnlyCollection<ObjectId> DetachedObjects,
        IReadOnlyList<XrefReferenceImpact> Impacts);

    /// <summary>
    /// Throws Stale when the definition, its host state or any protected object differs from the
    /// preview.
    /// </summary>
    private static void RequireOriginal(
        Database database,
        Transaction transaction,
        XrefPreview.Binding binding,
        CancellationToken cancellation)
    {
        if (binding.Id.IsErased || !binding.Id.IsValid) throw Stale();
        var definition = (BlockTableRecord)transaction.GetObject(binding.Id, OpenMode.ForRead);
        if (StoredStateFiler.Read(definition) != binding.OriginalState) throw Stale();
        RequireHostEvidence(definition, binding.Entry);
        var current = Protect(database, transaction, binding.Id, cancellation);
        if (!new HashSet<ObjectId>(current.State.Keys).SetEquals(binding.Protected.Keys)
            || !current.Impacts.SequenceEqual(binding.Impacts)) throw Stale();
        RequireProtected(transaction, binding.Protected);
    }

    /// <summary>
    /// The host status name must equal the recorded state. A loaded file counts as matching when
    /// equal case-insensitively or accepted by MatchesSelectedFile. An unresolved definition
    /// compares as an empty path.
    /// </summary>
    private static void RequireHostEvidence(BlockTableRecord definition, DependencyEntry entry)
    {
        var status = definition.XrefStatus;
        if (status.ToString() != entry.HostState) throw Stale();
        var actual = status == XrefStatus.Resolved ? definition.GetXrefDatabase(false)?.Filename ?? "" : "";
        if (!string.Equals(actual, entry.HostResolvedPath, StringComparison.OrdinalIgnoreCase)
            && !XrefManagementOperationRules.MatchesSelectedFile(entry.HostResolvedPath, actual)) throw Stale();
    }

    private static string ClonedDefinitionState(BlockTableRecord definition, string path)
    {
        // The clone is disposed without being added to the database, so setting its path never
        // touches the drawing.
        using var clone = (BlockTableRecord)definition.Clone();
        clone.PathName = path;
        return StoredStateFiler.Read(clone);
    }

    /// <summary>
    /// Combines the extension dictionary id and all xdata values into one string. Byte arrays
    /// become Base64 and other values use invariant culture, so the result does not depend on the
    /// current culture.
    /// </summary>
    private static string Metadata(BlockTableRecord definition)
    {
        using var data = definition.XData;
        return definition.ExtensionDictionary + "|" + (data == null ? "" : string.Join(";", data.AsArray().Select(value =>
            value.TypeCode + ":" + (value.Value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture)))));
    }

    /// <summary>
    /// Every id must still exist and read back the exact stored state captured earlier.
    /// </summary>
    private static void RequireProtected(Transaction transaction, IEnumerable<KeyValuePair<ObjectId, string>> state)
    {
        foreach (var pair in state)
            if (pair.Key.IsErased || !pair.Key.IsValid || StoredStateFiler.Read(transaction.GetObject(pair.Key, OpenMode.ForRead)) != pair.Value)
                throw new InvalidOperationException("引用、图层或拥有数据已变化；未提交路径修改，原生操作后则需按报告检查实际状态。");
    }

    /// <summary>
    /// Finds every reference affected by the target definition, and snapshots those references,
    /// their layers and owned objects.
    /// </summary>
    private static Protection Protect(
        Database database,
        Transaction transaction,
        ObjectId target,
        CancellationToken cancellation)
    {
        var references = new List<BlockReference>();
        // Collects non-erased block references from all non-xref, non-dependent block records,
        // layout spaces included.
        foreach (ObjectId id in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            cancellation.ThrowIfCancellationRequested();
            var candidate = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            if (candidate.IsFromExternalReference || candidate.IsDependent) continue;
            foreach (ObjectId objectId in candidate)
                if (!objectId.IsErased && transaction.GetObject(objectId, OpenMode.ForRead) is BlockReference reference)
                    references.Add(reference);
        }
        var targets = new HashSet<ObjectId> { target };
        var changed = true;
        // Repeats until no new owner is added. For example, if xref X is inserted in block B and B
        // is inserted in a layout, targets grows to {X, B, layout record}, so references to both X
        // and B are affected.
        while (changed)
        {
            changed = false;
            foreach (var reference in references)
            {
                cancellation.ThrowIfCancellationRequested();
                if (targets.Contains(reference.BlockTableRecord) && targets.Add(reference.OwnerId)) changed = true;
            }
        }
        var affected = references.Where(reference => targets.Contains(reference.BlockTableRecord)).ToArray();
        var state = new Dictionary<ObjectId, string>();
        var detached = new HashSet<ObjectId>();
        var impacts = new List<XrefReferenceImpact>();

        // Breadth-first walk over the objects owned by root. The seen set stops repeats and
        // cycles. When removedByDetach is set, every visited id is marked as expected to vanish on
        // Detach.
        void Protect(ObjectId root, bool removedByDetach)
        {
            var pending = new Queue<ObjectId>();
            pending.Enqueue(root);
            var seen = new HashSet<ObjectId>();
            while (pending.Count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                var id = pending.Dequeue();
                if (!seen.Add(id)) continue;
                var data = transaction.GetObject(id, OpenMode.ForRead);
                state[id] = StoredStateFiler.Read(data);
                if (removedByDetach) detached.Add(id);
                foreach (var owned in StoredStateFiler.ReadOwned(data)) if (!owned.IsNull) pending.Enqueue(owned);
            }
        }

        var targetDefinition = (BlockTableRecord)transaction.GetObject(target, OpenMode.ForRead);
        // The target's extension dictionary is expected to disappear with the definition on
        // Detach.
        if (!targetDefinition.ExtensionDictionary.IsNull) Protect(targetDefinition.ExtensionDictionary, true);
        foreach (var reference in affected)
        {
            cancellation.ThrowIfCancellationRequested();
            // Only the exact BlockReference class is accepted, so derived or custom reference
            // types are rejected.
            if (reference.GetRXClass() != RXObject.GetClass(typeof(BlockReference)))
                throw new NotSupportedException("受影响引用包含自定义对象，不能保证保持。");
            var layer = (LayerTableRecord)transaction.GetObject(reference.LayerId, OpenMode.ForRead);
            if (layer.IsLocked || layer.IsDependent) throw new NotSupportedException("受影响引用位于锁定或从属图层。");
            state[layer.ObjectId] = StoredStateFiler.Read(layer);
            // Only direct insertions of the target are marked as removed by detach. References to
            // containing blocks stay.
            Protect(reference.ObjectId, reference.BlockTableRecord == target);
            var owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForRead);
            // Layout-owned references are labelled with the layout name, all others with the
            // owning block's name.
            var context = owner.IsLayout
                ? ((Layout)transaction.GetObject(owner.LayoutId, OpenMode.ForRead)).LayoutName
                : owner.Name;
            impacts.Add(new XrefReferenceImpact(reference.Handle.ToString(), owner.Handle.ToString(), context,
                owner.IsLayout, reference.BlockTableRecord == target));
        }
        // Impacts are ordered by entity handle so later SequenceEqual checks do not depend on
        // enumeration order.
        return new Protection(state, Array.AsReadOnly(affected.Select(reference => reference.ObjectId).ToArray()),
            detached, Array.AsReadOnly(impacts.OrderBy(impact => impact.EntityKey, StringComparer.OrdinalIgnoreCase).ToArray()));
    }

    /// <summary>
    /// Requires a non-null database with no active transaction, because each method starts and ends
    /// its own transactions.
    /// </summary>
    private static void Validate(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("外参服务拥有独立事务，请先结束外层事务。");
    }

    /// <summary>
    /// Shared error telling the caller to rebuild the preview after any context change.
    /// </summary>
    private static InvalidOperationException Stale() => new("外参、引用或数据库上下文已变化，请重新预览。");
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit.Xrefs] " + message);
}
