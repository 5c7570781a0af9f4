/*
 * Takes a read-only snapshot of a drawing database and later compares it with a fresh snapshot to
 * prove that nothing outside an expected edit changed. Capture walks every block table record and
 * then, breadth-first, every object reachable from the records, the symbol tables and the named
 * objects dictionary, reducing each to a comparable string. Verify compares two snapshots,
 * allowing only the given renames, removals and creations, and throws the Stale exception on any
 * other difference. The Ensure methods reject block definitions and entities whose content this
 * string form cannot represent without loss.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;

internal sealed class DefinitionDatabaseState
{
    /// <summary>
    /// Current space, current layer, text style, dimension style, units and insertion base, joined
    /// with '|'; doubles use the round-trip "R" format so any change in value changes the text.
    /// </summary>
    internal string Header { get; private set; } = "";
    internal ObjectId Space { get; private set; }
    /// <summary>
    /// Keyed by block table record id; these ids are never also stored in Objects.
    /// </summary>
    internal Dictionary<ObjectId, DefinitionRecord> Records { get; } = [];
    /// <summary>
    /// Every other reachable live object, mapped to its canonical text (a draw order table is
    /// mapped to its metadata header instead).
    /// </summary>
    internal Dictionary<ObjectId, string> Objects { get; } = [];

    internal static DefinitionDatabaseState Capture(Database db, Transaction tr,
        System.Threading.CancellationToken token,
        IReadOnlyDictionary<ObjectId, string>? aliases = null, ObjectId aliasObject = default)
    {
        // Invariant formatting keeps the header identical whatever the current culture is, so two
        // captures compare as equal strings.
        DefinitionDatabaseState result = new()
        {
            Space = db.CurrentSpaceId,
            Header = FormattableString.Invariant($"{db.CurrentSpaceId}|{db.Clayer}|{db.Textstyle}|{db.Dimstyle}|{db.Insunits}|{db.Insbase.X:R},{db.Insbase.Y:R},{db.Insbase.Z:R}")
        };
        Queue<ObjectId> pending = new();
        BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            Check(token);
            BlockTableRecord record = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            DefinitionRecord data = ReadRecord(record, tr);
            result.Records.Add(id, data);
            foreach (ObjectId member in data.Members) pending.Enqueue(member);
            // Begin and end markers are not members, so they are queued explicitly to be compared
            // as plain objects.
            pending.Enqueue(record.BlockBeginId); pending.Enqueue(record.BlockEndId);
            if (!record.ExtensionDictionary.IsNull) pending.Enqueue(record.ExtensionDictionary);
        }
        ObjectId[] database = [
            db.LayerTableId, db.LinetypeTableId, db.TextStyleTableId,
            db.DimStyleTableId, db.RegAppTableId, db.UcsTableId,
            db.ViewTableId, db.ViewportTableId];
        foreach (ObjectId tableId in database)
            foreach (ObjectId id in (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead)) pending.Enqueue(id);
        pending.Enqueue(db.NamedObjectsDictionaryId);

        while (pending.Count > 0)
        {
            Check(token);
            ObjectId id = pending.Dequeue();
            // Skipping ids already stored makes each object processed once, even when it is
            // reached by several paths, so cycles cannot loop.
            if (!Live(id) || result.Records.ContainsKey(id) || result.Objects.ContainsKey(id)) continue;
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            // The alias map applies only to the single object whose id equals aliasObject; with
            // the default null id no object matches, because Live drops null ids.
            result.Objects.Add(id, obj is DrawOrderTable
                ? BlockMetadataState.Header(obj)
                : BlockStoredStateFiler.Canonical(obj,
                    id == aliasObject ? aliases ?? NoAliases : NoAliases));
            // Owned ids, extension dictionaries, dictionary entries and block reference attributes
            // are all queued, so the walk reaches nested content at any depth.
            foreach (ObjectId child in BlockStoredStateFiler.ReadOwned(obj)) pending.Enqueue(child);
            if (!obj.ExtensionDictionary.IsNull) pending.Enqueue(obj.ExtensionDictionary);
            if (obj is DBDictionary dict) foreach (DBDictionaryEntry entry in dict) pending.Enqueue(entry.Value);
            if (obj is BlockReference reference) foreach (ObjectId attribute in reference.AttributeCollection) pending.Enqueue(attribute);
        }
        return result;
    }

    internal static DefinitionRecord ReadRecord(BlockTableRecord record, Transaction transaction,
        IReadOnlyDictionary<ObjectId, string>? canonical = null)
    {
        // Erased or invalid ids are dropped, so only live members count toward the definition's
        // content.
        ObjectId[] ownedMembers = [.. record.Cast<ObjectId>().Where(Live)];
        // The comment text is Base64-encoded so a '|' inside it cannot shift the later fields.
        string header = FormattableString.Invariant($"{record.Origin.X:R},{record.Origin.Y:R},{record.Origin.Z:R}|{record.Units}|{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(record.Comments ?? ""))}|{record.Explodable}|{record.BlockScaling}|{record.Annotative}|{record.IsLayout}|{record.IsAnonymous}|{record.IsDynamicBlock}|{record.IsDependent}|{record.IsFromExternalReference}|{record.IsFromOverlayReference}|{record.ExtensionDictionary.IsNull}");
        ResultBuffer? data = record.XData;
        try
        {
            // Each xdata item becomes "typecode:value". Values of code 1005, which hold a hex
            // handle, go through ReadHandle so that a referenced object can be named by its
            // canonical text. For example, "1A" parses to 26, and without a canonical map the
            // result is that handle's text.
            if (data != null)
                header += "|" + string.Join(";", data.AsArray().Select(
                    x => x.TypeCode.ToString() + ":" + FormatValue(x.TypeCode == 1005
                        ? ReadHandle((string)x.Value)
                        : x.Value)));
            return new DefinitionRecord(record.Name, header, ownedMembers,
                ReadOrder(record, transaction, ownedMembers));
        }
        finally { data?.Dispose(); }

        string ReadHandle(string value)
        {
            long number = Convert.ToInt64(value, 16);
            // A zero handle refers to nothing, so it is written as "0" without any lookup.
            if (number == 0) return "0";
            Handle handle = new(number);
            if (canonical == null) return handle.ToString();
            ObjectId id = ((DBObject)record).Database.GetObjectId(false, handle, 0);
            // When the handle does not resolve to an id in the map, the raw handle text is kept
            // instead.
            return canonical.TryGetValue(id, out string? text) ? text : handle.ToString();
        }
    }
    /// <summary>
    /// Shared empty map passed whenever no aliases apply.
    /// </summary>
    static readonly Dictionary<ObjectId, string> NoAliases = [];
    /// <summary>
    /// Strings and byte arrays become Base64 so separators in their content cannot collide with the
    /// ';', ':' and '|' used around them; doubles and points use the round-trip format, so 0.1
    /// prints as "0.1".
    /// </summary>
    internal static string FormatValue(object? value) => value switch
    {
        null => "null",
        byte[] x => Convert.ToBase64String(x),
        string x => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(x)),
        double x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        Point3d x => FormattableString.Invariant($"({x.X:R},{x.Y:R},{x.Z:R})"),
        Vector3d x => FormattableString.Invariant($"({x.X:R},{x.Y:R},{x.Z:R})"),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };

    internal static ObjectId[] ReadOrder(BlockTableRecord record, Transaction tr, ObjectId[] members)
    {
        // With no extension dictionary or no ACAD_SORTENTS entry, the draw order is just the
        // member order.
        if (record.ExtensionDictionary.IsNull) return members;
        DBDictionary dict = (DBDictionary)tr.GetObject(record.ExtensionDictionary, OpenMode.ForRead);
        if (!dict.Contains("ACAD_SORTENTS")) return members;
        DrawOrderTable order = (DrawOrderTable)tr.GetObject(dict.GetAt("ACAD_SORTENTS"), OpenMode.ForRead);
        return [.. order.GetFullDrawOrder(0).Cast<ObjectId>().Where(Live)];
    }

    /// <summary>
    /// With empty sets and a null space id, any added member, new record, new object or missing
    /// object fails.
    /// </summary>
    internal void RequireSame(DefinitionDatabaseState actual)
        => Verify(actual, [], [], [], ObjectId.Null);

    internal void Verify(DefinitionDatabaseState actual, Dictionary<ObjectId, string> renamed,
        HashSet<ObjectId> removed, HashSet<ObjectId> created, ObjectId changedSpace)
    {
        // Any change to the captured header values or to the current space invalidates the whole
        // comparison.
        if (Header != actual.Header || Space != actual.Space) throw Stale();
        foreach (KeyValuePair<ObjectId, DefinitionRecord> pair in Records)
        {
            // A record must still exist with the same Core; its name must equal the renamed value
            // if one is given, otherwise the original name.
            if (!actual.Records.TryGetValue(pair.Key, out DefinitionRecord? live) || live.Core != pair.Value.Core
                || live.Name != (renamed.TryGetValue(pair.Key, out string? name) ? name : pair.Value.Name))
                throw Stale();
            ObjectId[] survivors = [.. pair.Value.Members.Where(id => !removed.Contains(id))];
            ObjectId[] liveExtra = [.. live.Members.Where(id => !pair.Value.Members.Contains(id))];
            // Members not in removed must all remain, members in removed must be gone, and any new
            // member is allowed only in changedSpace and only if listed in created. Example: {A,B}
            // with B removed and N created in changedSpace matches a live set of {A,N}.
            if (!new HashSet<ObjectId>([.. survivors, .. liveExtra]).SetEquals(live.Members)
                || liveExtra.Any(id => pair.Key != changedSpace || !created.Contains(id)))
                throw Stale();
            // The relative order of surviving original members must be unchanged; new members are
            // filtered out of the live order. Example: order [A,B,C] with B removed against live
            // [A,N,C] compares [A,C] with [A,C].
            if (!pair.Value.Order.Where(id => !removed.Contains(id))
                .SequenceEqual(live.Order.Where(id => pair.Value.Members.Contains(id) && !removed.Contains(id))))
                throw Stale();
        }
        foreach (ObjectId id in actual.Records.Keys.Except(Records.Keys)) if (!created.Contains(id)) throw Stale();
        foreach (KeyValuePair<ObjectId, string> pair in Objects)
        {
            // A removed object must be absent, not merely changed.
            if (removed.Contains(pair.Key))
            {
                if (actual.Objects.ContainsKey(pair.Key)) throw Stale();
                continue;
            }
            if (!actual.Objects.TryGetValue(pair.Key, out string? header) || header != pair.Value)
                throw Stale();
        }
        // Any object that appears only in the new snapshot must be listed in created.
        foreach (ObjectId id in actual.Objects.Keys.Except(Objects.Keys)) if (!created.Contains(id)) throw Stale();
    }

    /// <summary>
    /// Returns the roots plus everything they own, transitively, including extension dictionaries,
    /// attributes, dictionary entries and block begin/end markers; erased ids and repeats are
    /// skipped.
    /// </summary>
    internal static HashSet<ObjectId> OwnedClosure(IEnumerable<ObjectId> roots, Transaction tr)
    {
        HashSet<ObjectId> result = [];
        Queue<ObjectId> pending = new(roots);
        while (pending.Count > 0)
        {
            ObjectId id = pending.Dequeue();
            if (!Live(id) || !result.Add(id)) continue;
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId child in BlockStoredStateFiler.ReadOwned(obj)) pending.Enqueue(child);
            if (!obj.ExtensionDictionary.IsNull) pending.Enqueue(obj.ExtensionDictionary);
            if (obj is BlockReference reference)
                foreach (ObjectId attribute in reference.AttributeCollection) pending.Enqueue(attribute);
            if (obj is DBDictionary dict) foreach (DBDictionaryEntry entry in dict) pending.Enqueue(entry.Value);
            if (obj is BlockTableRecord blockRecord)
            {
                pending.Enqueue(blockRecord.BlockBeginId);
                pending.Enqueue(blockRecord.BlockEndId);
            }
        }
        return result;
    }

    internal static void EnsureDefinition(BlockTableRecord record)
    {
        // Accepts only plain named static blocks whose origin is exactly zero, then applies the
        // metadata checks to the record itself.
        if (record.IsLayout || record.IsAnonymous || record.IsDynamicBlock || record.IsDependent
            || record.IsFromExternalReference || record.IsFromOverlayReference
            || record.Annotative == AnnotativeStates.True || record.Origin != Point3d.Origin)
            throw new NotSupportedException(
                "仅支持 Origin=0 的普通静态命名块，不处理动态、注释性、外参或布局：" + record.Name);
        EnsureMetadata(record);
    }

    internal static void EnsureMetadata(DBObject item)
    {
        // Field-bearing objects and persistent reactors are rejected; the only reactor allowed is
        // the owner, when that owner is a dictionary or a symbol table.
        if (item.HasFields) throw new NotSupportedException("字段依赖无法无损处理：" + item.Handle.ToString());
        foreach (ObjectId reactor in item.GetPersistentReactorIds())
        {
            if (reactor == item.OwnerId
                && (reactor.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(DBDictionary)))
                    || reactor.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(SymbolTable))))) continue;
            throw new NotSupportedException("持久关联依赖无法无损处理：" + item.Handle.ToString());
        }
    }

    internal static void EnsureEntity(Entity entity, Transaction tr)
    {
        System.Type type = entity.GetType();
        // The type is compared exactly, so subclasses of listed types fail. The runtime class name
        // must also match the one registered for the managed type, and annotative entities fail
        // too.
        if (type != typeof(Line) && type != typeof(Arc) && type != typeof(Circle)
            && type != typeof(Ellipse) && type != typeof(Polyline) && type != typeof(DBText)
            && type != typeof(MText) && type != typeof(AttributeDefinition) && type != typeof(AttributeReference)
            && type != typeof(BlockReference) && type != typeof(DBPoint) && type != typeof(Solid)
            && type != typeof(Face) && type != typeof(Polyline2d) && type != typeof(Polyline3d)
            && type != typeof(Spline) && type != typeof(Hatch) || ((RXObject)entity).GetRXClass().Name != RXObject.GetClass(type)?.Name
            || entity.Annotative == AnnotativeStates.True) throw new NotSupportedException("尚未验证的实体类型或注释性对象：" + type.Name);
        EnsureMetadata(entity);
        if (entity is Hatch hatch && hatch.Associative) throw new NotSupportedException("关联填充需要保留边界依赖，本期不转换。");
        // Entities on locked layers are rejected up front.
        if (((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked) throw new NotSupportedException("必要对象位于锁定图层：" + entity.Layer);
        if (entity is BlockReference reference)
        {
            if (reference.IsDynamicBlock) throw new NotSupportedException("动态块引用不能处理。");
            reference.BlockTransform.Inverse();
        }
        // Every object the entity owns must pass the metadata checks. Dictionary entries in that
        // closure may only be Xrecords, draw order tables or further dictionaries.
        foreach (ObjectId id in OwnedClosure([entity.ObjectId], tr))
        {
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            EnsureMetadata(obj);
            if (obj is DBDictionary dict) foreach (DBDictionaryEntry entry in dict)
                {
                    DBObject item = tr.GetObject(entry.Value, OpenMode.ForRead);
                    if (item is not Xrecord && item is not DrawOrderTable && item is not DBDictionary)
                        throw new NotSupportedException("未知扩展依赖：" + entry.Key);
                }
        }
    }

    /// <summary>
    /// Null, invalid and erased ids all count as absent wherever snapshots or closures are built.
    /// </summary>
    internal static bool Live(ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased;
    /// <summary>
    /// Honors both the token and a user break in the host application, so long walks can be stopped
    /// between objects.
    /// </summary>
    internal static void Check(System.Threading.CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak())
            throw new OperationCanceledException("用户取消块定义操作。", token);
    }
    /// <summary>
    /// Signals that the database changed since analysis, so the caller must analyze again before
    /// applying anything.
    /// </summary>
    internal static System.InvalidOperationException Stale() => new("数据库、对象、名称或引用关系已变化，重新分析；未提交修改。");
}
