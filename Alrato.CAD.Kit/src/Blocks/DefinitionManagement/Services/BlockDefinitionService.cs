/*
 * Plans and applies block-definition renames, copies, and selection-to-block creation on an
 * AutoCAD Database, each inside a transaction the service opens itself. The Analyze methods
 * validate input, plan names through BlockDefinitionNamePlanner, capture a DefinitionDatabaseState
 * snapshot, and return a preview holding the database identity, that snapshot, the request and a
 * summary. Copy and Create also construct and dispose a DefinitionStage, then require the snapshot
 * to be unchanged. Apply rechecks identity and snapshot, performs the writes (two-pass renaming,
 * or staged import), verifies the resulting state, and commits last, so an exception anywhere
 * disposes the transaction uncommitted.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Blocks.Common;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Calculation;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;
namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;

/// <summary>全库、原子、Undo 块定义重命名、复制与按选集建块。</summary>
public sealed class BlockDefinitionService
{
    /// <summary>
    /// Returns one target per distinct definition behind the selected top-level references. A
    /// definition that EnsureDefinition rejects still becomes a target, carrying the rejection
    /// message instead of failing the call.
    /// </summary>
    internal static IReadOnlyList<BlockRenameTarget> ReadRenameTargets(Database database, IEnumerable<ObjectId> selectedIds)
    {
        // Validate requires that no transaction is active, so the one opened below is top-level.
        Validate(database);
        using Transaction transaction = database.TransactionManager.StartTransaction();
        HashSet<ObjectId> definitions = new(); List<BlockRenameTarget> targets = new();
        foreach (ObjectId id in selectedIds)
        {
            // A single selected object that is not a current-space top-level block reference fails
            // the whole call.
            if (TopEntity(database, transaction, id) is not BlockReference reference) throw new ArgumentException("必须选择当前空间顶层块引用。");
            // HashSet.Add returns false for a definition already seen, so two references to the
            // same block yield one target.
            if (!definitions.Add(reference.BlockTableRecord)) continue;
            BlockTableRecord record = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead); string? message = null;
            // Only NotSupportedException is converted to a message; other exceptions still
            // propagate.
            try { DefinitionDatabaseState.EnsureDefinition(record); } catch (NotSupportedException ex) { message = ex.Message; }
            targets.Add(new BlockRenameTarget(record.Name, record.Handle.ToString(), message));
        }
        // Also reached when selectedIds is empty, because no targets were added.
        if (targets.Count == 0) throw new ArgumentException("没有选中块定义。"); return targets;
    }

    /// <summary>精确重命名相关闭包；所有图元 ObjectId/句柄不变。（FR-BL-020/021、AC-010）</summary>
    public BlockDefinitionPreview AnalyzeRename(Database database, IEnumerable<BlockDefinitionRename> changes, CancellationToken cancellationToken = default)
    {
        Validate(database); DefinitionDatabaseState.Check(cancellationToken);
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // The planner receives every existing block name plus the requested changes, and returns
        // the accepted changes; each may carry a TemporaryName.
        IReadOnlyList<BlockDefinitionNameChange> accepted = BlockDefinitionNamePlanner.Rename(Names(table, transaction), changes);
        Trace($"analyze rename: {string.Join(";", accepted.Select(x => x.SourceName + " -> " + x.TargetName))}");
        List<ObjectId> roots = [];
        foreach (BlockDefinitionNameChange change in accepted)
        {
            ValidateName(change.TargetName);
            // A non-empty TemporaryName is the intermediate name Apply assigns in its first pass,
            // so it must be a legal symbol name as well.
            if (change.TemporaryName.Length > 0) ValidateName(change.TemporaryName);
            // roots is filled in the same order as accepted, because Apply pairs request.Names[i]
            // with request.Sources[i].
            BlockTableRecord record = (BlockTableRecord)transaction.GetObject(table[change.SourceName], OpenMode.ForRead); DefinitionDatabaseState.EnsureDefinition(record); roots.Add(record.ObjectId);
        }
        DefinitionDatabaseState before = DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default);
        (int references, int external, int attributes) = References(before, transaction, [.. roots]);
        // The seventh argument is true only when some change has a temporary name; Apply's rename
        // loops skip changes without one.
        BlockDefinitionSummary summary = new(BlockDefinitionOperation.Rename, accepted, references, external, attributes, 0, accepted.Any(x => x.TemporaryName.Length > 0), "重命名共享定义；模型/所有布局/嵌套引用的身份、几何及属性不变。");
        DefinitionRequest request = new(BlockDefinitionOperation.Rename, accepted, [.. roots], ObjectId.Null, default, BlockCopyMode.NewReference, BlockNestedCopyPolicy.IndependentClosure, BlockCreateMode.KeepObjects);
        return new BlockDefinitionPreview(database.UnmanagedObject, before, request, summary);
    }

    /// <summary>同名克隆闭包后只改变一个引用的指向；原引用与原定义保持。（FR-BL-040）</summary>
    public BlockDefinitionPreview AnalyzeCopy(Database database, ObjectId referenceId, string newName, DefinitionPoint insertionPointWcs, BlockCopyMode mode = BlockCopyMode.NewReference, BlockNestedCopyPolicy nestedPolicy = BlockNestedCopyPolicy.IndependentClosure, CancellationToken cancellationToken = default)
    {
        Validate(database); ValidateName(newName); ValidatePoint(insertionPointWcs);
        // Rejects numeric values cast to BlockCopyMode that name no member.
        if (!Enum.IsDefined(typeof(BlockCopyMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockReference reference = TopEntity(database, transaction, referenceId) as BlockReference ?? throw new ArgumentException("源必须是当前空间普通块引用。");
        // Checks the source reference's own entity before Inspect walks into its definition.
        DefinitionDatabaseState.EnsureEntity(reference, transaction);
        // Returns the root definition and every definition nested under it, visiting each once. It
        // throws on cycles, on duplicate attribute tags, and on references to objects outside the
        // closure that are not shareable.
        HashSet<ObjectId> definitions = Inspect([referenceId], transaction, cancellationToken);
        BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        BlockTableRecord source = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        // The planner gets all current names, the source root, the requested name, the names of
        // every reachable definition, and the nested policy. From these it decides which
        // definitions receive new names.
        IReadOnlyList<BlockDefinitionNameChange> accepted = BlockDefinitionNamePlanner.Copy(Names(table, transaction), source.Name, newName,
            definitions.Select(id => ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name), nestedPolicy);
        foreach (BlockDefinitionNameChange change in accepted) ValidateName(change.TargetName);
        // MakeSelectedIndependent keeps the selected reference where it is, so the supplied
        // insertion point is ignored in that mode.
        DefinitionPoint target = mode == BlockCopyMode.MakeSelectedIndependent ? new(reference.Position.X, reference.Position.Y, reference.Position.Z) : insertionPointWcs;
        Trace($"analyze copy: reference={reference.Handle} root={source.Name} target={newName} mode={mode} nested={nestedPolicy} sourceWCS={reference.Position} targetWCS={target}");
        DefinitionRequest request = new(BlockDefinitionOperation.Copy, accepted, [referenceId], source.ObjectId, target, mode, nestedPolicy, BlockCreateMode.KeepObjects);
        DefinitionDatabaseState before = DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default);
        // The stage is constructed and disposed at once. The capture that follows must equal the
        // earlier one, so whatever the stage does while it exists must leave the captured state as
        // it was.
        using (new DefinitionStage(database, transaction, request, cancellationToken)) { }
        before.RequireSame(DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default));
        (int references, int external, _) = References(before, transaction, [source.ObjectId]);
        string text = mode == BlockCopyMode.MakeSelectedIndependent ? "只改变选中引用的定义指向，保留其 ObjectId/属性对象/手工位置。" : "新增一个引用，原引用及原定义保持；复制属性当前值和手工位置。";
        text += nestedPolicy == BlockNestedCopyPolicy.IndependentClosure ? "普通嵌套定义独立；图层/线型/样式继续共享。" : "仅根独立，普通嵌套定义、图层和样式继续共享。";
        BlockDefinitionSummary summary = new(BlockDefinitionOperation.Copy, accepted, references, external, reference.AttributeCollection.Count, 1, true, text);
        return new BlockDefinitionPreview(database.UnmanagedObject, before, request, summary);
    }

    /// <summary>把当前空间顶层选集建为一个新块；不复制/不删除引用。（FR-BL-050）</summary>
    public BlockDefinitionPreview AnalyzeCreate(Database database, IEnumerable<ObjectId> selectedIds, string newName, BlockCreateMode mode, DefinitionPoint? basePointWcs = null, Matrix3d? automaticUcsToWcs = null, CancellationToken cancellationToken = default)
    {
        Validate(database); ValidateName(newName); if (selectedIds is null) throw new ArgumentNullException(nameof(selectedIds));
        if (!Enum.IsDefined(typeof(BlockCreateMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // Distinct drops repeated ids, and emptiness is checked after that. A selection made only
        // of duplicates of one object becomes a single-item array.
        ObjectId[] ids = selectedIds.Distinct().ToArray(); if (ids.Length == 0) throw new ArgumentException("建块选集为空。");
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // The new name must be free before any entity is examined.
        if (table.Has(newName)) throw new ArgumentException("新块名称已占用：" + newName);
        // Used only for its checks; each id must be a live, top-level entity of this database's
        // current space.
        foreach (ObjectId id in ids) TopEntity(database, transaction, id);
        // Inspect walks nested references inside the selection. CheckTags then rejects two
        // top-level attribute definitions whose tags differ only by case.
        Inspect(ids, transaction, cancellationToken); CheckTags(ids, transaction);
        // Convert places the new reference on the current layer, so a locked current layer is
        // refused before anything is staged.
        if (mode == BlockCreateMode.ConvertToReference && ((LayerTableRecord)transaction.GetObject(database.Clayer, OpenMode.ForRead)).IsLocked)
            throw new NotSupportedException("当前图层被锁定，不能创建转换引用。");
        // An explicit base point wins. Otherwise the minimum corner is taken in the given UCS,
        // which is identity (plain WCS) when none is passed.
        DefinitionPoint definitionPoint = basePointWcs ?? AutomaticPoint(ids, transaction, automaticUcsToWcs ?? Matrix3d.Identity);
        Trace($"analyze create: objects={ids.Length} name={newName} mode={mode} automatic={basePointWcs is null} WCS={definitionPoint}");
        // Runs after the automatic computation, so a non-finite automatic result is also rejected.
        ValidatePoint(definitionPoint);
        // A single change: the selection label as source name, the new name as target, and no
        // temporary name.
        IReadOnlyList<BlockDefinitionNameChange> accepted = Array.AsReadOnly(new[] { new BlockDefinitionNameChange("<选集>", newName, "") });
        DefinitionRequest request = new(BlockDefinitionOperation.Create, accepted, ids, ObjectId.Null, definitionPoint, BlockCopyMode.NewReference, BlockNestedCopyPolicy.IndependentClosure, mode);
        DefinitionDatabaseState before = DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default);
        using (new DefinitionStage(database, transaction, request, cancellationToken)) { }
        before.RequireSame(DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default));
        // Counts attribute definitions among the top-level selection only, not those inside nested
        // blocks.
        int attributes = ids.Count(id => transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition);
        string modeText = mode == BlockCreateMode.KeepObjects ? "只建立新定义，保留源实体，不重复插入引用。" : "删除明确选中的顶层实体，创建一个新引用；一次 Undo 恢复。";
        // Invariant culture with the R format keeps the base point round-trippable regardless of
        // locale.
        modeText += System.FormattableString.Invariant($" 基点 WCS=({definitionPoint.X:R},{definitionPoint.Y:R},{definitionPoint.Z:R})，局部 Origin=0，比例1，不换算单位。");
        modeText += " 0层/ByBlock 内容按 CAD 块继承规则显示；Convert 新引用位于当前图层。";
        BlockDefinitionSummary summary = new(BlockDefinitionOperation.Create, accepted, 0, 0, attributes, ids.Length, true, modeText);
        return new BlockDefinitionPreview(database.UnmanagedObject, before, request, summary);
    }

    /// <summary>复验并原子提交一次预览。转换中途失败全部回滚。（FR-BL-060）</summary>
    public BlockDefinitionResult Apply(Database database, BlockDefinitionPreview preview, CancellationToken cancellationToken = default)
    {
        Validate(database); if (preview is null) throw new ArgumentNullException(nameof(preview));
        // A preview built on a different Database instance, compared by unmanaged pointer, is
        // refused as stale.
        if (database.UnmanagedObject != preview.Identity) throw DefinitionDatabaseState.Stale();
        DefinitionDatabaseState.Check(cancellationToken);
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // A fresh capture in the new transaction must equal the analysis snapshot, so any change
        // to the drawing since the preview throws before writing.
        preview.State.RequireSame(DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default));
        // A preview that will not write returns an empty result with the flag false, without
        // requiring undo recording.
        if (!preview.Summary.WillWrite) return new BlockDefinitionResult(Array.Empty<ObjectId>(), ObjectId.Null, 0, 0, false);
        // Undo recording is required before the first write, so the committed operation can be
        // undone as one step.
        if (!database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录；无法保证原子克隆和一次撤销，未执行修改。");
        DefinitionRequest request = preview.Request; Trace($"apply verified preview: {request.Operation}; space={database.CurrentSpaceId.Handle}");

        // These three sets describe the expected difference between before and after, and are
        // passed to Verify.
        Dictionary<ObjectId, string> renamed = new(); HashSet<ObjectId> erasedSources = new(); HashSet<ObjectId> created = new();
        ObjectId selectedReference = ObjectId.Null; ObjectId[] resultEntities = Array.Empty<ObjectId>();
        if (request.Operation == BlockDefinitionOperation.Rename)
        {
            // Pass one moves every changed record to its temporary name, and pass two moves each
            // one to its target. Swapping A and B, for example, goes A→tA, B→tB, then tA→B, tB→A,
            // so no two records ever hold the same name at once.
            for (int i = 0; i < request.Names.Count; i++)
            {
                BlockDefinitionNameChange change = request.Names[i]; if (change.TemporaryName.Length == 0) continue;
                // DowngradeOpen returns the record to read mode before the next record is opened.
                BlockTableRecord temp = (BlockTableRecord)transaction.GetObject(request.Sources[i], OpenMode.ForWrite); temp.Name = change.TemporaryName; temp.DowngradeOpen(); DefinitionDatabaseState.Check(cancellationToken);
            }
            for (int i = 0; i < request.Names.Count; i++)
            {
                BlockDefinitionNameChange change = request.Names[i]; if (change.TemporaryName.Length == 0) continue;
                BlockTableRecord record = (BlockTableRecord)transaction.GetObject(request.Sources[i], OpenMode.ForWrite); record.Name = change.TargetName; record.DowngradeOpen();
                renamed.Add(record.ObjectId, change.TargetName); DefinitionDatabaseState.Check(cancellationToken);
            }
            // The rename check expects no creations or erasures and passes a null space id.
            preview.State.Verify(DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default), renamed, erasedSources, created, ObjectId.Null);
        }
        else
        {
            Dictionary<ObjectId, ObjectId> map;
            using (DefinitionStage stage = new(database, transaction, request, cancellationToken))
            {
                // The stage's construction must not have changed the captured state, the same
                // requirement as at analysis time.
                preview.State.RequireSame(DefinitionDatabaseState.Capture(database, transaction, cancellationToken, null, default));
                // map translates each source id to its clone; created receives the ids of the new
                // objects.
                map = stage.Import(database, transaction, request, cancellationToken, out created);
                Trace($"cloned: mapping={map.Count} created={created.Count}");
                // One result per accepted change: the stage's id for the target name, translated
                // through map to the cloned definition.
                resultEntities = request.Names.Select(name => map[stage.NewDefinitions[name.TargetName]]).ToArray();
                Dictionary<ObjectId, string> expected = new();
                if (request.Operation == BlockDefinitionOperation.Copy && request.CopyMode == BlockCopyMode.MakeSelectedIndependent)
                {
                    BlockReference reference = (BlockReference)transaction.GetObject(request.Sources[0], OpenMode.ForWrite);
                    // The existing reference is repointed to the clone of the root and keeps its
                    // ObjectId. The new definition's id is recorded against the root's handle as
                    // the expected value for the after-capture.
                    reference.BlockTableRecord = map[stage.Root]; selectedReference = reference.ObjectId; expected[reference.BlockTableRecord] = request.Root.Handle.ToString();
                }
                else if (!stage.Reference.IsNull) selectedReference = map[stage.Reference];
                if (request.Operation == BlockDefinitionOperation.Create && request.CreateMode == BlockCreateMode.ConvertToReference)
                {
                    // The owned closure is taken before erasing, so Verify expects every owned
                    // object (attributes included) to disappear, not only the selected ids.
                    erasedSources = DefinitionDatabaseState.OwnedClosure(request.Sources, transaction);
                    foreach (ObjectId id in request.Sources) { DefinitionDatabaseState.Check(cancellationToken); transaction.GetObject(id, OpenMode.ForWrite).Erase(); }
                }
                stage.VerifyImported(map, created, transaction);
                DefinitionDatabaseState.Check(cancellationToken);
                // Only MakeSelectedIndependent passes a selected id, the reference that was
                // repointed.
                ObjectId selected = request.Operation == BlockDefinitionOperation.Copy && request.CopyMode == BlockCopyMode.MakeSelectedIndependent ? request.Sources[0] : ObjectId.Null;
                DefinitionDatabaseState after = DefinitionDatabaseState.Capture(database, transaction, cancellationToken, expected, selected);
                // Verify compares the after-state with the snapshot plus the expected renames,
                // erasures and creations in the current space.
                preview.State.Verify(after, renamed, erasedSources, created, database.CurrentSpaceId);
            }
        }
        DefinitionDatabaseState.Check(cancellationToken);
        // Commit is reached only after every verification has passed.
        transaction.Commit();
        Trace($"committed operation={request.Operation} renamed={renamed.Count} created={created.Count} deleted={erasedSources.Count}");
        // The deleted count is the number of selected sources for ConvertToReference, and zero
        // otherwise.
        return new BlockDefinitionResult(Array.AsReadOnly(resultEntities), selectedReference, renamed.Count, request.Operation == BlockDefinitionOperation.Create && request.CreateMode == BlockCreateMode.ConvertToReference ? request.Sources.Length : 0, true);
    }

    /// <summary>
    /// Depth-first walk over entities, attribute references and nested definitions, followed by an
    /// outside-reference check on the owned closure of everything visited. Returns only the
    /// definition ids.
    /// </summary>
    private static HashSet<ObjectId> Inspect(IEnumerable<ObjectId> roots, Transaction transaction, CancellationToken token)
    {
        // visiting holds the definitions on the current path; definitions holds every definition
        // seen at all.
        HashSet<ObjectId> definitions = new(); HashSet<ObjectId> visiting = new(); HashSet<ObjectId> objects = new();
        void visitEntity(Entity entity)
        {
            DefinitionDatabaseState.Check(token); DefinitionDatabaseState.EnsureEntity(entity, transaction); objects.Add(entity.ObjectId);
            if (entity is not BlockReference reference) return;
            foreach (ObjectId id in reference.AttributeCollection)
            {
                DefinitionDatabaseState.EnsureEntity((AttributeReference)transaction.GetObject(id, OpenMode.ForRead), transaction);
                objects.Add(id);
            }
            BlockTableRecord record = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead); DefinitionDatabaseState.EnsureDefinition(record);
            // Meeting a definition that is already on the current path means it contains itself,
            // directly or through nesting.
            if (visiting.Contains(record.ObjectId)) throw new NotSupportedException("块定义存在循环依赖。");
            // A definition already walked through another path is not walked again. If A holds B
            // twice, B's contents are visited once.
            if (!definitions.Add(record.ObjectId)) return; visiting.Add(record.ObjectId);
            CheckTags(record.Cast<ObjectId>(), transaction);
            foreach (ObjectId id in record) visitEntity((Entity)transaction.GetObject(id, OpenMode.ForRead));
            visiting.Remove(record.ObjectId);
        }
        foreach (ObjectId id in roots) visitEntity((Entity)transaction.GetObject(id, OpenMode.ForRead));
        // Extends entities and definitions with the objects they own, which becomes the closure
        // that outside links are tested against.
        HashSet<ObjectId> closure = DefinitionDatabaseState.OwnedClosure(objects.Concat(definitions), transaction);
        foreach (ObjectId closureId in closure)
        {
            DBObject dbObject = transaction.GetObject(closureId, OpenMode.ForRead);
            DefinitionDatabaseState.EnsureMetadata(dbObject);
            using (ResultBuffer? extended = dbObject.XData)
                if (extended is not null)
                    foreach (TypedValue value in extended.AsArray().Where(x => x.TypeCode == 1005))
                    {
                        long raw = Convert.ToInt64((string)value.Value!, 16);
                        // A zero handle refers to no object and is skipped.
                        if (raw == 0) continue;
                        ObjectId referenced = dbObject.Database.GetObjectId(false, new Handle(raw), 0);
                        // Handles outside the closure are allowed only when they name a symbol
                        // table record that is not a block, such as a layer or style.
                        if (!closure.Contains(referenced) && transaction.GetObject(referenced, OpenMode.ForRead) is not (SymbolTableRecord and not BlockTableRecord))
                            throw new NotSupportedException("XData 包含闭包外对象句柄，不能证明独立复制后关联保持。");
                    }
            // Block table records skip the remaining checks; their contents were already walked.
            if (dbObject is BlockTableRecord) continue;
            // SDK 未导出这些内部定义记录各自的用户序列化规范；源和目标不能合同等价时必须拒绝。
            if (dbObject is BlockBegin or BlockEnd or SequenceEnd)
            {
                using ResultBuffer? extended = dbObject.XData;
                if (extended is not null || !dbObject.ExtensionDictionary.IsNull)
                    throw new NotSupportedException("SDK 内部序列记录带自定义扩展数据，首版无法证明跨库规范化无损。");
            }
            foreach (ObjectId referenced in BlockStoredStateFiler.ReadReferences(dbObject))
            {
                // Links to closure members, to the owner, or to objects that are not live are
                // ignored.
                if (closure.Contains(referenced) || referenced == dbObject.OwnerId || !DefinitionDatabaseState.Live(referenced)) continue;
                DBObject target = transaction.GetObject(referenced, OpenMode.ForRead);
                // Non-block symbol records, dictionaries, and materials, visual styles or plot
                // settings (matched by type name) remain shared after copying. Any other outside
                // target is refused.
                bool shareable = target is SymbolTableRecord and not BlockTableRecord or DBDictionary ||
                    target.GetType().Name is "Material" or "DBVisualStyle" or "PlotSettings";
                if (shareable)
                {
                    continue;
                }
                throw new NotSupportedException("存在闭包外对象引用或未知关联：" + dbObject.Handle + " → " + target.GetType().Name);
            }
        }
        // Returns only definitions; the closure is used for checking and then discarded.
        return definitions;
    }

    /// <summary>
    /// Case-insensitive, so the tags "Tag" and "TAG" count as duplicates among the given ids.
    /// </summary>
    private static void CheckTags(IEnumerable<ObjectId> ids, Transaction transaction)
    {
        HashSet<string> tags = new(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in ids)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute && !tags.Add(attribute.Tag))
                throw new NotSupportedException("重复属性 Tag：" + attribute.Tag);
        }
    }

    /// <summary>
    /// Returns direct references to a root, references that reach a root only through nesting, and
    /// the attribute count of the direct references.
    /// </summary>
    private static (int, int, int) References(DefinitionDatabaseState state, Transaction transaction, HashSet<ObjectId> roots)
    {
        int direct = 0, selfNested = 0, attributes = 0;
        foreach (DefinitionRecord record in state.Records.Values) foreach (ObjectId id in record.Members)
            if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference)
            {
                // A direct reference is counted once, and not again as nested.
                if (roots.Contains(reference.BlockTableRecord)) { direct++; attributes += reference.AttributeCollection.Count; continue; }
                // 访问化简后的块定义闭包判断结构性自引用，而不是按块名字面相等猜测。
                if (reachesRoot(reference.BlockTableRecord, [])) selfNested++;
            }
        return (direct, selfNested, attributes);
        // Follows nested references through the snapshot's records. A definition missing from
        // Records ends that branch with false, and visited prevents endless loops.
        bool reachesRoot(ObjectId id, HashSet<ObjectId> visited)
        {
            if (roots.Contains(id)) return true;
            if (!visited.Add(id) || !state.Records.TryGetValue(id, out DefinitionRecord? candidate)) return false;
            return candidate.Members.Any(child => transaction.GetObject(child, OpenMode.ForRead) is BlockReference reference && reachesRoot(reference.BlockTableRecord, visited));
        }
    }

    private static DefinitionPoint AutomaticPoint(ObjectId[] ids, Transaction transaction, Matrix3d ucs)
    {
        // The basis must be orthonormal and right-handed within 1e-10. Scaled, sheared or mirrored
        // UCS matrices are refused.
        CoordinateSystem3d basis = ucs.CoordinateSystem3d; Vector3d[] axes = [basis.Xaxis, basis.Yaxis, basis.Zaxis];
        if (axes.Any(axis => double.IsNaN(axis.Length) || Math.Abs(axis.Length - 1.0) > 1e-10) ||
            Math.Abs(basis.Xaxis.DotProduct(basis.Yaxis)) > 1e-10 || Math.Abs(basis.Xaxis.DotProduct(basis.Zaxis)) > 1e-10 || Math.Abs(basis.Yaxis.DotProduct(basis.Zaxis)) > 1e-10 ||
            basis.Xaxis.CrossProduct(basis.Yaxis).DotProduct(basis.Zaxis) < 0)
            throw new ArgumentException("自动基点要求正交、等单位的右手 UCS，不接受缩放或剪切基底。");
        // All eight corners of each WCS extents box are moved into UCS space, and the
        // componentwise minimum is taken. With identity and boxes (1,2,0)-(3,4,0) and
        // (0,5,0)-(2,6,0), the result is (0,2,0). That minimum is then mapped back to WCS.
        Matrix3d inverse = ucs.Inverse(); List<Point3d> points = new();
        foreach (ObjectId id in ids)
        {
            Extents3d extents = ((Entity)transaction.GetObject(id, OpenMode.ForRead)).GeometricExtents;
            foreach (double x in new[] { extents.MinPoint.X, extents.MaxPoint.X }) foreach (double y in new[] { extents.MinPoint.Y, extents.MaxPoint.Y }) foreach (double z in new[] { extents.MinPoint.Z, extents.MaxPoint.Z })
                points.Add(new Point3d(x, y, z).TransformBy(inverse));
        }
        Point3d localMin = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        Point3d wcs = localMin.TransformBy(ucs); return new(wcs.X, wcs.Y, wcs.Z);
    }

    private static Entity TopEntity(Database database, Transaction transaction, ObjectId id)
    {
        // The id must belong to this same Database instance and be owned by the current space.
        // Attribute references are refused even when top-level lookup would find them.
        if (!DefinitionDatabaseState.Live(id) || id.Database.UnmanagedObject != database.UnmanagedObject || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != database.CurrentSpaceId || entity is AttributeReference)
            throw new ArgumentException("必须选择当前空间顶层实体，不能单独选择附属属性。");
        return entity;
    }
    private static string[] Names(BlockTable table, Transaction transaction) => table.Cast<ObjectId>().Select(id => ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name).ToArray();
    /// <summary>
    /// Applies the planner's own rules first, then AutoCAD's symbol-name check with vertical bars
    /// disallowed.
    /// </summary>
    private static void ValidateName(string name) { BlockDefinitionNamePlanner.ValidateName(name); SymbolUtilityServices.ValidateSymbolName(name, false); }
    /// <summary>
    /// NaN and infinities are rejected for each coordinate.
    /// </summary>
    private static void ValidatePoint(DefinitionPoint point) { if (new[] { point.X, point.Y, point.Z }.Any(x => double.IsNaN(x) || double.IsInfinity(x))) throw new ArgumentException("坐标必须有限。"); }
    private static void Validate(Database database) { if (database is null) throw new ArgumentNullException(nameof(database)); if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("定义管理服务必须拥有独立事务，请先结束外层事务。"); }
    /// <summary>
    /// With Conditional("DEBUG"), calls and their interpolated arguments are removed from non-DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")] private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit][DefinitionManagement] " + message);
}
