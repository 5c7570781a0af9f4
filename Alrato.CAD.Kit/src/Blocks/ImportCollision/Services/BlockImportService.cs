/*
 * Imports a block definition, and the layers, linetypes, text styles, dimension styles and nested
 * blocks it depends on, from another DWG file into a target drawing, then inserts one reference to
 * it. The work runs in two phases. Analyze builds a preview from name bindings, the affected
 * references and a SHA-256 fingerprint of the target state, and changes nothing. Apply rebuilds
 * the same plan and throws as stale if any part differs, then clones, renames, replaces definition
 * contents and inserts, all inside one transaction. Both phases go through CreateBindings,
 * ReadReplacements, EnsureFinalGraph and ReadTargetState, so their plans can be compared. Every
 * check throws before Commit, so a failure rolls back the whole batch.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.Common;
using Alrato.CAD.Kit.Blocks.ImportCollision.Calculation;
using Alrato.CAD.Kit.Blocks.ImportCollision.Models;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

/// <summary>
/// Holds no instance state. Each public method opens its own source wrapper and its own
/// transactions, and disposes them before it returns.
/// </summary>
public sealed class BlockImportService
{
    /// <summary>
    /// Kind key for block-table bindings. It is matched in Table and compared with
    /// ImportSymbolBinding.Kind throughout.
    /// </summary>
    private const string BlockKind = "Block";

    /// <summary>
    /// Lists the block names a caller may pick from the source file. The transaction is never
    /// committed, so disposing it only ends the reads. Names come back sorted case-insensitively,
    /// together with the source path, its hash and its insertion units as text.
    /// </summary>
    public BlockImportSourceCatalog ReadSourceCatalog(string sourcePath, CancellationToken cancellationToken = default)
    {
        using var source = new BlockImportSource(sourcePath, cancellationToken);
        using var transaction = source.Database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)transaction.GetObject(source.Database.BlockTableId, OpenMode.ForRead);
        var visibleNames = new List<string>();
        foreach (ObjectId blockId in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            // A block is listed only if it is not a layout, anonymous, dynamic, external,
            // overlay-attached, dependent or annotative block. Its base point must also be exactly
            // (0,0,0), so a base point of (0.001,0,0) hides the block.
            if (!record.IsLayout && !record.IsAnonymous && !record.IsDynamicBlock &&
                !record.IsFromExternalReference && !record.IsFromOverlayReference &&
                !record.IsDependent && record.Annotative != AnnotativeStates.True &&
                record.Origin.X == 0 && record.Origin.Y == 0 && record.Origin.Z == 0)
                visibleNames.Add(record.Name);
        }

        return new BlockImportSourceCatalog(source.Path, source.Hash,
            source.Database.Insunits.ToString(),
            visibleNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly());
    }

    /// <summary>
    /// Builds a preview without writing to the target. The target transaction ends without Commit,
    /// so everything read here leaves the drawing unchanged.
    /// </summary>
    public BlockImportPreview Analyze(Database database, BlockImportRequest request,
        BlockImportOptions? options = null, CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        ValidateRequest(database, request);
        options ??= new BlockImportOptions();

        using var source = new BlockImportSource(request.SourcePath!, cancellationToken);
        source.Prepare(request);
        using var transaction = database.TransactionManager.StartTransaction();
        // Bindings must come first because ReadReplacements relies on their Replace flags and
        // TargetIds, and EnsureFinalGraph relies on their final names.
        var symbols = CreateBindings(database, transaction, source, options);
        var replacements = ReadReplacements(database, transaction, source, symbols, cancellationToken);
        // Passes the planned name graph to BlockImportGraph.DependencyOrder. The returned order is
        // discarded here, so only an exception from that call affects the result.
        EnsureFinalGraph(database, transaction, source, symbols);
        var changes = symbols.Select(binding => new BlockImportNameChange(binding.Kind,
            binding.SourceName, binding.FinalName, binding.Replace)).ToList().AsReadOnly();
        // The root is the single block binding whose SourceName equals source.RootKey. Single
        // throws if there is no such binding or more than one.
        var summary = new BlockImportSummary(source.Path!, source.Hash,
            symbols.Single(binding => binding.Kind == BlockKind && binding.SourceName == source.RootKey).FinalName,
            source.Database.Insunits.ToString(), database.Insunits.ToString(), changes,
            replacements.References.Count, replacements.Indirect.Count,
            replacements.AddedAttributes, replacements.ExtraAttributes, replacements.Spaces.AsReadOnly());
        // This hash is taken after the plan is known, because it covers the references and
        // definitions the plan will touch. Apply recomputes it and compares the two strings.
        var targetState = ReadTargetState(database, transaction, replacements, cancellationToken);
        Trace($"analyze source={source.Path} root={summary.RootName} symbols={symbols.Count} replace={symbols.Count(item => item.Replace)} refs={summary.DirectReferences}");
        return new BlockImportPreview(database, request, options, summary, targetState, symbols);
    }

    /// <summary>
    /// Carries out a preview. It first proves that nothing the preview relied on has changed, then
    /// does all writes in one transaction that is committed only after every check passes.
    /// </summary>
    public BlockImportResult Apply(Database database, BlockImportPreview preview,
        CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Ties the preview to the same native database instance, not just to a database with equal
        // content.
        if (database.UnmanagedObject != preview.TargetIdentity)
            throw new ArgumentException("预览属于其他数据库。", nameof(preview));
        if (database.CurrentSpaceId != preview.CurrentSpace) throw Stale();
        // Refuses to run without undo recording, so the import can later be undone as a unit. The
        // exception is thrown before anything is opened for write.
        if (!database.UndoRecording)
            throw new InvalidOperationException("未启用撤销记录，本次未修改；请先启用撤销后重新预览。");
        ValidateRequest(database, preview.Request);

        using var source = new BlockImportSource(preview.Request.SourcePath!, cancellationToken);
        // A changed source file gives a different hash, so the preview is stale even if every name
        // still matches.
        if (source.Hash != preview.Summary.SourceSha256) throw Stale();
        source.Prepare(preview.Request);
        using var transaction = database.TransactionManager.StartTransaction();
        var currentSpace = preview.CurrentSpace;
        // Captured before any writes. The new reference takes the current layer through
        // SetDatabaseDefaults, and later checks require that layer to be unchanged.
        var originalLayer = database.Clayer;
        var symbols = CreateBindings(database, transaction, source, preview.Options);
        var replacements = ReadReplacements(database, transaction, source, symbols, cancellationToken);
        // Compares the rebuilt bindings with the preview's bindings, element by element and in
        // order (blocks, then Layer, Linetype, TextStyle, DimStyle). It also compares the
        // recomputed target fingerprint, so any rename, new reference or edited entity since
        // Analyze counts as stale.
        if (!symbols.SequenceEqual(preview.Symbols) ||
            ReadTargetState(database, transaction, replacements, cancellationToken) != preview.TargetState)
            throw Stale();
        EnsureFinalGraph(database, transaction, source, symbols);
        // The current layer must be unlocked, because the inserted reference lands on it.
        EnsureWritableLayer(originalLayer, transaction);
        // Snapshots each definition that will be replaced. Verify checks these snapshots after the
        // edits, and the finally block uses them to undo metadata that rolling back the
        // transaction would not restore.
        var definitionStates = replacements.Definitions
            .Select(id => new BlockImportDefinitionState(
                (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead), transaction)).ToArray();
        // Stays false on every throw path. It is set only after Commit, so the finally block can
        // tell a failure from a success.
        var committed = false;
        try
        {
        var currentSpaceId = currentSpace;
        // The entity order of the current space before the import. At the end, that space must
        // equal this list with only the new reference appended.
        var originalOrder = ((BlockTableRecord)transaction.GetObject(currentSpaceId, OpenMode.ForRead))
            .Cast<ObjectId>().ToArray();
        // Records placement, symbology and metadata for each existing reference to a replaced
        // block. After the rebuild, none of these may differ.
        var originalStates = replacements.References
            .ToDictionary(id => id, id => ReferenceState((BlockReference)transaction.GetObject(id, OpenMode.ForRead)));
        var originalMetadataStates = replacements.References
            .ToDictionary(id => id, id => BlockMetadataState.Capture(transaction.GetObject(id, OpenMode.ForRead),
                transaction));
        // Holds each existing reference's attribute ids. ValidateFinalAttributes adds the newly
        // created ids to these sets and then requires an exact match.
        var originalAttributeIds = replacements.References
            .ToDictionary(id => id, id => new HashSet<ObjectId>(((BlockReference)transaction.GetObject(id,
                OpenMode.ForRead)).AttributeCollection.Cast<ObjectId>()));
        // Fingerprints every existing attribute on the affected references, so that changed
        // values, positions or formats are caught later.
        var originalAttributeStates = replacements.References
            .SelectMany(id => ((BlockReference)transaction.GetObject(id, OpenMode.ForRead)).AttributeCollection.Cast<ObjectId>())
            .ToDictionary(id => id, id => BlockImportFingerprint.Read(transaction.GetObject(id, OpenMode.ForRead)));
        // Maps each binding to its source ObjectId by exact name. Single throws if a name resolves
        // to no record or to more than one.
        var sourceIds = ResolveSourceIds(source, symbols);

        // Renames every bound source record to a random name that is absent from both the source
        // table and the target table. With DuplicateRecordCloning.Ignore, a source record whose
        // name already exists in the target is not cloned and maps to the existing record. A fresh
        // name forces a real clone, which the IsCloned check after cloning enforces.
        using (var sourceTransaction = source.Database.TransactionManager.StartTransaction())
        {
            // Reads each source block's DrawOrderTableId and discards it. This happens inside this
            // committed source transaction, before any cloning. The draw-order pass below reads
            // the same property again for the same blocks.
            foreach (var blockId in source.Blocks.Keys)
                _ = ((BlockTableRecord)sourceTransaction.GetObject(blockId, OpenMode.ForRead)).DrawOrderTableId;

            foreach (ImportSymbolBinding binding in symbols)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourceRecord = (SymbolTableRecord)sourceTransaction.GetObject(sourceIds[binding], OpenMode.ForWrite);
                var sourceTable = (SymbolTable)sourceTransaction.GetObject(sourceRecord.OwnerId, OpenMode.ForRead);
                var targetTable = Table(database, transaction, binding.Kind);
                string name;
                // Retries until the name is free in both tables. A "N"-formatted Guid adds 32 hex
                // digits after the prefix.
                do name = "_FsCadImport_" + Guid.NewGuid().ToString("N");
                while (sourceTable.Has(name) || targetTable.Has(name));
                sourceRecord.Name = name;
            }
            // Commits the renames to the source database in memory, so that WblockCloneObjects
            // sees the temporary names.
            sourceTransaction.Commit();
        }

        Trace("clone-start");
        cancellationToken.ThrowIfCancellationRequested();
        // Accumulates the source-to-target ids from every clone call. newlyCloned keeps only
        // targets that were actually created, not those that merely mapped onto an existing
        // record.
        var mapping = new Dictionary<ObjectId, ObjectId>();
        var newlyCloned = new HashSet<ObjectId>();
        // Clones one batch. It checks that the batch pulled in no unplanned symbol, then merges
        // the pairs into mapping. Null keys or values are skipped.
        void Clone(ObjectIdCollection identifiers, ObjectId owner)
        {
            using var idMapping = new IdMapping();
            source.Database.WblockCloneObjects(identifiers, owner, idMapping,
                DuplicateRecordCloning.Ignore, false);
            ValidateCloneClosure(source, sourceIds.Values, idMapping);
            foreach (IdPair pair in idMapping)
            {
                if (pair.Key.IsNull || pair.Value.IsNull) continue;
                // Once a symbol has been cloned under its temporary name, a later batch that
                // references it maps onto that same record. If a later batch maps a source id to a
                // different target, the batch aborts.
                if (mapping.TryGetValue(pair.Key, out ObjectId existingTargetId) && existingTargetId != pair.Value)
                    throw new InvalidOperationException("多次克隆的同一源对象映射不一致，整批回滚。");
                mapping[pair.Key] = pair.Value;
                if (pair.IsCloned) newlyCloned.Add(pair.Value);
            }
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Symbol tables are cloned before the root block, each into its own table. The block clone
        // then finds those records already present and maps onto them instead of creating copies.
        string[] kinds = ["TextStyle", "Linetype", "Layer", "DimStyle"];
        foreach (var kind in kinds)
        {
            var ordered = symbols.Where(binding => binding.Kind == kind)
                .Select(binding => sourceIds[binding]).ToArray();
            if (ordered.Length == 0) continue;
            Clone(new ObjectIdCollection(ordered), Table(database, transaction, kind).ObjectId);
        }
        // Cloning the root into the block table brings in its nested blocks and entities.
        Clone(new ObjectIdCollection([source.RootId]), database.BlockTableId);

        // Every binding must have produced a freshly created clone. Each clone is then renamed to
        // its staging name, which equals the final name unless the binding replaces an existing
        // definition.
        var importedBlocks = new Dictionary<ImportSymbolBinding, ObjectId>();
        foreach (ImportSymbolBinding binding in symbols)
        {
            if (!mapping.TryGetValue(sourceIds[binding], out ObjectId cloneId) || !newlyCloned.Contains(cloneId))
                throw new InvalidOperationException("无法完整保留源符号，导入已回滚：" +
                    binding.Kind + " " + binding.SourceName);
            var record = (SymbolTableRecord)transaction.GetObject(cloneId, OpenMode.ForWrite);
            record.Name = binding.StagingName;
            importedBlocks.Add(binding, cloneId);
        }

        // Renames the source records to their staging names as well. If another source record
        // already holds a staging name, that record is first moved aside to a random
        // "_FsCadExpected_" name, so that no two source records share a name.
        using (var sourceTransaction = source.Database.TransactionManager.StartTransaction())
        {
            foreach (ImportSymbolBinding binding in symbols)
            {
                var sourceSymbol = (SymbolTableRecord)sourceTransaction.GetObject(sourceIds[binding], OpenMode.ForWrite);
                var sourceSymbolTable = (SymbolTable)sourceTransaction.GetObject(sourceSymbol.OwnerId, OpenMode.ForRead);
                if (sourceSymbolTable.Has(binding.StagingName) &&
                    sourceSymbolTable[binding.StagingName] != sourceSymbol.ObjectId)
                    ((SymbolTableRecord)sourceTransaction.GetObject(sourceSymbolTable[binding.StagingName], OpenMode.ForWrite)).Name =
                        "_FsCadExpected_" + Guid.NewGuid().ToString("N");
                sourceSymbol.Name = binding.StagingName;
            }
            // Despite the name, this set holds the source ObjectIds of blocks that replace
            // existing definitions. Dimension and dimension-style arrowhead properties are
            // compared against it.
            var staleReplacementDimStyles = new HashSet<ObjectId>(
                symbols.Where(binding => binding.Kind == BlockKind && binding.Replace)
                    .Select(binding => sourceIds[binding]));
            // Only source objects that took part in the clone are inspected.
            foreach (ObjectId sourceId in mapping.Keys)
            {
                var dependent = sourceTransaction.GetObject(sourceId, OpenMode.ForRead);
                if (dependent is Dimension dimension &&
                    new[] { dimension.Dimblk, dimension.Dimblk1, dimension.Dimblk2 }
                        .Any(staleReplacementDimStyles.Contains))
                {
                    // Writes each arrowhead block property back with the value just read, on
                    // dimensions whose arrowhead is a replaced source block. This happens after
                    // those blocks received their staging names.
                    dimension.UpgradeOpen();
                    dimension.Dimblk = dimension.Dimblk;
                    dimension.Dimblk1 = dimension.Dimblk1;
                    dimension.Dimblk2 = dimension.Dimblk2;
                }
                else if (dependent is DimStyleTableRecord dimStyle &&
                    new[] { dimStyle.Dimblk, dimStyle.Dimblk1, dimStyle.Dimblk2, dimStyle.Dimldrblk }
                        .Any(staleReplacementDimStyles.Contains))
                {
                    // A dimension style may already be open for write from the rename loop above
                    // when it is a bound symbol, so UpgradeOpen is called only when needed.
                    if (!dimStyle.IsWriteEnabled) dimStyle.UpgradeOpen();
                    dimStyle.Dimblk = dimStyle.Dimblk;
                    dimStyle.Dimblk1 = dimStyle.Dimblk1;
                    dimStyle.Dimblk2 = dimStyle.Dimblk2;
                    dimStyle.Dimldrblk = dimStyle.Dimldrblk;
                }
            }
            sourceTransaction.Commit();
        }

        // Canonical layers and linetypes (layer "0", ByLayer, ByBlock, Continuous) get no binding
        // and are never renamed. Their clone must be the target record of the same name. For
        // example, if source layer "0" mapped to any id other than the target's "0", the clone
        // made a renamed copy and the import throws.
        foreach (string kind in new[] { "Layer", "Linetype" })
        {
            if (!source.Symbols.TryGetValue(kind, out Dictionary<ObjectId, string>? canonicalSymbols))
                continue;
            foreach (KeyValuePair<ObjectId, string> pair in canonicalSymbols
                .Where(item => IsCanonical(kind, item.Value)))
                if (mapping.TryGetValue(pair.Key, out ObjectId cloneId) &&
                    cloneId != Table(database, transaction, kind)[pair.Value])
                    throw new InvalidOperationException("保留符号被SDK改名克隆，需要显式重绑定：" + kind + " " + pair.Value);
        }

        // This transaction only reads the source draw orders and is never committed. Every block
        // in source.Blocks, anonymous ones included, must have a clone mapping, or the import
        // throws.
        using (var sourceTransaction = source.Database.TransactionManager.StartTransaction())
        {
            // Re-sort each definition independently after the SDK has completed the whole closure.
            foreach (ObjectId sourceRecordId in source.Blocks.Keys)
            {
                if (!mapping.TryGetValue(sourceRecordId, out ObjectId cloneRecordId))
                    throw new InvalidOperationException("缺少块定义克隆映射。");
                var sourceRecord = (BlockTableRecord)sourceTransaction.GetObject(sourceRecordId, OpenMode.ForRead);
                // Builds the clone's draw order by translating the source block's full draw order
                // through mapping. An entity without a mapping aborts the import, and a block with
                // no entities is skipped.
                var sourceOrder = ((DrawOrderTable)sourceTransaction.GetObject(sourceRecord.DrawOrderTableId,
                    OpenMode.ForRead)).GetFullDrawOrder(0);
                var targetOrder = new ObjectIdCollection();
                foreach (ObjectId sourceEntityId in sourceOrder)
                {
                    if (!mapping.TryGetValue(sourceEntityId, out ObjectId cloneEntityId))
                        throw new InvalidOperationException("绘图顺序中的实体缺少克隆映射。");
                    targetOrder.Add(cloneEntityId);
                }
                if (targetOrder.Count == 0) continue;
                var targetRecord = (BlockTableRecord)transaction.GetObject(mapping[sourceRecordId], OpenMode.ForWrite);
                // Applies the translated order to the cloned block's own draw order table.
                RestoreOrder((DrawOrderTable)transaction.GetObject(targetRecord.DrawOrderTableId, OpenMode.ForWrite), targetOrder);
            }
        }

        // Maps each staged replacement clone to the existing definition it replaces. For example,
        // staged clone C for target T gives the entry C→T.
        var aliases = importedBlocks.Where(pair => pair.Key.Replace)
            .ToDictionary(pair => pair.Value, pair => pair.Key.TargetId);
        // Starts as a copy of mapping. Any source id whose clone is a staged replacement is
        // redirected to the target definition: if source S cloned to C and C→T, then
        // rewritten[S]=T. BlockImportContentState.Verify receives this map.
        var rewritten = new Dictionary<ObjectId, ObjectId>(mapping);
        foreach (var pair in aliases)
            foreach (ObjectId mappedSourceId in mapping.Where(item => item.Value == pair.Key).Select(item => item.Key))
                rewritten[mappedSourceId] = pair.Value;
        // The reverse of mapping: clone id to the first source id that produced it. It translates
        // ids from the content copy below back to source ids.
        var cloneSources = mapping.GroupBy(pair => pair.Value)
            .ToDictionary(group => group.Key, group => group.First().Key);
        // Only objects created by this import are visited. Their block references and dimension
        // arrowheads are moved off staged clones and onto the target definitions.
        foreach (ObjectId cloneId in mapping.Values.Distinct())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!newlyCloned.Contains(cloneId) || cloneId.IsNull || !cloneId.IsValid || cloneId.IsErased) continue;
            RemapBlockPointers(transaction.GetObject(cloneId, OpenMode.ForRead), aliases);
        }
        Trace("clone-complete");

        // Empties every target definition that is being replaced before any of them is refilled.
        // Existing references keep pointing at the same definition ids.
        foreach (ImportSymbolBinding binding in symbols.Where(item => item.Replace))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = (BlockTableRecord)transaction.GetObject(binding.TargetId, OpenMode.ForWrite);
            foreach (ObjectId id in target)
            {
                cancellationToken.ThrowIfCancellationRequested();
                transaction.GetObject(id, OpenMode.ForWrite).Erase();
            }
        }

        foreach (ImportSymbolBinding binding in symbols.Where(item => item.Replace))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = (BlockTableRecord)transaction.GetObject(binding.TargetId, OpenMode.ForWrite);
            var sourceRecord = (BlockTableRecord)transaction.GetObject(importedBlocks[binding], OpenMode.ForRead);
            var sourceOrderTable = (DrawOrderTable)transaction.GetObject(sourceRecord.DrawOrderTableId, OpenMode.ForRead);
            var sourceOrder = sourceOrderTable.GetFullDrawOrder(0);
            using var contentMap = new IdMapping();
            // Copies the staged clone's entities into the target definition in draw order.
            // contentMap pairs each staged entity with its copy inside the target.
            database.DeepCloneObjects(sourceOrder, target.ObjectId, contentMap, false);
            foreach (IdPair pair in contentMap)
            {
                // Through cloneSources, each copy is recorded against its original source id.
                // Content verification can then follow a source entity to the copy that remains
                // after the staged definition is erased.
                if (pair.Value.IsNull ||
                    !cloneSources.TryGetValue(pair.Key, out ObjectId originalId)) continue;
                rewritten[originalId] = pair.Value;
                if (pair.IsCloned) newlyCloned.Add(pair.Value);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Rebuilds the draw order for the refilled target. It uses the staged order, keeping
            // only entities that were actually copied.
            var newOrder = new ObjectIdCollection(sourceOrderTable.GetFullDrawOrder(0).Cast<ObjectId>()
                .Where(id => contentMap.Contains(id) && contentMap[id].IsCloned)
                .Select(id => contentMap[id].Value).ToArray());
            if (newOrder.Count != 0)
                RestoreOrder((DrawOrderTable)transaction.GetObject(target.DrawOrderTableId, OpenMode.ForWrite), newOrder);
            Trace("replace " + binding.FinalName);
        }

        var missingAttributeCount = 0;
        var expectedInsertedState = new Dictionary<ObjectId, string>();
        // The same root lookup as in Analyze, so its FinalName is the root name reported in the
        // result.
        var rootBinding = symbols.Single(binding => binding.Kind == BlockKind && binding.SourceName == source.RootKey);
        ObjectId insertedId;
        string insertedState;
        // New attributes and the inserted reference are added through this open-close transaction,
        // which is committed once all of them exist.
        using (var temporaryTransaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            // Fills in non-constant attributes that the new definition has and an existing
            // reference lacks. expectedInsertedState collects each new attribute's canonical state
            // for ValidateFinalAttributes.
            foreach (ObjectId referenceId in replacements.References)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var reference = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForRead);
                missingAttributeCount += AddMissingAttributes(reference, transaction, expectedInsertedState,
                    temporaryTransaction);
            }

            // Erases the staged replacement clones. Their contents now live in the targets, and
            // pointers to them were remapped. ValidateNoTemporaryPointers later confirms that
            // nothing still refers to them.
            foreach (ImportSymbolBinding binding in symbols.Where(item => item.Replace))
                transaction.GetObject(importedBlocks[binding], OpenMode.ForWrite).Erase();

            // When the root replaces an existing definition, the new reference uses that existing
            // definition. Otherwise it uses the freshly imported clone.
            ObjectId insertedTarget = rootBinding.Replace ? rootBinding.TargetId : importedBlocks[rootBinding];
            var currentBlockSpace = (BlockTableRecord)transaction.GetObject(currentSpace, OpenMode.ForWrite);
            // Checks again, just before writing the reference, that the current space and current
            // layer are the ones the preview used.
            if (database.CurrentSpaceId != currentSpace || database.Clayer != originalLayer) throw Stale();
            var placement = preview.Request.Placement;
            var inserted = new BlockReference(new Point3d(placement.X, placement.Y, placement.Z), insertedTarget);
            try
            {
                // Applies the database's current defaults, including the current layer. The layer
                // check after insertion depends on this.
                inserted.SetDatabaseDefaults(database);
                inserted.ScaleFactors = new Scale3d(placement.Scale);
                inserted.Rotation = placement.Rotation;
                // Taken before the reference is appended, without identity, using the placeholders
                // "new" and "owner". The final check compares the same form after appending.
                insertedState = ReferenceState(inserted, false);
                currentBlockSpace.AppendEntity(inserted);
                insertedId = inserted.ObjectId;
                temporaryTransaction.AddNewlyCreatedDBObject(inserted, true);
                missingAttributeCount += AddMissingAttributes(inserted, transaction, expectedInsertedState, temporaryTransaction);
                temporaryTransaction.Commit();
            }
            finally
            {
                // Dispose runs on both the success and failure paths once the open-close
                // transaction has taken the reference.
                inserted?.Dispose();
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Rebuilding definitions and adding attributes must not have changed any existing
        // reference's placement, symbology or metadata.
        foreach (KeyValuePair<ObjectId, string> before in originalStates)
            if (ReferenceState((BlockReference)transaction.GetObject(before.Key, OpenMode.ForRead)) != before.Value ||
                BlockMetadataState.Capture(transaction.GetObject(before.Key, OpenMode.ForRead), transaction) !=
                    originalMetadataStates[before.Key])
                throw new InvalidOperationException("既有引用的受保护属性发生变化，整批回滚。");
        // Existing attribute values, positions and formats must be identical to the snapshot.
        foreach (KeyValuePair<ObjectId, string> before in originalAttributeStates)
            if (BlockImportFingerprint.Read(transaction.GetObject(before.Key, OpenMode.ForRead)) != before.Value)
                throw new InvalidOperationException("既有属性值、位置或格式发生变化，整批回滚。");
        ValidateFinalNames(database, transaction, symbols, importedBlocks);
        ValidateNoTemporaryPointers(database, transaction, aliases.Keys);
        // Each replaced definition is checked against its snapshot. newlyCloned tells Verify which
        // entities were created by the import.
        foreach (var state in definitionStates)
            state.Verify(transaction, newlyCloned);
        // Compares the imported content with the source, using rewritten to locate each source
        // object's final target object.
        BlockImportContentState.Verify(source, database, transaction, rewritten, symbols, sourceIds, cancellationToken);
        var newReference = (BlockReference)transaction.GetObject(insertedId, OpenMode.ForRead);
        var finalBlockSpace = (BlockTableRecord)transaction.GetObject(currentSpace, OpenMode.ForRead);
        using ResultBuffer? insertedExtendedData = newReference.XData;
        // The new reference must sit in the planned space on the original layer, keep the
        // pre-append state, and carry no xdata, fields, extension dictionary or persistent
        // reactors. The current space must equal its original entity list followed by exactly this
        // reference.
        if (newReference.OwnerId != currentSpace || newReference.LayerId != originalLayer ||
            ReferenceState(newReference, false) != insertedState || insertedExtendedData != null ||
            newReference.HasFields || !newReference.ExtensionDictionary.IsNull ||
            newReference.GetPersistentReactorIds().Count != 0 ||
            !originalOrder.Concat([insertedId]).SequenceEqual(finalBlockSpace.Cast<ObjectId>()))
            throw new InvalidOperationException("新增引用或当前空间的内容不符合插入计划，整批回滚。");
        // This call adds the inserted reference and the new attribute ids to originalAttributeIds,
        // so the dictionary is changed in place.
        ValidateFinalAttributes(transaction, insertedId, expectedInsertedState, originalAttributeIds);
        cancellationToken.ThrowIfCancellationRequested();
        // Last stale check before Commit. If the current space or layer changed during the run,
        // the batch is dropped.
        if (database.CurrentSpaceId != currentSpace || database.Clayer != originalLayer) throw Stale();

        // Replace is only ever set on block bindings, so the second count is the number of
        // replaced definitions. The first count is the number of block definitions added under
        // their own names.
        var result = new BlockImportResult(rootBinding.FinalName,
            symbols.Count(item => item.Kind == BlockKind && !item.Replace),
            symbols.Count(item => item.Replace), missingAttributeCount);
        Trace("commit");
        transaction.Commit();
        committed = true;
        return result;
        }
        finally
        {
            // Rolling back the transaction undoes database edits. Metadata kept outside the
            // transaction is restored from the snapshots only when the commit was not reached.
            if (!committed)
                foreach (BlockImportDefinitionState state in definitionStates)
                    state.RestoreNonTransactionalMetadata(transaction);
        }
    }

    /// <summary>
    /// Decides, for each incoming symbol, its requested name, its final name in the target, whether
    /// it replaces an existing block, and the staging name used while cloning. The result order,
    /// blocks first and then Layer, Linetype, TextStyle and DimStyle, is part of what Apply
    /// compares with SequenceEqual.
    /// </summary>
    private static IReadOnlyList<ImportSymbolBinding> CreateBindings(Database database, Transaction transaction,
        BlockImportSource source, BlockImportOptions options)
    {
        var result = new List<ImportSymbolBinding>();
        // Used only to read IsAnonymous on source blocks. It is disposed in the finally block
        // without a commit.
        var sourceTransaction = source.Database.TransactionManager.StartTransaction();
        void Add(string kind, Dictionary<ObjectId, string> incoming)
        {
            var existing = Table(database, transaction, kind);
            // Occupied names are the existing target names plus every incoming name, with the root
            // replaced by its requested name. The allocator then never hands out a name that
            // another incoming symbol will claim.
            var occupied = existing.Cast<ObjectId>()
                .Select(id => ((SymbolTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name)
                .Concat(incoming.Values.Select(name => kind == BlockKind && name == source.RootKey ? source.RootRequestedName : name))
                .ToArray();
            var allocator = new BlockImportNameAllocator(occupied);
            var assignedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Root has its preview name first. Dependencies follow in deterministic name order.
            foreach (KeyValuePair<ObjectId, string> pair in incoming
                .OrderByDescending(item => kind == BlockKind && item.Value == source.RootKey)
                .ThenBy(item => item.Value, StringComparer.OrdinalIgnoreCase))
            {
                string requestedName = kind == BlockKind && pair.Value == source.RootKey
                    ? source.RootRequestedName : pair.Value;
                // Canonical layers and linetypes get no binding. After cloning, Apply checks that
                // they mapped onto the target's own records.
                if (IsCanonical(kind, requestedName)) continue;
                SymbolUtilityServices.ValidateSymbolName(requestedName, false);
                bool exists = existing.Has(requestedName);
                // Only blocks can replace. The decision is looked up by source name, and
                // ReplaceTarget requires an existing target of the requested name.
                bool replace = kind == BlockKind && options.Decisions.TryGetValue(pair.Value, out var decision) &&
                    decision == BlockImportConflictAction.ReplaceTarget;
                if (replace && !exists)
                    throw new ArgumentException("目标中不存在可替换定义：" + requestedName);
                // assignedTargets compares names case-insensitively. For example, a root requested
                // as "Panel" and a nested source block "PANEL" cannot both replace the target
                // "Panel".
                if (replace && assignedTargets.Contains(requestedName))
                    throw new ArgumentException("多个传入定义不能同时替换同一个目标：" + requestedName);
                // When a block does not replace, it keeps its requested name unless the target has
                // it or an earlier binding in this batch took it. For example, incoming "Door"
                // with target "Door" and no decision gets a name from the allocator. With
                // ReplaceTarget it keeps "Door" and gets a separate allocated staging name.
                string finalName = !replace && (exists || assignedTargets.Contains(requestedName))
                    ? allocator.Allocate(requestedName) : requestedName;
                assignedTargets.Add(finalName);
                string staging = replace ? allocator.Allocate(requestedName) : finalName;
                SymbolUtilityServices.ValidateSymbolName(staging, false);
                result.Add(new ImportSymbolBinding(kind, pair.Value, requestedName, finalName, replace,
                    exists ? existing[requestedName] : ObjectId.Null, staging));
            }
        }

        try
        {
            // Anonymous source blocks get no binding. ValidateCloneClosure lets them through as
            // clone by-products.
            Add(BlockKind, source.Blocks.Where(pair => !((BlockTableRecord)sourceTransaction
                .GetObject(pair.Key, OpenMode.ForRead)).IsAnonymous).ToDictionary(pair => pair.Key, pair => pair.Value));
            foreach (string kind in new[] { "Layer", "Linetype", "TextStyle", "DimStyle" })
                if (source.Symbols.TryGetValue(kind, out var incoming))
                    Add(kind, incoming);
            // Each conflict decision must name a bound block, compared case-insensitively. A
            // decision for a block outside the import is rejected.
            foreach (var decision in options.Decisions)
                if (!result.Any(item => item.Kind == BlockKind &&
                    string.Equals(item.SourceName, decision.Key, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("冲突决策引用了本次导入闭包以外的块：" + decision.Key);
            return result.AsReadOnly();
        }
        finally { sourceTransaction.Dispose(); }
    }

    /// <summary>
    /// Finds the source record for each binding by exact SourceName. Single throws if no record
    /// matches or several do.
    /// </summary>
    private static Dictionary<ImportSymbolBinding, ObjectId> ResolveSourceIds(BlockImportSource source,
        IReadOnlyList<ImportSymbolBinding> bindings) =>
        bindings.ToDictionary(binding => binding, binding => binding.Kind == BlockKind
            ? source.Blocks.Single(pair => pair.Value == binding.SourceName).Key
            : source.Symbols[binding.Kind].Single(pair => pair.Value == binding.SourceName).Key);

    /// <summary>
    /// Gathers what replacing each target definition will affect: the definitions themselves, the
    /// direct references outside other replaced definitions, the nested (indirect) references, the
    /// layout or block names that contain them, and the attribute counts reported in the summary.
    /// </summary>
    private static ReplacementState ReadReplacements(Database database, Transaction transaction,
        BlockImportSource source, IReadOnlyList<ImportSymbolBinding> symbols, CancellationToken cancellation)
    {
        var result = new ReplacementState();
        var replacementIds = new HashSet<ObjectId>(
            symbols.Where(item => item.Replace).Select(item => item.TargetId));
        // Reads the source attribute definitions. It is never committed.
        using var exactPlan = source.Database.TransactionManager.StartTransaction();
        foreach (ImportSymbolBinding binding in symbols.Where(item => item.Replace))
        {
            cancellation.ThrowIfCancellationRequested();
            var record = (BlockTableRecord)transaction.GetObject(binding.TargetId, OpenMode.ForRead);
            result.Definitions.Add(binding.TargetId);
            // Checks the target definition. Each of its entities must pass EnsureEntity and sit on
            // an unlocked layer, because all of them will be erased.
            BlockImportSource.EnsureDefinition(record, false);

            foreach (ObjectId entityId in record)
            {
                var entity = (Entity)transaction.GetObject(entityId, OpenMode.ForRead);
                BlockImportSource.EnsureEntity(entity, transaction);
                EnsureWritableLayer(entity.LayerId, transaction);
            }
            ObjectId sourceBlockId = source.Blocks.Single(pair => pair.Value == binding.SourceName).Key;
            var sourceBlock = (BlockTableRecord)exactPlan.GetObject(sourceBlockId, OpenMode.ForRead);
            var newTags = BlockImportSource.ReadAttributeDefinitions(sourceBlock, exactPlan);
            var existingTags = BlockImportSource.ReadAttributeDefinitions(record, transaction);
            // The same tag may not switch between constant and non-constant, since existing
            // attribute values could not be kept.
            foreach (var attribute in newTags)
                if (existingTags.TryGetValue(attribute.Key, out var existingAttribute) &&
                    existingAttribute.Constant != attribute.Value.Constant)
                    throw new InvalidOperationException("同 Tag 的恒定属性类型发生变化，不能保留旧实例值：" +
                        attribute.Key);
            // Cross-checks the library's list of direct references against a scan of every entity
            // in every block table record. Any difference aborts, so the set of references to be
            // changed is known exactly.
            var expected = new HashSet<ObjectId>(record.GetBlockReferenceIds(true, false).Cast<ObjectId>());
            var actual = new HashSet<ObjectId>();
            foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            {
                var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                foreach (ObjectId entityId in layout)
                    if (transaction.GetObject(entityId, OpenMode.ForRead) is BlockReference reference &&
                        reference.BlockTableRecord == binding.TargetId) actual.Add(entityId);
            }
            if (!expected.SetEquals(actual))
                throw new InvalidOperationException("完整扫描与 SDK 引用集合不一致，不能证明替换范围。");
            foreach (ObjectId referenceId in actual)
            {
                cancellation.ThrowIfCancellationRequested();
                var reference = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForRead);
                // Skips references inside another definition that is being replaced. Their content
                // is erased and rebuilt from the source instead.
                if (symbols.Any(symbol => symbol.Replace && symbol.TargetId == reference.OwnerId)) continue;
                BlockImportSource.EnsureEntity(reference, transaction);
                EnsureWritableLayer(reference.LayerId, transaction);
                var owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForRead);
                if (!owner.IsLayout) BlockImportSource.EnsureDefinition(owner, false);
                var attributes = ReadAttributes(reference, transaction);
                foreach (AttributeReference attribute in attributes.Values)
                {
                    BlockImportSource.EnsureEntity(attribute, transaction);
                    // An existing attribute whose tag is constant in the incoming definition would
                    // conflict with the new constant value.
                    if (newTags.TryGetValue(attribute.Tag, out var definition) && definition.Constant)
                        throw new InvalidOperationException("既有非恒定属性与传入恒定属性冲突：" + attribute.Tag);
                }
                // Counts tags that will be added or left over. For example, incoming {A, B
                // constant, C} on a reference holding {A, X} adds 1 (C) and leaves 1 extra (X).
                result.AddedAttributes += newTags.Values.Count(attribute => !attribute.Constant && !attributes.ContainsKey(attribute.Tag));
                result.ExtraAttributes += attributes.Keys.Count(tag => !newTags.ContainsKey(tag));
                result.References.Add(referenceId);
                AddSpace(owner.Name, ref result);
            }

            // The nested (indirect) references to the definition are validated and counted, but
            // never modified.
            foreach (ObjectId id in record.GetBlockReferenceIds(false, true))
            {
                if (actual.Contains(id) || replacementIds.Contains(id)) continue;
                var reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
                BlockImportSource.EnsureEntity(reference, transaction);
                var owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForRead);
                if (!owner.IsLayout) BlockImportSource.EnsureDefinition(owner, false);
                result.Indirect.Add(id);
                AddSpace(owner.Name, ref result);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a map from block name to child block names for the whole target, then overrides the
    /// entries for imported blocks with the source dependencies under their final names. A child
    /// with no binding keeps its source name.
    /// </summary>
    private static void EnsureFinalGraph(Database database, Transaction transaction,
        BlockImportSource source, IReadOnlyList<ImportSymbolBinding> bindings)
    {
        var dependencies = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            dependencies[record.Name] = record.Cast<ObjectId>()
                .Select(item => transaction.GetObject(item, OpenMode.ForRead))
                .OfType<BlockReference>()
                .Select(item => ((BlockTableRecord)transaction.GetObject(item.BlockTableRecord,
                    OpenMode.ForRead)).Name)
                .ToList().AsReadOnly();
        }
        var aliases = bindings.Where(binding => binding.Kind == BlockKind)
            .ToDictionary(binding => binding.SourceName, binding => binding.FinalName, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source.Dependencies)
        {
            if (!aliases.TryGetValue(pair.Key, out var name)) continue;
            dependencies[name] = pair.Value.Select(child => aliases.TryGetValue(child, out var mapped) ? mapped : child)
                .ToList().AsReadOnly();
        }
        BlockImportGraph.DependencyOrder(dependencies);
    }

    /// <summary>
    /// Fingerprints everything a replacement relies on: the current space, the insertion units, the
    /// current layer, every record of the five tables with their child ids, and the full owned
    /// state of affected references and replaced definitions. All of it is hashed with SHA-256 and
    /// returned as Base64.
    /// </summary>
    private static string ReadTargetState(Database database, Transaction transaction,
        ReplacementState replacements, CancellationToken cancellation)
    {
        var data = new StringBuilder().Append(database.CurrentSpaceId).Append('|')
            .Append(database.Insunits).Append('|').Append(database.Clayer);
        foreach (string kind in new[] { BlockKind, "Layer", "Linetype", "TextStyle", "DimStyle" })
            foreach (ObjectId id in Table(database, transaction, kind))
            {
                cancellation.ThrowIfCancellationRequested();
                var item = transaction.GetObject(id, OpenMode.ForRead);
                data.Append(id).Append(BlockImportFingerprint.Read(item));
                if (item is BlockTableRecord record)
                    foreach (ObjectId child in record) data.Append(child).Append(';');
            }
        // Sorting by handle keeps the string stable whatever order the hash sets return. Each
        // reference starts with an empty visited set.
        foreach (ObjectId id in replacements.References.Concat(replacements.Indirect).Distinct().OrderBy(id => id.Handle.Value))
        {
            var reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
            AppendOwnedState(reference, transaction, [], data);
        }
        foreach (ObjectId id in replacements.Definitions.OrderBy(id => id.Handle.Value))
        {
            var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId child in record)
            {
                var entity = transaction.GetObject(child, OpenMode.ForRead);
                AppendOwnedState(entity, transaction, [], data);
            }
        }
        using var digest = SHA256.Create();
        return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(data.ToString())));
    }

    /// <summary>
    /// Appends an object's fingerprint, then walks its owned objects depth-first in handle order.
    /// These include the extension dictionary, attributes, polyline vertices and dictionary
    /// entries.
    /// </summary>
    private static void AppendOwnedState(DBObject item, Transaction transaction, HashSet<ObjectId> visited, StringBuilder data)
    {
        // The visited set stops cycles and repeats within one walk.
        if (!visited.Add(item.ObjectId)) return;
        data.Append(item.ObjectId).Append(BlockImportFingerprint.Read(item));
        var dependencies = new HashSet<ObjectId>(BlockImportFingerprint.ReadOwned(item));
        if (!item.ExtensionDictionary.IsNull) dependencies.Add(item.ExtensionDictionary);
        if (item is BlockReference reference)
            foreach (ObjectId id in reference.AttributeCollection) dependencies.Add(id);
        if (item is Polyline2d polyline2d)
            foreach (ObjectId id in polyline2d) dependencies.Add(id);
        if (item is Polyline3d polyline3d)
            foreach (ObjectId id in polyline3d) dependencies.Add(id);
        if (item is DBDictionary dictionary)
            foreach (DBDictionaryEntry entry in dictionary) dependencies.Add(entry.Value);
        // The pointer back to the owner is skipped, as are null, invalid and erased ids, so the
        // walk only goes downward.
        foreach (ObjectId id in dependencies.OrderBy(id => id.Handle.Value))
            if (id != item.OwnerId && !id.IsNull && id.IsValid && !id.IsErased)
                AppendOwnedState(transaction.GetObject(id, OpenMode.ForRead), transaction, visited, data);
    }

    /// <summary>
    /// Moves the block pointers of one newly cloned object, meaning its reference's definition and
    /// its arrowhead blocks, from staged clones to the definitions they replace. Ids without an
    /// alias stay unchanged.
    /// </summary>
    private static void RemapBlockPointers(DBObject item, IReadOnlyDictionary<ObjectId, ObjectId> aliases)
    {
        ObjectId Resolve(ObjectId id) => aliases.TryGetValue(id, out ObjectId replacement) ? replacement : id;
        if (item is BlockReference reference && Resolve(reference.BlockTableRecord) != reference.BlockTableRecord)
        {
            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
            reference.BlockTableRecord = Resolve(reference.BlockTableRecord);
        }
        if (item is Dimension dimension)
        {
            // Leaves the dimension untouched, without opening it for write, when none of its
            // arrowheads is aliased.
            if (new[] { dimension.Dimblk, dimension.Dimblk1, dimension.Dimblk2 }.All(id => Resolve(id) == id)) return;
            if (!dimension.IsWriteEnabled) dimension.UpgradeOpen();
            dimension.Dimblk = Resolve(dimension.Dimblk);
            dimension.Dimblk1 = Resolve(dimension.Dimblk1);
            dimension.Dimblk2 = Resolve(dimension.Dimblk2);
        }
        if (item is DimStyleTableRecord style)
        {
            if (new[] { style.Dimblk, style.Dimblk1, style.Dimblk2, style.Dimldrblk }.All(id => Resolve(id) == id)) return;
            if (!style.IsWriteEnabled) style.UpgradeOpen();
            style.Dimblk = Resolve(style.Dimblk);
            style.Dimblk1 = Resolve(style.Dimblk1);
            style.Dimblk2 = Resolve(style.Dimblk2);
            style.Dimldrblk = Resolve(style.Dimldrblk);
        }
    }

    /// <summary>
    /// Moving the ids to the top in list order leaves the last id on top, which rebuilds the list's
    /// order. The table's full order must then equal the list exactly, so any entity missing from
    /// the list makes it throw.
    /// </summary>
    private static void RestoreOrder(DrawOrderTable table, ObjectIdCollection order)
    {
        foreach (ObjectId id in order) table.MoveToTop(new ObjectIdCollection([id]));
        if (!table.GetFullDrawOrder(0).Cast<ObjectId>().SequenceEqual(order.Cast<ObjectId>()))
            throw new InvalidOperationException("无法完整恢复原始绘图顺序，整批回滚。");
    }

    /// <summary>
    /// Scans every record of the five tables, every entity in each block and every attribute of
    /// each reference. If any object still points at a staged definition about to be erased, it
    /// throws.
    /// </summary>
    private static void ValidateNoTemporaryPointers(Database database, Transaction transaction,
        IEnumerable<ObjectId> temporaryIds)
    {
        var forbidden = new HashSet<ObjectId>(temporaryIds);
        var visited = new HashSet<ObjectId>();
        void Visit(DBObject item)
        {
            if (!visited.Add(item.ObjectId)) return;
            if (BlockImportFingerprint.ReadReferences(item).Any(forbidden.Contains))
                throw new InvalidOperationException("仍有对象引用即将删除的临时块定义，整批回滚。");
            if (item is BlockTableRecord record)
                foreach (ObjectId id in record) Visit(transaction.GetObject(id, OpenMode.ForRead));
            if (item is BlockReference reference)
                foreach (ObjectId id in reference.AttributeCollection) Visit(transaction.GetObject(id, OpenMode.ForRead));
        }

        foreach (string kind in new[] { BlockKind, "Layer", "Linetype", "TextStyle", "DimStyle" })
            foreach (ObjectId id in Table(database, transaction, kind))
                Visit(transaction.GetObject(id, OpenMode.ForRead));
    }

    /// <summary>
    /// Accepts a clone only if every symbol record it touched was planned, an implicit standard
    /// record, a layout that was mapped rather than cloned, a registered application, an anonymous
    /// block, or a canonical layer or linetype. Anything else aborts.
    /// </summary>
    private static void ValidateCloneClosure(BlockImportSource source, IEnumerable<ObjectId> planned,
        IdMapping mapping)
    {
        var allowed = new HashSet<ObjectId>(planned);
        using var sourceTransaction = source.Database.TransactionManager.StartTransaction();
        foreach (IdPair pair in mapping)
            if (pair.Key.IsNull || !pair.Key.IsValid || pair.Key.IsErased) continue;
            else if (sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) is not SymbolTableRecord symbol ||
                allowed.Contains(pair.Key)) continue;
            else if (source.IsImplicitStandard(pair.Key)) continue;
            else if (symbol is BlockTableRecord block && block.IsLayout && !pair.IsCloned) continue;
            else if (symbol is RegAppTableRecord || symbol is BlockTableRecord { IsAnonymous: true }) continue;
            else
            {
                // Only layers and linetypes have canonical names. Every other record type gets an
                // empty kind, which IsCanonical rejects.
                string kind = symbol is LayerTableRecord ? "Layer"
                    : symbol is LinetypeTableRecord ? "Linetype" : "";
                if (!IsCanonical(kind, symbol.Name))
                    throw new InvalidOperationException("克隆发现未规划符号依赖，整批回滚：" +
                        symbol.GetType().Name + " " + symbol.Name);
            }
    }

    /// <summary>
    /// Adds a reference for each non-constant attribute definition the reference lacks, built with
    /// the reference's transform, and returns how many were added. New objects go through
    /// appendedObjects when it is given, otherwise through transaction.
    /// </summary>
    private static int AddMissingAttributes(BlockReference reference, Transaction transaction,
        IDictionary<ObjectId, string>? expected = null, Transaction? appendedObjects = null)
    {
        var definitions = BlockImportSource.ReadAttributeDefinitions(
            (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead), transaction);
        var attributes = ReadAttributes(reference, transaction);
        var count = 0;
        foreach (AttributeDefinition definition in definitions.Values
            .Where(item => !item.Constant && !attributes.ContainsKey(item.Tag)))
        {
            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
            using AttributeReference attribute = BlockAttributeFactory.Create(definition,
                reference.BlockTransform);
            // The canonical state is captured before the attribute is appended, so it holds no
            // owner or object id yet. ValidateFinalAttributes replaces those ids with "null" to
            // compare like with like.
            string? canonical = expected == null ? null
                : BlockStoredStateFiler.Canonical(attribute, new Dictionary<ObjectId, string>(), true);
            reference.AttributeCollection.AppendAttribute(attribute);
            (appendedObjects ?? transaction).AddNewlyCreatedDBObject(attribute, true);
            if (canonical != null) expected!.Add(attribute.ObjectId, canonical);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Checks each new attribute against its planned state and checks that it belongs to a tracked
    /// reference. Then every tracked reference's attribute collection must equal its original ids
    /// plus the ones added.
    /// </summary>
    private static void ValidateFinalAttributes(Transaction transaction, ObjectId insertedId,
        IReadOnlyDictionary<ObjectId, string> expectedAttributes,
        Dictionary<ObjectId, HashSet<ObjectId>> referenceAttributes)
    {
        // The inserted reference starts with no attributes, so it may hold only those created for
        // it.
        referenceAttributes.Add(insertedId, []);
        foreach (KeyValuePair<ObjectId, string> expected in expectedAttributes)
        {
            var attribute = (AttributeReference)transaction.GetObject(expected.Key, OpenMode.ForRead);
            var remap = new Dictionary<ObjectId, string>
            {
                [attribute.OwnerId] = "null",
                [attribute.ObjectId] = "null"
            };
            if (!BlockNativeFieldComparison.Matches(expected.Value,
                BlockStoredStateFiler.Canonical(attribute, remap, true)))
                throw new InvalidOperationException("新增属性的值、位置或格式不符合计划，整批回滚。");
            if (!referenceAttributes.TryGetValue(attribute.OwnerId, out HashSet<ObjectId>? owned))
                throw new InvalidOperationException("新增属性的拥有引用不符，整批回滚。");
            owned.Add(expected.Key);
        }
        foreach (KeyValuePair<ObjectId, HashSet<ObjectId>> expected in referenceAttributes)
        {
            var reference = (BlockReference)transaction.GetObject(expected.Key, OpenMode.ForRead);
            if (!expected.Value.SetEquals(reference.AttributeCollection.Cast<ObjectId>()))
                throw new InvalidOperationException("既有或新增引用的属性集合发生变化，整批回滚。");
        }
    }

    /// <summary>
    /// Maps attributes by tag, ignoring case. A duplicate tag throws, because attributes could not
    /// then be matched to definitions.
    /// </summary>
    private static Dictionary<string, AttributeReference> ReadAttributes(BlockReference reference, Transaction transaction)
    {
        var result = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var item = (AttributeReference)transaction.GetObject(id, OpenMode.ForRead);
            if (result.ContainsKey(item.Tag)) throw new InvalidOperationException("既有引用的属性 Tag 重复：" + item.Tag);
            result.Add(item.Tag, item);
        }
        return result;
    }

    /// <summary>
    /// Joins a reference's placement and symbology into one string. Doubles use invariant
    /// round-trip formatting, so equal strings mean exactly equal values.
    /// </summary>
    private static string ReferenceState(BlockReference reference, bool includeIdentity = true)
    {
        using Color color = reference.Color;
        return string.Join("|",
            includeIdentity ? reference.ObjectId.ToString() : "new",
            includeIdentity ? reference.OwnerId.ToString() : "owner",
            reference.BlockTableRecord,
            string.Join(",", reference.BlockTransform.ToArray().Select(value => value.ToString("R", CultureInfo.InvariantCulture))),
            reference.LayerId, color.ColorMethod, color.ColorValue.ToArgb(),
            reference.LinetypeId, reference.LineWeight,
            reference.LinetypeScale.ToString("R", CultureInfo.InvariantCulture),
            reference.Visible, reference.ScaleFactors,
            reference.Rotation.ToString("R", CultureInfo.InvariantCulture),
            reference.Normal, reference.Transparency, reference.MaterialId, reference.PlotStyleNameId);
    }

    /// <summary>
    /// After the import, each final name must resolve to the existing target definition (when
    /// replacing) or to the imported clone. No replaced binding may leave its staging name behind.
    /// </summary>
    private static void ValidateFinalNames(Database database, Transaction transaction,
        IReadOnlyList<ImportSymbolBinding> symbols, IReadOnlyDictionary<ImportSymbolBinding, ObjectId> imported)
    {
        foreach (ImportSymbolBinding binding in symbols)
        {
            var table = Table(database, transaction, binding.Kind);
            ObjectId expected = binding.Replace ? binding.TargetId : imported[binding];
            if (!table.Has(binding.FinalName) || table[binding.FinalName] != expected)
                throw new InvalidOperationException("最终符号名称映射不一致：" + binding.FinalName);
            if (binding.Replace && table.Has(binding.StagingName))
                throw new InvalidOperationException("存在未清理的临时定义：" + binding.StagingName);
        }
    }

    /// <summary>
    /// Opens the symbol table for a kind key for read. An unknown kind throws.
    /// </summary>
    private static SymbolTable Table(Database database, Transaction transaction, string kind) =>
        (SymbolTable)transaction.GetObject(kind switch
        {
            BlockKind => database.BlockTableId,
            "Layer" => database.LayerTableId,
            "Linetype" => database.LinetypeTableId,
            "TextStyle" => database.TextStyleTableId,
            "DimStyle" => database.DimStyleTableId,
            _ => throw new ArgumentException("未知符号类型。", nameof(kind))
        }, OpenMode.ForRead);

    /// <summary>
    /// Layer "0" matches case-sensitively. ByLayer, ByBlock and Continuous match ignoring case.
    /// </summary>
    private static bool IsCanonical(string kind, string name) =>
        kind == "Layer" && name == "0" ||
        kind == "Linetype" && (string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Continuous", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rejects null requests, undefined kinds, and non-finite placement values. Scale must be
    /// non-zero, though negative values pass. The source must have a .dwg extension and must not be
    /// the target drawing's own file, compared as full paths ignoring case.
    /// </summary>
    private static void ValidateRequest(Database database, BlockImportRequest request)
    {
        if (request == null || request.Placement == null) throw new ArgumentNullException(nameof(request));
        if (!Enum.IsDefined(request.Kind.GetType(), request.Kind)) throw new ArgumentOutOfRangeException(nameof(request));
        BlockImportPlacement placement = request.Placement;
        if (new[] { placement.X, placement.Y, placement.Z, placement.Scale, placement.Rotation }.Any(value =>
            double.IsNaN(value) || double.IsInfinity(value)) || placement.Scale == 0)
            throw new ArgumentException("插入坐标、比例和旋转必须有限，比例不能为零。", nameof(request));
        var path = Path.GetFullPath(request.SourcePath);
        if (!string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("请选择 DWG 文件。");
        if (!string.IsNullOrWhiteSpace(database.Filename) &&
            string.Equals(Path.GetFullPath(database.Filename), path, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("请指定其他源 DWG；当前图纸的未保存状态不能作为跨图导入源。");
    }

    /// <summary>
    /// Each public method starts and ends its own top-level transaction, so a transaction already
    /// open on the database is refused.
    /// </summary>
    private static void EnsureDatabase(Database database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("导入服务不接受外层事务。");
    }

    /// <summary>
    /// The id must refer to a layer record. If that layer is locked, the import throws before
    /// committing.
    /// </summary>
    private static void EnsureWritableLayer(ObjectId id, Transaction transaction)
    {
        if (((LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead)).IsLocked)
            throw new InvalidOperationException("必要写入对象位于锁定图层，本次未提交。");
    }

    /// <summary>
    /// Shared exception for any mismatch between the preview and the current source or target.
    /// </summary>
    private static InvalidOperationException Stale() =>
        new("源文件、目标名称/引用或对象状态已变化，请重新预览。未提交任何修改。");

    /// <summary>
    /// Keeps the containing space names in first-seen order, with exact-case duplicates dropped.
    /// </summary>
    private static void AddSpace(string name, ref ReplacementState result)
    {
        if (!result.Spaces.Contains(name)) result.Spaces.Add(name);
    }

    /// <summary>
    /// What ReadReplacements collects for the summary, the target fingerprint and the apply pass.
    /// </summary>
    private sealed class ReplacementState
    {
        internal HashSet<ObjectId> References { get; } = [];
        internal HashSet<ObjectId> Definitions { get; } = [];
        internal HashSet<ObjectId> Indirect { get; } = [];
        internal int AddedAttributes { get; set; }
        internal int ExtraAttributes { get; set; }
        internal List<string> Spaces { get; } = [];
    }

    /// <summary>
    /// Because of the Conditional attribute, calls are removed from non-DEBUG builds together with
    /// the evaluation of their arguments.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string message) =>
        System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][BlockImport] " + message);
}
