/*
 * Opens a DWG file as a private side database and walks the content chosen for import, either a
 * named block or a synthetic block copied from model space. It rejects anything it cannot carry
 * across unambiguously and records every block, symbol table record and block-to-block dependency
 * it reaches. The constructor hashes the file and loads the database while holding the file open
 * with read-only sharing. Prepare then runs once inside a single transaction: it duplicates the
 * Standard text style, builds or picks the root, and recursively visits blocks (VisitBlock) and
 * symbols (AddSymbol), which call each other. Dispose releases the database and then the file
 * lease.
 */
using Alrato.CAD.Kit.Blocks.ImportCollision.Calculation;
using Alrato.CAD.Kit.Blocks.ImportCollision.Models;
using System.IO;
using System.Security.Cryptography;
using DWG = Autodesk.AutoCAD.DatabaseServices;
using Geometry = Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

/// <summary>
/// The lease opened with FileShare.Read stays open for the object's lifetime, so other handles can
/// read the file but not write it while the hash and database are in use.
/// </summary>
internal sealed class BlockImportSource : IDisposable
{
    /// <summary>
    /// Used as RootKey, and so as the Blocks and Dependencies key, for the synthesized model-space
    /// root in place of its generated record name.
    /// </summary>
    internal const string ModelSpaceKey = "<模型空间>";
    /// <summary>
    /// Opened in the constructor, consumed by the hash, and closed only in Dispose or when
    /// construction fails.
    /// </summary>
    private readonly FileStream _lease;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// Holds the blocks on the current recursion path of VisitBlock; meeting one of them again
    /// means a block contains itself directly or indirectly.
    /// </summary>
    private readonly HashSet<DWG.ObjectId> _visiting = new();
    /// <summary>
    /// Both ids stay null when the source has no Standard style; every rebinding check tests
    /// _copiedStandardStyle.IsNull first, so nothing is redirected in that case.
    /// </summary>
    private DWG.ObjectId _originalStandardStyle;
    private DWG.ObjectId _copiedStandardStyle;

    internal DWG.Database Database { get; }
    internal string Path { get; }
    internal string Hash { get; }
    internal DWG.ObjectId RootId { get; private set; }
    internal string RootKey { get; private set; } = "";
    internal string RootRequestedName { get; private set; } = "";
    /// <summary>
    /// Maps each visited block record to its key: the record name, except the root, which uses
    /// RootKey.
    /// </summary>
    internal Dictionary<DWG.ObjectId, string> Blocks { get; } = new();
    /// <summary>
    /// Grouped by kind ("Layer", "Linetype", "TextStyle", "DimStyle"), then record id to name; the
    /// Standard copy is stored under the name "Standard".
    /// </summary>
    internal Dictionary<string, Dictionary<DWG.ObjectId, string>> Symbols { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// For each block key, the keys of blocks it inserts through block references, in entity order
    /// and with repeats; arrowhead and dimension blocks are visited but not listed here.
    /// </summary>
    internal Dictionary<string, IReadOnlyList<string>> Dependencies { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal BlockImportSource(string path, CancellationToken cancellation)
    {
        // The absolute path is what gets opened, hashed, read by the database and exposed as Path,
        // so all four refer to the same file.
        Path = System.IO.Path.GetFullPath(path);
        _cancellation = cancellation;
        cancellation.ThrowIfCancellationRequested();
        _lease = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Declared outside the try so the catch can dispose a database that was created but failed
        // to read, and then release the lease, before rethrowing.
        DWG.Database? db = null;
        try
        {
            using var sha = SHA256.Create();
            // The hash covers the bytes of the leased stream; ToString gives pairs like "AB-CD",
            // so removing dashes yields 64 uppercase hex characters.
            Hash = BitConverter.ToString(sha.ComputeHash(_lease)).Replace("-", "");
            cancellation.ThrowIfCancellationRequested();
            db = new DWG.Database(false, true);
            db.ReadDwgFile(Path, DWG.FileOpenMode.OpenForReadAndAllShare, false, "");
            // Loads all content into memory and releases the database's own hold on the file.
            db.CloseInput(true);
            db.DisableUndoRecording(false);
            Database = db;
        }
        catch { try { db?.Dispose(); } finally { _lease.Dispose(); } throw; }
    }

    /// <summary>
    /// All changes (Standard copy, synthetic root, rebinding, deep clone) happen in one transaction
    /// committed only at the end, so any validation exception disposes it uncommitted and rolls
    /// them back.
    /// </summary>
    internal void Prepare(BlockImportRequest request)
    {
        using var tr = Database.TransactionManager.StartTransaction();
        var blocks = (DWG.BlockTable)tr.GetObject(Database.BlockTableId, DWG.OpenMode.ForRead);
        // Opened for write because the Standard copy is added to this table.
        var styles = (DWG.TextStyleTable)tr.GetObject(Database.TextStyleTableId, DWG.OpenMode.ForWrite);
        if (styles.Has("Standard"))
        {
            _originalStandardStyle = styles["Standard"];
            var record = (DWG.TextStyleTableRecord)tr.GetObject(_originalStandardStyle, DWG.OpenMode.ForRead);
            using var clone = (DWG.TextStyleTableRecord)record.Clone();
            // The GUID in "N" format is 32 hex digits with no separators, keeping the copy's name
            // unique within the table.
            clone.Name = "_FsCadImportStandard_" + Guid.NewGuid().ToString("N");
            // 克隆的字体内容与原始样式完全相同，避免悄然改变文字外观。
            _copiedStandardStyle = styles.Add(clone);
            tr.AddNewlyCreatedDBObject(clone, true);
            // Switching the current text style here lets the AddSymbol call after the branches
            // record the copy rather than the original.
            if (Database.Textstyle == _originalStandardStyle) Database.Textstyle = _copiedStandardStyle;
        }
        if (request.Kind == BlockImportSourceKind.NamedBlock)
        {
            // A blank name, or one the block table does not contain, fails before any root is
            // chosen.
            if (string.IsNullOrWhiteSpace(request.SourceBlockName) || !blocks.Has(request.SourceBlockName))
                throw new ArgumentException("源图中不存在指定的命名块。");
            RootId = blocks[request.SourceBlockName];
            var root = (DWG.BlockTableRecord)tr.GetObject(RootId, DWG.OpenMode.ForRead);
            // Checked as an external record, so an anonymous block cannot be named as the root.
            EnsureDefinition(root, false);
            RootKey = root.Name;
            RootRequestedName = request.TargetRootName ?? root.Name;
        }
        else if (request.Kind == BlockImportSourceKind.ModelSpace)
        {
            // 模型空间不直接作为根，这里构造一个未插入的普通块定义副本。
            RootKey = ModelSpaceKey;
            // Without a requested name, the file name is used, e.g. "C:\work\Floor 1.dwg" gives
            // "Floor 1", passed through symbol-name repair.
            RootRequestedName = request.TargetRootName ??
                DWG.SymbolUtilityServices.RepairSymbolName(System.IO.Path.GetFileNameWithoutExtension(Path), false);
            var modelSpace = (DWG.BlockTableRecord)tr.GetObject(blocks[DWG.BlockTableRecord.ModelSpace], DWG.OpenMode.ForRead);
            // Every model-space entity is validated before the synthetic block exists, so
            // unsupported content fails before anything is cloned.
            foreach (DWG.ObjectId id in modelSpace) EnsureEntity((DWG.Entity)tr.GetObject(id, DWG.OpenMode.ForRead), tr);
            blocks.UpgradeOpen();
            // Appends underscores until the name is free: "_FsCadImportModelSpace", then
            // "_FsCadImportModelSpace_", and so on.
            var rootName = "_FsCadImportModelSpace"; while (blocks.Has(rootName)) rootName += "_";
            using var artificial = new DWG.BlockTableRecord { Name = rootName, Units = Database.Insunits };
            RootId = blocks.Add(artificial);
            tr.AddNewlyCreatedDBObject(artificial, true);
            using var mapping = new DWG.IdMapping();
            // 必须执行真实的模型空间深克隆，使每个图层、块、文字、尺寸及其样式依赖都进入规范包；
            // 不能只复制一个空块定义或少量几何实体。
            var order = (DWG.DrawOrderTable)tr.GetObject(modelSpace.DrawOrderTableId, DWG.OpenMode.ForRead);
            // Ids come back in model-space draw order; this sequence drives both the clone and the
            // reordering below.
            var ids = order.GetFullDrawOrder(0);
            Database.DeepCloneObjects(ids, RootId, mapping, false);
            // 保留源绘制顺序；克隆后新实体按该顺序依次置于顶层，以消除 deep clone 的映射顺序扰动。
            var cloned = new DWG.ObjectIdCollection(ids.Cast<DWG.ObjectId>().Where(id => mapping.Contains(id) && mapping[id].IsCloned).Select(id => mapping[id].Value).ToArray());
            if (cloned.Count != 0)
            {
                var artOrder = (DWG.DrawOrderTable)tr.GetObject(artificial.DrawOrderTableId, DWG.OpenMode.ForWrite);
                // Moving each clone to the top in turn reproduces source order: for A, B, C the
                // final order is A under B under C, with C drawn last as in the source.
                foreach (DWG.ObjectId id in cloned) artOrder.MoveToTop(new DWG.ObjectIdCollection { id });
            }
            // The shift moves the drawing's insertion base point to the block origin, e.g. INSBASE
            // (10,5,0) gives shift (-10,-5,0).
            var shift = Geometry.Point3d.Origin - Database.Insbase;
            var shiftTransform = Geometry.Matrix3d.Displacement(shift);
            foreach (DWG.ObjectId id in artificial)
            {
                var entity = (DWG.Entity)tr.GetObject(id, DWG.OpenMode.ForWrite);
                // Block references are translated by position, with their XData and each attribute
                // reference moved by the same displacement; all other entities take the transform
                // directly.
                if (entity is DWG.BlockReference placedBlock)
                {
                    placedBlock.Position += shift;
                    placedBlock.XDataTransformBy(shiftTransform);
                    foreach (DWG.ObjectId attId in placedBlock.AttributeCollection)
                        ((DWG.Entity)tr.GetObject(attId, DWG.OpenMode.ForWrite)).TransformBy(shiftTransform);
                }
                else entity.TransformBy(shiftTransform);
            }
        }
        else throw new ArgumentOutOfRangeException(nameof(request.Kind));

        // Runs after both branches, so a caller-supplied TargetRootName is validated as well as a
        // derived one.
        DWG.SymbolUtilityServices.ValidateSymbolName(RootRequestedName, false);
        // Records the current text style even when no entity uses it; AddSymbol redirects the
        // original Standard to its copy.
        AddSymbol("TextStyle", Database.Textstyle, tr);
        VisitBlock(RootId, false, tr);
        // Runs on the finished dependency map before Commit, so an exception from it leaves
        // nothing committed.
        BlockImportGraph.DependencyOrder(Dependencies);
        tr.Commit();
    }

    /// <summary>
    /// A block is added to Blocks before its children are walked, so the _visiting test must come
    /// first: a block reached again while still on the path throws instead of returning as already
    /// done.
    /// </summary>
    private void VisitBlock(DWG.ObjectId id, bool internalRecord, DWG.Transaction transaction)
    {
        _cancellation.ThrowIfCancellationRequested();
        if (_visiting.Contains(id)) throw new InvalidOperationException("源块存在循环依赖。");
        if (Blocks.ContainsKey(id)) return;
        var record = (DWG.BlockTableRecord)transaction.GetObject(id, DWG.OpenMode.ForRead);
        EnsureDefinition(record, internalRecord);
        // The root uses RootKey, which for model space is ModelSpaceKey rather than the generated
        // record name.
        var key = id == RootId ? RootKey : record.Name;
        Blocks.Add(id, key);
        _visiting.Add(id);
        // Definition-level validation, which also permits a draw order table in the record's
        // extension dictionary.
        ValidateMetadata(record, transaction, true);
        var dependencies = new List<string>();
        foreach (DWG.ObjectId childId in record)
        {
            var entity = (DWG.Entity)transaction.GetObject(childId, DWG.OpenMode.ForRead);
            // 子实体若指向被复制的标准样式，则必须改指新副本。
            RebindStandardTextStyle(entity, transaction);
            // Rebinding runs before validation and symbol collection, so every text style recorded
            // below is already the copy, not the original Standard.
            EnsureEntity(entity, transaction);
            AddStoredSymbolReferences(entity, transaction);
            AddSymbol("Layer", entity.LayerId, transaction);
            AddSymbol("Linetype", entity.LinetypeId, transaction);
            if (entity is DWG.DBText text) AddSymbol("TextStyle", text.TextStyleId, transaction);
            if (entity is DWG.MText mtext) AddSymbol("TextStyle", mtext.TextStyleId, transaction);
            if (entity is DWG.AttributeDefinition attDef && attDef.IsMTextAttributeDefinition)
                using (var template = attDef.MTextAttributeDefinition) AddSymbol("TextStyle", template.TextStyleId, transaction);
            if (entity is DWG.BlockReference block)
            {
                VisitBlock(block.BlockTableRecord, false, transaction);
                // Looked up after the visit, which guarantees the child's key is present; a block
                // inserted twice appears twice in the list.
                dependencies.Add(Blocks[block.BlockTableRecord]);
                foreach (DWG.ObjectId attId in block.AttributeCollection)
                {
                    var attribute = (DWG.AttributeReference)transaction.GetObject(attId, DWG.OpenMode.ForRead);
                    RebindStandardTextStyle(attribute, transaction);
                    EnsureEntity(attribute, transaction);
                    AddStoredSymbolReferences(attribute, transaction);
                    AddSymbol("Layer", attribute.LayerId, transaction);
                    AddSymbol("Linetype", attribute.LinetypeId, transaction);
                    // Attribute references carry their own layer, linetype and text style,
                    // independent of the attribute definitions in the inserted block.
                    AddSymbol("TextStyle", attribute.TextStyleId, transaction);
                    if (attribute.IsMTextAttribute)
                        using (var template = attribute.MTextAttribute) AddSymbol("TextStyle", template.TextStyleId, transaction);
                }
            }
            if (entity is DWG.Dimension dimension)
            {
                AddSymbol("DimStyle", dimension.DimensionStyle, transaction);
                // The dimension's effective style data, including its own overrides, can name text
                // styles and linetypes that differ from those of its dimension style.
                using var dimstyle = dimension.GetDimstyleData();
                AddSymbol("TextStyle", dimstyle.Dimtxsty, transaction);
                AddSymbol("Linetype", dimstyle.Dimltype, transaction);
                AddSymbol("Linetype", dimstyle.Dimltex1, transaction);
                AddSymbol("Linetype", dimstyle.Dimltex2, transaction);
                void visitArrow(DWG.ObjectId arrow) { if (!arrow.IsNull) VisitBlock(arrow, false, transaction); }
                visitArrow(dimension.Dimblk); visitArrow(dimension.Dimblk1); visitArrow(dimension.Dimblk2);
                // Dimension geometry blocks are anonymous, so they are visited as internal
                // records, which EnsureDefinition then accepts.
                if (!dimension.DimBlockId.IsNull) VisitBlock(dimension.DimBlockId, true, transaction);
            }
        }
        // Called for its duplicate-tag check: two attribute definitions whose tags differ only in
        // case fail the whole walk.
        ReadAttributeDefinitions(record, transaction);
        // Added only after all children finish, so a child's entry is always added before its
        // parent's; Add throws if the key already exists under the case-insensitive comparer.
        Dependencies.Add(key, dependencies.AsReadOnly());
        _visiting.Remove(id);
    }

    /// <summary>
    /// Symbols are deduplicated by id before any recursion, which stops loops such as a linetype
    /// whose shape style is examined again through another record.
    /// </summary>
    private void AddSymbol(string kind, DWG.ObjectId id, DWG.Transaction transaction)
    {
        if (id.IsNull) return;
        if (kind == "TextStyle" && id == _originalStandardStyle && !_copiedStandardStyle.IsNull) id = _copiedStandardStyle;
        if (!Symbols.TryGetValue(kind, out var map)) Symbols.Add(kind, map = new Dictionary<DWG.ObjectId, string>());
        if (map.ContainsKey(id)) return;
        var record = (DWG.SymbolTableRecord)transaction.GetObject(id, DWG.OpenMode.ForRead);
        // Symbols that depend on an external reference stop the whole preparation.
        if (record.IsDependent) throw new InvalidOperationException("符号依赖外部参照：" + record.Name);
        map.Add(id, id == _copiedStandardStyle ? "Standard" : record.Name);
        // The dimension style itself is switched to the copy; changing only the entity references
        // would leave the record still pointing at the original Standard.
        if (record is DWG.DimStyleTableRecord dimStyle && dimStyle.Dimtxsty == _originalStandardStyle && !_copiedStandardStyle.IsNull)
        {
            // 尺寸样式自身也必须切换到副本；只修改实体引用仍会通过该记录保活原始标准样式。
            record.UpgradeOpen();
            dimStyle.Dimtxsty = _copiedStandardStyle;
        }
        if (record is DWG.LinetypeTableRecord linetype && !_copiedStandardStyle.IsNull)
        {
            // Each dash whose shape style is the original Standard is repointed, upgrading the
            // record to write only once.
            for (int i = 0; i < linetype.NumDashes; i++)
                if (linetype.ShapeStyleAt(i) == _originalStandardStyle)
                {
                    if (!linetype.IsWriteEnabled) linetype.UpgradeOpen();
                    linetype.SetShapeStyleAt(i, _copiedStandardStyle);
                }
        }
        // Symbol-level validation: unlike block definitions, a draw order table in an extension
        // dictionary is rejected here.
        ValidateMetadata(record, transaction, false);
        AddStoredSymbolReferences(record, transaction);
        if (record is DWG.LayerTableRecord layer)
        {
            AddSymbol("Linetype", layer.LinetypeObjectId, transaction);
            // A layer's material must be one of the global materials accepted by EnsureMaterial.
            EnsureMaterial(layer.MaterialId, transaction);
        }
        if (record is DWG.LinetypeTableRecord ltype)
        {
            // Dashes without a shape style return a null id, which AddSymbol ignores.
            for (int i = 0; i < ltype.NumDashes; i++) AddSymbol("TextStyle", ltype.ShapeStyleAt(i), transaction);
        }
        if (record is DWG.DimStyleTableRecord dimstyle)
        {
            AddSymbol("TextStyle", dimstyle.Dimtxsty, transaction);
            AddSymbol("Linetype", dimstyle.Dimltype, transaction);
            AddSymbol("Linetype", dimstyle.Dimltex1, transaction);
            AddSymbol("Linetype", dimstyle.Dimltex2, transaction);
            // Includes the leader arrow, which dimension entities are not checked for in
            // VisitBlock.
            foreach (var arrow in new[] { dimstyle.Dimblk, dimstyle.Dimblk1, dimstyle.Dimblk2, dimstyle.Dimldrblk })
                if (!arrow.IsNull) VisitBlock(arrow, false, transaction);
        }
    }

    /// <summary>
    /// True only when a copy was made and the id is the original Standard, the case in which the
    /// copy stands in for it.
    /// </summary>
    internal bool IsImplicitStandard(DWG.ObjectId id) => id == _originalStandardStyle && !_copiedStandardStyle.IsNull;

    /// <summary>
    /// Redirects references to the original Standard in text, MText, dimensions and MText-style
    /// attributes to the copy, upgrading an object to write only when a change is needed.
    /// </summary>
    private void RebindStandardTextStyle(DWG.Entity entity, DWG.Transaction transaction)
    {
        if (_copiedStandardStyle.IsNull) return;
        if (entity is DWG.DBText text && text.TextStyleId == _originalStandardStyle)
        {
            if (!text.IsWriteEnabled) text.UpgradeOpen();
            text.TextStyleId = _copiedStandardStyle;
        }
        if (entity is DWG.MText mtext && mtext.TextStyleId == _originalStandardStyle)
        {
            if (!mtext.IsWriteEnabled) mtext.UpgradeOpen();
            mtext.TextStyleId = _copiedStandardStyle;
        }
        if (entity is DWG.Dimension dimension)
        {
            // Recording the dimension style first lets AddSymbol switch that style record's
            // Dimtxsty before the dimension's own data is read and checked.
            AddSymbol("DimStyle", dimension.DimensionStyle, transaction);
            using var dimstyle = dimension.GetDimstyleData();
            if (dimstyle.Dimtxsty == _originalStandardStyle)
            {
                dimstyle.Dimtxsty = _copiedStandardStyle;
                if (!dimension.IsWriteEnabled) dimension.UpgradeOpen();
                // Written back only when the dimension's effective data still names the original
                // Standard.
                dimension.SetDimstyleData(dimstyle);
            }
        }
        if (entity is DWG.AttributeDefinition attDef && attDef.IsMTextAttributeDefinition)
        {
            using var template = attDef.MTextAttributeDefinition;
            if (template.TextStyleId == _originalStandardStyle)
            {
                template.TextStyleId = _copiedStandardStyle;
                if (!attDef.IsWriteEnabled) attDef.UpgradeOpen();
                // The template is a separate object, so the changed style reaches the attribute
                // definition only through this assignment.
                attDef.MTextAttributeDefinition = template;
            }
        }
        if (entity is DWG.AttributeReference attribute && attribute.IsMTextAttribute)
        {
            using var template = attribute.MTextAttribute;
            if (template.TextStyleId == _originalStandardStyle)
            {
                template.TextStyleId = _copiedStandardStyle;
                if (!attribute.IsWriteEnabled) attribute.UpgradeOpen();
                attribute.MTextAttribute = template;
                // Refreshes the attribute's content from the MText just assigned.
                attribute.UpdateMTextAttribute();
            }
        }
    }

    /// <summary>
    /// Examines object ids returned by BlockImportFingerprint.ReadReferences; null, invalid or
    /// erased ids are skipped, and only layer, linetype, text style and dimension style records are
    /// recorded, with any other object type ignored.
    /// </summary>
    private void AddStoredSymbolReferences(DWG.DBObject item, DWG.Transaction transaction)
    {
        foreach (var id in BlockImportFingerprint.ReadReferences(item))
        {
            if (id.IsNull || !id.IsValid || id.IsErased) continue;
            var obj = transaction.GetObject(id, DWG.OpenMode.ForRead);
            var kind = obj switch { DWG.LayerTableRecord => "Layer", DWG.LinetypeTableRecord => "Linetype",
                DWG.TextStyleTableRecord => "TextStyle", DWG.DimStyleTableRecord => "DimStyle", _ => null };
            if (kind != null) AddSymbol(kind, id, transaction);
        }
    }

    /// <summary>
    /// Anonymous records are allowed only when internalRecord is true, as for dimension blocks;
    /// every record also needs an origin of exactly (0,0,0), so even (0,0,1) is rejected.
    /// </summary>
    internal static void EnsureDefinition(DWG.BlockTableRecord definition, bool internalRecord)
    {
        if (definition.IsLayout || definition.IsDynamicBlock || definition.IsFromExternalReference ||
            definition.IsFromOverlayReference || definition.IsDependent || definition.IsUnloaded ||
            definition.Annotative == DWG.AnnotativeStates.True ||
            (!internalRecord && definition.IsAnonymous))
            throw new InvalidOperationException("不支持动态、注释性、匿名或外参定义：" + definition.Name);
        if (definition.Origin.X != 0 || definition.Origin.Y != 0 || definition.Origin.Z != 0)
            throw new InvalidOperationException("不支持遗留非零 Origin 定义：" + definition.Name);
    }

    /// <summary>
    /// Applies checks in order: the exact native managed type whose RX class name matches; no
    /// annotative state, fields or persistent reactors; a listed entity type; non-dynamic block
    /// references with no zero scale factor; non-associative hatches; an accepted material; and
    /// metadata validation.
    /// </summary>
    internal static void EnsureEntity(DWG.Entity entity, DWG.Transaction transaction)
    {
        var type = entity.GetType();
        // 名字相似不足以证明是原生实体；只接受来自原生程序集且 RXClass 与托管类型一致的确切类型。
        if (entity is DWG.ProxyEntity || type == typeof(DWG.Entity) || type.Assembly != typeof(DWG.Entity).Assembly ||
            !string.Equals(entity.GetRXClass().Name, Autodesk.AutoCAD.Runtime.RXObject.GetClass(type)?.Name, StringComparison.Ordinal))
            throw new InvalidOperationException("不支持代理或自定义原生实体：" + entity.Handle);
        if (entity.Annotative == DWG.AnnotativeStates.True || entity.HasFields || entity.GetPersistentReactorIds().Count != 0)
            throw new InvalidOperationException("不支持注释性、字段、约束或关联依赖：" + entity.Handle);
        if (entity is not (DWG.Line or DWG.Arc or DWG.Circle or DWG.Ellipse or DWG.Polyline or DWG.Polyline2d
            or DWG.Polyline3d or DWG.Spline or DWG.DBPoint or DWG.DBText or DWG.MText or DWG.BlockReference
            or DWG.Hatch or DWG.Wipeout or DWG.Dimension or DWG.Solid or DWG.Trace or DWG.Face
            or DWG.Region or DWG.Solid3d))
            throw new InvalidOperationException("未验证的原生实体类型：" + type.Name);
        if (entity is DWG.BlockReference block && (block.IsDynamicBlock || block.ScaleFactors.X == 0 ||
            block.ScaleFactors.Y == 0 || block.ScaleFactors.Z == 0))
            throw new InvalidOperationException("动态或退化块引用不支持：" + entity.Handle);
        if (entity is DWG.Hatch hatch && hatch.Associative)
            throw new InvalidOperationException("关联填充尚不支持：" + entity.Handle);
        EnsureMaterial(entity.MaterialId, transaction);
        ValidateMetadata(entity, transaction, false);
    }

    private static void EnsureMaterial(DWG.ObjectId id, DWG.Transaction transaction)
    {
        if (id.IsNull) return;
        // Finds the material's name by scanning the material dictionary for its id, in the
        // database that owns the id.
        var dictionary = (DWG.DBDictionary)transaction.GetObject(id.Database.MaterialDictionaryId, DWG.OpenMode.ForRead);
        string? name = null;
        foreach (DWG.DBDictionaryEntry pair in dictionary) if (pair.Value == id) { name = pair.Key; break; }
        // 只有 ByLayer/ByBlock/Global 是合法全局材质；任何额外材质对象都必须被拒绝。
        if (!string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "Global", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("包含未支持的材质依赖。");
    }

    /// <summary>
    /// Rejects fields, annotative state and reactors beyond the dimension-related ones; allows
    /// XData handle groups (code 1005) only on dimensions, and only when they point to that
    /// dimension's own style, arrowhead or linetype data; and allows extension dictionaries that
    /// hold only Xrecords without object references, plus draw order tables when definition is
    /// true.
    /// </summary>
    internal static void ValidateMetadata(DWG.DBObject item, DWG.Transaction transaction, bool definition)
    {
        if (item.HasFields || item.Annotative == DWG.AnnotativeStates.True || HasUnsupportedReactors(item, transaction))
            throw new InvalidOperationException("包含未支持的字段、注释性或关联元数据：" + item.GetType().Name + " " + item.Handle);
        using (var xdata = item.XData)
        {
            if (xdata != null)
            {
                var pairs = xdata.AsArray();
                var handles = pairs.Where(value => value.TypeCode == 1005).ToArray();
                if (handles.Length != 0)
                {
                    if (item is not DWG.Dimension dimension)
                        throw new InvalidOperationException("XData 含对象 Handle 引用，尚不支持：" + item.Handle);
                    using var style = dimension.GetDimstyleData();
                    // The ids a dimension style override may legitimately name; a null id among
                    // them does no harm to the membership test.
                    var self = new HashSet<DWG.ObjectId>
                    {
                        dimension.DimensionStyle, style.Dimtxsty, style.Dimblk, style.Dimblk1, style.Dimblk2,
                        style.Dimldrblk, style.Dimltype, style.Dimltex1, style.Dimltex2
                    };
                    string appName = "";
                    foreach (var pair in pairs)
                    {
                        // appName follows the most recent 1001 group, so each handle is judged
                        // against the application section it appears in.
                        if (pair.TypeCode == 1001) appName = (string)pair.Value;
                        if (pair.TypeCode != 1005) continue;
                        // AutoCAD 在 ACAD/DSTYLE 标注覆盖数据中保存样式、线型或箭头的句柄；只接受指向本标注
                        // 样式数据的句柄，其余句柄不能被无歧义导入。
                        bool selfReference = appName == "ACAD" && pairs.Any(pair =>
                            pair.TypeCode == 1000 && pair.Value.ToString() == "DSTYLE") &&
                            long.TryParse(pair.Value.ToString(), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out long selfHandle) &&
                            self.Contains(item.Database.GetObjectId(false, new DWG.Handle(selfHandle), 0));
                        if (!selfReference) throw new InvalidOperationException("标注含未支持的 Handle 关联：" + item.Handle);
                    }
                }
            }
        }
        if (item.ExtensionDictionary.IsNull) return;
        var dict = (DWG.DBDictionary)transaction.GetObject(item.ExtensionDictionary, DWG.OpenMode.ForRead);
        foreach (DWG.DBDictionaryEntry pair in dict)
        {
            var target = transaction.GetObject(pair.Value, DWG.OpenMode.ForRead);
            // Block definitions may carry their draw order table here; it is skipped without
            // further checks.
            if (definition && target is DWG.DrawOrderTable) continue;
            if (target is not DWG.Xrecord record) throw new InvalidOperationException("未知扩展依赖：" + pair.Key);
            if (HasUnsupportedReactors(record, transaction)) throw new InvalidOperationException("扩展记录含未支持的关联通知：" + pair.Key);
            using var data = record.Data;
            // An Xrecord holding any object id or handle value is rejected, along with everything
            // that contains it.
            if (data != null && data.AsArray().Any(value => value.Value is DWG.ObjectId || value.Value is DWG.Handle))
                throw new InvalidOperationException("扩展记录引用其他对象，尚不支持：" + pair.Key);
        }
    }
    /// <summary>
    /// Returns true at the first reactor that is neither the object's owning dictionary or symbol
    /// table nor an allowed dimension; an object without persistent reactors returns false.
    /// </summary>
    private static bool HasUnsupportedReactors(DWG.DBObject item, DWG.Transaction transaction)
    {
        foreach (var id in item.GetPersistentReactorIds())
        {
            var obj = transaction.GetObject(id, DWG.OpenMode.ForRead);
            if (id == item.OwnerId && obj is DWG.DBDictionary or DWG.SymbolTable) continue;
            var type = obj.GetType();
            // 与 EnsureEntity 相同：只有原生类型的标注才可能被视为允许的关联。
            if (type.Assembly != typeof(DWG.Entity).Assembly ||
                !string.Equals(obj.GetRXClass().Name, Autodesk.AutoCAD.Runtime.RXObject.GetClass(type)?.Name, StringComparison.Ordinal))
                return true;
            // A plain dimension is accepted only when the item is its dimension style record or
            // its own anonymous dimension block.
            if (obj is DWG.Dimension dimReactor && dimReactor.Annotative != DWG.AnnotativeStates.True && !dimReactor.HasFields &&
                // 标注会把自己登记为其标注样式记录的持久通知者，这是样式数据的固有关联。
                ((item is DWG.DimStyleTableRecord && dimReactor.DimensionStyle == item.ObjectId) ||
                // 同理，标注自身的匿名块定义也以该标注为持久通知者。
                (item is DWG.BlockTableRecord arrowBlock && arrowBlock.IsAnonymous && dimReactor.DimBlockId == item.ObjectId)))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tags are compared case-insensitively, so "NAME" and "name" in one definition throw; the
    /// returned definitions were opened through the given transaction.
    /// </summary>
    internal static IReadOnlyDictionary<string, DWG.AttributeDefinition> ReadAttributeDefinitions(DWG.BlockTableRecord definition, DWG.Transaction transaction)
    {
        var result = new Dictionary<string, DWG.AttributeDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (DWG.ObjectId id in definition)
        {
            if (transaction.GetObject(id, DWG.OpenMode.ForRead) is DWG.AttributeDefinition attribute)
            {
                if (result.ContainsKey(attribute.Tag))
                    throw new InvalidOperationException("属性 Tag 重复，无法无歧义处理：" + attribute.Tag);
                result.Add(attribute.Tag, attribute);
            }
        }
        return result;
    }

    /// <summary>
    /// The database is disposed first; the lease is still released if that throws.
    /// </summary>
    public void Dispose() { try { Database.Dispose(); } finally { _lease.Dispose(); } }
}
