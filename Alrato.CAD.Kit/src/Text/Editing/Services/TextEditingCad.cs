/*
 * Reads, validates and writes AutoCAD text entities (single-line text, multiline text and block
 * attributes) for a batch text-editing tool. Expand and Read turn a selection into entries that
 * carry a support verdict, and Unsupported, RequireStructureSource and RequireCopySource decide
 * which entities may be changed. Apply replays a preview's mutations in one transaction: it calls
 * Write for content and format, erases entities, or appends split-off tail texts. Before, during
 * and after each mutation it re-checks the preview's guard signatures, so any drift cancels the
 * whole batch. Callers must be in the target drawing's command context, with no open transaction
 * and with undo recording enabled.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Runtime;
using RXObject = Autodesk.AutoCAD.Runtime.RXObject;

namespace Alrato.CAD.Kit.Text.Editing.Services;

internal static class TextEditingCad
{
    /// <summary>
    /// Apply runs this check first. The database must have no active transaction, because Apply
    /// opens its own top-level one. It must also be the host's working database, compared by
    /// unmanaged pointer rather than by managed wrapper identity.
    /// </summary>
    internal static void Ensure(Database database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0) throw new InvalidOperationException("文字工具不接受外层事务，请先结束调用方事务。");
        nint database_identity = database.UnmanagedObject;
        if (database_identity != HostApplicationServices.WorkingDatabase?.UnmanagedObject)
            throw new InvalidOperationException("请在目标图纸的 CAD 命令上下文调用，并由调用者持有所需文档锁。");
    }
    /// <summary>
    /// An id is usable only if it is non-null, valid, not erased and owned by the given database.
    /// Erased ids fail here, which is why VerifyGuards checks removed entries separately.
    /// </summary>
    internal static bool Valid(Database database, ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && id.Database.UnmanagedObject == database.UnmanagedObject;

    /// <summary>
    /// Replaces each block reference with its attribute ids and passes every other id through
    /// unchanged, including invalid ones, so that Read can reject them. Because this is an
    /// iterator, the null check on ids only fires when enumeration starts. For input T, B, T, where
    /// B holds attributes A1 and A2, the output is T, A1, A2; the repeated T is skipped through
    /// visited.
    /// </summary>
    internal static IEnumerable<ObjectId> Expand(Database database, Transaction transaction, IEnumerable<ObjectId> ids)
    {
        if (ids == null) throw new ArgumentNullException(nameof(ids));
        HashSet<ObjectId> visited = [];
        foreach (ObjectId id in ids)
        {
            if (!visited.Add(id)) continue;
            if (!Valid(database, id) || transaction.GetObject(id, OpenMode.ForRead) is not BlockReference block)
            {
                yield return id;
                continue;
            }
            IEnumerable<ObjectId> attributes = block.AttributeCollection.Cast<ObjectId>();
            foreach (ObjectId attribute in attributes)
            {
                if (!visited.Add(attribute)) continue;
                yield return attribute;
            }

            // A block without attributes is yielded itself, so it still appears and Read then
            // reports it as unsupported.
            if (block.AttributeCollection.Count == 0)
                yield return id;
        }
    }

    /// <summary>
    /// Builds a display entry. Unsupported object types come back as a placeholder entry flagged
    /// not editable, while invalid or foreign ids throw.
    /// </summary>
    internal static TextEditingEntry Read(Database database, Transaction transaction, ObjectId id)
    {
        if (!Valid(database, id)) throw new ArgumentException("对象无效、已删除或来自其他数据库。");
        DBObject value = transaction.GetObject(id, OpenMode.ForRead);
        // AttributeReference derives from DBText, so attributes pass this type test and are sorted
        // out later by Unsupported.
        if (value is not DBText and not MText) return new TextEditingEntry(id, id.Handle.ToString(), value.GetRXClass().Name, new("", false), "", false, "仅支持普通文字及普通块的属性。", "", "", 0d, 0d, 0d, 0d);
        Entity entry = (Entity)value;
        // Holds the first rejection reason; null means the entry is editable.
        string? state = Unsupported(database, transaction, entry);
        TextContentValue content = Content(entry);
        string plain;
        // Native plain text from MText is preferred over the parsed text. If the parser rejects
        // the markup, its message becomes the state only when Unsupported found nothing, and the
        // display falls back to the entity's own text.
        try { TextSyntax ast=TextSyntax.Parse(content.Raw,content.Multiline); plain=(content.PlainText??ast.Plain); }
        catch(NotSupportedException error){ state??=error.Message; plain=NativeDisplay(entry); }
        ObjectId style_id = Style(entry);
        TextStyleTableRecord style = (TextStyleTableRecord)transaction.GetObject(style_id, OpenMode.ForRead);
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(entry.LayerId, OpenMode.ForRead);
        // Single-line entries report width 0 and multiline ones report width factor 0, because
        // each property exists on only one kind.
        double height = entry is DBText dbText ? dbText.Height : ((MText)entry).TextHeight;
        double rotation = entry is DBText rotated ? rotated.Rotation : ((MText)entry).Rotation;
        double widthFactor = entry is DBText widthed ? widthed.WidthFactor : 0;
        double width = entry is MText mtextWidth ? mtextWidth.Width : 0;
        // A multiline attribute is a DBText whose real geometry lives in its MText form. Height,
        // rotation and width are therefore taken from that MText, while the width factor keeps the
        // DBText value.
        if (entry is AttributeReference attrib && attrib.IsMTextAttribute)
        {
            using MText mtext = attrib.MTextAttribute;
            height = mtext.TextHeight;
            rotation = mtext.Rotation;
            width = mtext.Width;
        }
        return new TextEditingEntry(id, id.Handle.ToString(), entry is AttributeReference ? (content.Multiline ? "多行属性" : "单行属性") : content.Multiline ? "MText" : "DBText", content, plain, state == null, state ?? "", style.Name, layer.Name, height, rotation, widthFactor, width);
    }

    /// <summary>
    /// Returns the first reason the entity may not be edited, or null. The exact-type test together
    /// with the RX class name comparison rejects subclasses and custom or proxy objects whose
    /// runtime class differs from the managed wrapper's. Passing requireWritable false skips only
    /// the locked-layer checks, for read-only sources. Passing rejectDerivedTextModes false lets
    /// Align and Fit text through.
    /// </summary>
    private static string? Unsupported(Database database, Transaction transaction, Entity entity, bool requireWritable = true, bool rejectDerivedTextModes = true)
    {
        Type type = entity.GetType();
        if ((type != typeof(DBText) && type != typeof(MText) && type != typeof(AttributeReference)) || entity.GetRXClass().Name != RXObject.GetClass(type).Name) return "属性定义、自定义和代理文字不属于本期写入范围。";
        if (entity.HasFields) return "字段对象只读，不自动固化。";
        if (entity.Annotative == AnnotativeStates.True) return "注释性多表示尚未支持。";
        if (requireWritable && ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked) return "文字位于锁定图层。";
        if (entity is AttributeReference attribute)
        {
            // Attributes are accepted only on static, non-annotative block references placed
            // directly in the current space.
            if (transaction.GetObject(attribute.OwnerId, OpenMode.ForRead) is not BlockReference block || block.OwnerId != database.CurrentSpaceId || block.IsDynamicBlock || block.Annotative == AnnotativeStates.True) return "仅支持当前空间普通静态块引用的属性。";
            BlockTableRecord definition = (BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead);
            if (definition.IsFromExternalReference || definition.IsDependent || definition.IsAnonymous) return "外参或匿名块属性不可编辑。";
            if (requireWritable && ((LayerTableRecord)transaction.GetObject(block.LayerId, OpenMode.ForRead)).IsLocked) return "所属块位于锁定图层。";
            if (attribute.IsConstant) return "常量属性不支持修改。";
        }
        else if (entity.OwnerId != database.CurrentSpaceId) return "不修改其他空间或块定义内部文字。";
        if (rejectDerivedTextModes && entity is DBText text && text.HorizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit) return "Align/Fit 的原生重算会联动字高或宽度因子，本轮不写入。";
        return null;
    }

    internal static void RequireStructureSource(Database database, Transaction transaction, Entity entity, bool rejectDerivedTextModes)
    {
        // Attributes are excluded outright before the general checks, so structural operations
        // only ever see plain DBText or MText.
        if (entity.GetType() != typeof(DBText) && entity.GetType() != typeof(MText)) throw new NotSupportedException("结构操作只接受当前空间原生 DBText/MText，不处理属性或块定义内容。");
        if (Unsupported(database, transaction, entity, rejectDerivedTextModes: rejectDerivedTextModes) is { } rejected) throw new NotSupportedException(rejected);
    }

    /// <summary>
    /// A copy source may sit on a locked layer because it is only read. The content is parsed
    /// purely for its exception, so markup the parser cannot handle surfaces as
    /// NotSupportedException.
    /// </summary>
    internal static void RequireCopySource(Database database,Transaction transaction,ObjectId id)
    {
        Entity? entity=transaction.GetObject(id,OpenMode.ForRead) as Entity;
        if(entity is not DBText and not MText) throw new NotSupportedException("请选择普通文字或属性作为只读来源。");
        if(Unsupported(database,transaction,entity,false) is {} rejected) throw new NotSupportedException(rejected);
        TextContentValue content=Content(entity); TextSyntax.Parse(content.Raw,content.Multiline);
    }

    /// <summary>
    /// Multiline sources also carry the native plain text with line endings normalized. Single-line
    /// text sets no PlainText, so Read falls back to the parser's output.
    /// </summary>
    internal static TextContentValue Content(Entity entity)
    {
        if (entity is AttributeReference attrib && attrib.IsMTextAttribute)
        {
            using MText mtext = attrib.MTextAttribute;
            return new(mtext.Contents, true) { PlainText = NormalizeLines(mtext.Text) };
        }
        return entity is MText merged ? new(merged.Contents, true) { PlainText = NormalizeLines(merged.Text) } : new(((DBText)entity).TextString, false);
    }

    /// <summary>
    /// For example, "a\r\nb\rc" becomes "a\nb\nc". CRLF is replaced first so it does not become two
    /// breaks.
    /// </summary>
    private static string NormalizeLines(string text) => text.Replace("\r\n", "\n").Replace("\r", "\n");

    /// <summary>
    /// Used only when parsing fails. It returns the native text without normalizing line endings.
    /// </summary>
    private static string NativeDisplay(Entity entity)
    {
        if (entity is AttributeReference attrib && attrib.IsMTextAttribute)
        {
            using MText mtextAttribute = attrib.MTextAttribute;
            return mtextAttribute.Text;
        }
        return entity is MText merged ? merged.Text : ((DBText)entity).TextString;
    }

    internal static ObjectId Style(Entity entity) => entity is MText merged ? merged.TextStyleId : ((DBText)entity).TextStyleId;

    /// <summary>
    /// Applies only the non-null parts of content and format; a null format leaves style, size and
    /// layer as they are. The MText read from a multiline attribute is a separate object that is
    /// disposed here, so edits reach the attribute only through the assignment back.
    /// </summary>
    internal static void Write(Database database, Transaction transaction, Entity entity, string? content, TextFormatOptions? format)
    {
        if (entity is AttributeReference attrib && attrib.IsMTextAttribute)
        {
            using MText mtext = attrib.MTextAttribute;
            WriteMText(database, transaction, mtext, content, format);
            attrib.MTextAttribute = mtext;
            // The layer is set on the attribute itself, because that is the database-resident
            // entity.
            if (format?.LayerName is { } layerName) attrib.LayerId = FindLayer(transaction, database, layerName);
        }
        else if (entity is MText merged) WriteMText(database, transaction, merged, content, format);
        else
        {
            DBText text = (DBText)entity;
            if (content != null) text.TextString = content;
            if (format is { } single)
            {
                if (single.StyleName is { } styleName) text.TextStyleId = FindStyle(transaction, database, styleName);
                if (single.Height is double height) text.Height = height;
                if (single.Rotation is double rotation) text.Rotation = rotation;
                if (single.WidthFactor is double widthFactor) text.WidthFactor = widthFactor;
                if (single.LayerName != null) text.LayerId = FindLayer(transaction, database, single.LayerName);
            }
            // Text with non-default alignment keeps its alignment point, so its position is
            // recomputed after content or format changes. VerifyAuthorization accordingly compares
            // AlignmentPoint rather than Position for such text.
            if (!text.IsDefaultAlignment) text.AdjustAlignment(database);
        }
    }

    /// <summary>
    /// MText has no width factor; MTextWidth sets the wrapping width instead.
    /// </summary>
    private static void WriteMText(Database database, Transaction transaction, MText text, string? content, TextFormatOptions? format)
    {
        if (content != null) text.Contents = content;
        if (format is not { } value) return;
        if (value.StyleName is { } styleName) text.TextStyleId = FindStyle(transaction, database, styleName);
        if (value.Height is double height) text.TextHeight = height;
        if (value.Rotation is double rotation) text.Rotation = rotation;
        if (value.MTextWidth is double width) text.Width = width;
        if (value.LayerName != null) text.LayerId = FindLayer(transaction, database, value.LayerName);
    }

    /// <summary>
    /// A missing style name throws ArgumentException, which aborts the surrounding batch.
    /// </summary>
    internal static ObjectId FindStyle(Transaction transaction, Database database, string name)
    {
        TextStyleTable table = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new ArgumentException("文字样式不存在：" + name);
        return table[name];
    }

    /// <summary>
    /// A target layer must exist, be unlocked and not be dependent on an external reference;
    /// otherwise ArgumentException is thrown.
    /// </summary>
    internal static ObjectId FindLayer(Transaction transaction, Database database, string name)
    {
        LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new ArgumentException("图层不存在：" + name);
        ObjectId id = table[name];
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
        if (layer.IsLocked || layer.IsDependent) throw new ArgumentException("目标图层被锁定或来自外参：" + name);
        return id;
    }

    /// <summary>
    /// Produces a canonical state string used to compare written entities. A database-resident
    /// entity is cloned, and the clone is canonicalized and then disposed. An entity without an
    /// ObjectId, such as a tail built by CreateTail, is canonicalized directly.
    /// </summary>
    internal static string Signature(Entity entity)
    {
        if (entity.ObjectId.IsNull) return StoredStateFiler.Canonical(entity,NoAliases,false);
        Entity clone=(Entity)((RXObject)entity).Clone();
        try{return StoredStateFiler.Canonical(clone,NoAliases,false);}
        finally{clone?.Dispose();}
    }

    /// <summary>
    /// An empty alias map shared by every canonicalization in this class.
    /// </summary>
    private static readonly IReadOnlyDictionary<ObjectId,string> NoAliases=new Dictionary<ObjectId,string>();

    /// <summary>
    /// Throws when a write changed anything the mutation did not authorize. A field may differ
    /// between before and after only if the matching format option is set. Raw content must equal
    /// the requested content, or the old content when content is null. Since AttributeReference is
    /// a DBText, attributes receive both the attribute checks and the DBText geometry checks.
    /// </summary>
    internal static void VerifyAuthorization(Entity before, Entity after, string? content, TextFormatOptions? format)
    {
        if (format?.LayerName==null && before.LayerId != after.LayerId) throw Unauthorized();
        if (format?.StyleName==null && Style(before) != Style(after)) throw Unauthorized();
        if ((content == null ? Content(before).Raw : content) != Content(after).Raw) throw Unauthorized();
        if (before is AttributeReference b && after is AttributeReference a)
        {
            if (b.Tag != a.Tag || b.IsMTextAttribute!=a.IsMTextAttribute || b.Invisible != a.Invisible || b.LockPositionInBlock != a.LockPositionInBlock ||
                b.IsConstant != a.IsConstant || b.IsPreset != a.IsPreset || b.IsVerifiable != a.IsVerifiable) throw Unauthorized();
            if(b.IsMTextAttribute)
            {
                using MText x=b.MTextAttribute,y=a.MTextAttribute; VerifyMText(x,y,format);
            }
        }
        if (before is DBText t && after is DBText u)
        {
            if (t.HorizontalMode != u.HorizontalMode || t.VerticalMode != u.VerticalMode || t.Normal != u.Normal || t.Oblique != u.Oblique || t.Thickness != u.Thickness ||
                t.IsMirroredInX != u.IsMirroredInX || t.IsMirroredInY != u.IsMirroredInY || (t.IsDefaultAlignment && t.Position != u.Position) ||
                (!t.IsDefaultAlignment && t.AlignmentPoint != u.AlignmentPoint) || (format?.Height == null && t.Height != u.Height) ||
                (format?.Rotation == null && t.Rotation != u.Rotation) || (format?.WidthFactor == null && t.WidthFactor != u.WidthFactor)) throw Unauthorized();
        }
        else if (before is MText x && after is MText y) VerifyMText(x, y, format);
    }

    private static void VerifyMText(MText before, MText after, TextFormatOptions? format)
    {
        // Location, normal and attachment must never change. A rotation option also permits
        // Direction to differ.
        if (before.Location != after.Location || before.Normal != after.Normal || before.Attachment != after.Attachment || (format?.Height == null && before.TextHeight != after.TextHeight) ||
            (format?.Rotation == null && (before.Rotation != after.Rotation || before.Direction != after.Direction)) || (format?.MTextWidth == null && before.Width != after.Width)) throw Unauthorized();
    }

    private static NotSupportedException Unauthorized() => new NotSupportedException("原生 SDK 的重算联动了未授权字段，已拒绝本项；请调整授权或使用原生编辑器。");

    /// <summary>
    /// Used before creating, deleting or splitting text. It refuses entities that carry XData, an
    /// extension dictionary or persistent reactors, and it refuses any attribute. The XData buffer
    /// and the reactor collection are disposed after the check.
    /// </summary>
    internal static void NoMetadata(Entity entity)
    {
        using (ResultBuffer? data = entity.XData)
        using (ObjectIdCollection reactors = entity.GetPersistentReactorIds())
            if ((data != null && data.AsArray().Length > 0) || !entity.ExtensionDictionary.IsNull || reactors.Count > 0) throw new NotSupportedException("来源文字含 XData、扩展字典或持久关联，不能删除或打断：" + entity.Handle);
        if (entity is AttributeReference) throw new NotSupportedException("属性不能作为普通文字创建、删除或打断。");
    }

    /// <summary>
    /// Replays the preview in one transaction. proposed maps each written id to its expected
    /// signature, removed holds erased ids, and additions holds the appended tails. VerifyGuards
    /// checks all three against the live drawing before the loop, after opening each entity for
    /// write, and once more before commit. Any exception is logged and rethrown, and leaving the
    /// using block without Commit discards the batch.
    /// </summary>
    internal static TextEditingApplyResult Apply(Database database, TextEditingPreview preview, CancellationToken token)
    {
        Ensure(database);
        if (preview == null) throw new ArgumentNullException(nameof(preview));
        // The preview must come from this database and this space; switching layout after
        // previewing makes it stale.
        if (preview.Database != database.UnmanagedObject || preview.Space != database.CurrentSpaceId) throw Stale();
        token.ThrowIfCancellationRequested();
        EnsureUndo(database, preview);
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            int updated = 0, erased = 0, created = 0;
            Dictionary<ObjectId, string> proposed = [];
            HashSet<ObjectId> removed = [];
            List<(ObjectId Id, string Expected)> additions = [];
            try
            {
                VerifyGuards(database, transaction, preview, proposed, removed, additions, token);
                foreach (TextMutation mutation in preview.Mutations)
                {
                    token.ThrowIfCancellationRequested();
                    Entity entity = (Entity)transaction.GetObject(mutation.Id, OpenMode.ForWrite);
                    token.ThrowIfCancellationRequested();
                    // Guards run again after the entity is opened for write, so a change since the
                    // last check aborts the batch before this entity is modified.
                    VerifyGuards(database, transaction, preview, proposed, removed, additions, token);
                    Debug.WriteLine($"[Alrato.CAD.Kit.Text.Editing] apply {preview.Operation}; id={entity.Handle}; delete={mutation.Delete}");
                    // Erased ids go into removed, so later guard passes expect them to be erased
                    // and absent from the space's member list.
                    if (mutation.Delete) { entity.Erase(); removed.Add(mutation.Id); erased++; }
                    else
                    {
                        Write(database, transaction, entity, mutation.Content, mutation.Format!);
                        // Dictionary.Add throws on a repeated id, so each id can be written at
                        // most once per preview.
                        proposed.Add(mutation.Id, mutation.Expected);
                        updated++;
                        // For a split, the remainder becomes a new DBText copied from the source
                        // and appended to the preview's space at the given position. Its expected
                        // signature is recorded so later guard passes expect it at the end of the
                        // member list.
                        if (mutation.NewContent is { } tail && mutation.NewPosition is Point3d position)
                        {
                            using DBText copy = CreateTail((DBText)entity, tail, position);
                            BlockTableRecord space = (BlockTableRecord)transaction.GetObject(preview.Space, OpenMode.ForWrite);
                            VerifyContext(database, preview);
                            token.ThrowIfCancellationRequested();
                            ObjectId id = space.AppendEntity(copy);
                            transaction.AddNewlyCreatedDBObject(copy, true);
                            additions.Add((id, mutation.NewExpected));
                            created++;
                        }
                        token.ThrowIfCancellationRequested();
                    }
                }
                VerifyGuards(database, transaction, preview, proposed, removed, additions, token);
                VerifyContext(database, preview);
                token.ThrowIfCancellationRequested();
                // With no mutations, nothing is committed and the result is 0, 0, 0.
                if (preview.Mutations.Count > 0) transaction.Commit();
                Debug.WriteLine($"[Alrato.CAD.Kit.Text.Editing] committed updated={updated}; deleted={erased}; created={created}");
                return new TextEditingApplyResult(updated, erased, created);
            }
            catch (Exception error) { Debug.WriteLine("[Alrato.CAD.Kit.Text.Editing] rollback: " + error); throw; }
        }
    }

    /// <summary>
    /// The preview is stale if the current space or the working database has changed since it was
    /// made.
    /// </summary>
    private static void VerifyContext(Database database,TextEditingPreview preview)
    {
        if(database.CurrentSpaceId!=preview.Space||HostApplicationServices.WorkingDatabase?.UnmanagedObject!=preview.Database) throw Stale();
    }

    /// <summary>
    /// Compares the live drawing with what the preview and the writes so far predict. The space's
    /// members must match exactly and in order: the preview's members minus removed ids, followed
    /// by the added tails. For example, members A, B, C with B erased and tail T appended must read
    /// A, C, T. Each tail must still be a DBText in the space with an unchanged signature.
    /// </summary>
    private static void VerifyGuards(Database database,Transaction transaction,TextEditingPreview preview,Dictionary<ObjectId,string> expected,HashSet<ObjectId> removed,List<(ObjectId Id,string Expected)> additions,CancellationToken token)
    {
        VerifyContext(database,preview);
        EnsureUndo(database,preview);
        ObjectId[] live=[..((BlockTableRecord)transaction.GetObject(preview.Space,OpenMode.ForRead)).Cast<ObjectId>()];
        if(!preview.SpaceMembers.Where(id=>!removed.Contains(id)).Concat(additions.Select(item=>item.Id)).SequenceEqual(live)) throw Stale();
        foreach((ObjectId id,string signature) in additions)
            if(!Valid(database,id)||transaction.GetObject(id,OpenMode.ForRead) is not DBText text||text.OwnerId!=preview.Space||TailSignature(text)!=signature)
                throw Stale();
        foreach(KeyValuePair<ObjectId,string> item in preview.Guards)
        {
            token.ThrowIfCancellationRequested();
            // `Valid()` deliberately excludes erased ids, so it cannot tell
            // "a mutation we already deleted this pass" apart from "an
            // unrelated external deletion/migration" - checking
            // `removed.Contains` first (and short-circuiting before `Valid`)
            // is what keeps a single-pass multi-mutation write or CreateTail
            // from spuriously tripping over an entry that is supposed to be gone.
            if (removed.Contains(item.Key)) { if (!item.Key.IsErased) throw Stale(); continue; }
            // Mismatch logs which check failed but always throws the same stale error.
            if(!Valid(database,item.Key)) throw Mismatch(item.Key,"对象存活性");
            DBObject value=transaction.GetObject(item.Key,OpenMode.ForRead);
            // Written entities are compared by canonical signature; every other guarded object
            // must still match the stored state recorded at preview time.
            if(expected.TryGetValue(item.Key,out string? written)) { if(Signature((Entity)value)!=written) throw Mismatch(item.Key,"写后原生状态"); }
            else if(StoredStateFiler.Read(value)!=item.Value) throw Mismatch(item.Key,"未授权对象/资源状态");
        }
    }
    /// <summary>
    /// Undo recording is required only when the batch changes something; otherwise an empty preview
    /// passes.
    /// </summary>
    private static void EnsureUndo(Database database, TextEditingPreview preview)
    {
        if (preview.Mutations.Count > 0 && !database.UndoRecording) throw new InvalidOperationException("数据库未启用 UndoRecording，不能保证一次撤销；工具不会更改撤销设置。");
    }

    /// <summary>
    /// Creates an unattached DBText with the source's entity and text properties, replacing only
    /// content and position. Alignment modes and the alignment point are not copied, so the tail
    /// uses default alignment at position. On failure the half-built object is disposed before
    /// rethrowing; on success the caller owns it.
    /// </summary>
    internal static DBText CreateTail(DBText source, string content, Point3d position)
    {
        DBText tail = new();
        try
        {
            tail.SetPropertiesFrom(source);
            using Color color = source.Color;
            tail.Color = color; tail.Visible = source.Visible; tail.LinetypeId = source.LinetypeId; tail.LinetypeScale = source.LinetypeScale; tail.LineWeight = source.LineWeight;
            tail.Transparency = source.Transparency; tail.MaterialId = source.MaterialId; tail.PlotStyleNameId = source.PlotStyleNameId;
            tail.TextStyleId = source.TextStyleId; tail.Height = source.Height; tail.WidthFactor = source.WidthFactor; tail.Normal = source.Normal;
            tail.Rotation = source.Rotation; tail.Oblique = source.Oblique; tail.Thickness = source.Thickness; tail.IsMirroredInX = source.IsMirroredInX; tail.IsMirroredInY = source.IsMirroredInY;
            tail.TextString = content; tail.Position = position; return tail;
        }
        catch { tail.Dispose(); throw; }
    }

    /// <summary>
    /// Computes an appended tail's signature by rebuilding a fresh tail from the text's own content
    /// and position, so only the properties CreateTail copies take part. Metadata fails through
    /// NoMetadata. A subclass, non-default alignment, annotative scaling or fields raise Stale.
    /// </summary>
    internal static string TailSignature(DBText text)
    {
        NoMetadata(text);
        if (text.GetType() != typeof(DBText) || !text.IsDefaultAlignment || text.Annotative == AnnotativeStates.True || text.HasFields) throw Stale();
        using DBText copy = CreateTail(text, text.TextString, text.Position);
        return Signature(copy);
    }

    /// <summary>
    /// One message covers every consistency failure, and the whole batch is rolled back.
    /// </summary>
    internal static InvalidOperationException Stale() => new("预览已失效或读回状态超出授权，请重新扫描和预览；整批修改已取消。");
    private static InvalidOperationException Mismatch(ObjectId id,string phase)
    {
        Debug.WriteLine($"[Alrato.CAD.Kit.Text.Editing] validation failed id={id}; phase={phase}");
        return Stale();
    }
}
