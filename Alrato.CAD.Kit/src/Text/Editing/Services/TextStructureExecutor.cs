/*
 * Builds and applies structural edits to text entities in the current space: converting them into
 * other entities, placing a wipeout mask beneath them, or moving their justification point.
 * Prepare dry-runs each selected entity inside a nested transaction that is never committed, and
 * gathers per-entity items, readable change rows and skip reasons into a preview. Apply takes that
 * preview and redoes each item inside one transaction. It calls Verify before the loop, before
 * every item and once at the end, so any drift from the preview, or from what Apply has already
 * done, raises a stale error and the whole transaction is abandoned.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

internal static class TextStructureExecutor
{
    /// <summary>
    /// Validates only the options block that matches kind; the other two may be null. Each entity
    /// is then rehearsed in its own nested transaction, so a rejected or empty entity leaves no
    /// trace and does not stop the rest.
    /// </summary>
    internal static TextStructurePreview Prepare(Database db, IEnumerable<ObjectId> ids, TextStructureKind kind,
        TextConversionOptions? conversion, TextMaskOptions? mask, TextJustificationOptions? justification,
        CancellationToken token)
    {
        if (ids is null) throw new ArgumentNullException(nameof(ids));
        // Any kind other than Convert or Mask is handled as Justify, here and in the loop below.
        if (kind == TextStructureKind.Convert)
        {
            if (conversion is null) throw new ArgumentNullException(nameof(conversion));
            TextStructureRules.ValidateTolerance(conversion.PositionTolerance);
            // Rejects a Target cast from an integer that names no member of its enum.
            if (!Enum.IsDefined(conversion.Target.GetType(), conversion.Target)) throw new ArgumentOutOfRangeException(nameof(conversion));
        }
        else if (kind == TextStructureKind.Mask)
        {
            if (mask is null) throw new ArgumentNullException(nameof(mask));
            TextStructureRules.ValidateTolerance(mask.Margin);
            TextStructureRules.ValidateTolerance(mask.PositionTolerance);
        }
        else
        {
            if (justification is null) throw new ArgumentNullException(nameof(justification));
            TextStructureRules.ValidateTolerance(justification.PositionTolerance);
            TextStructureRules.ValidatePoint(justification.Point, false);
        }
        // The batch is disposed when Prepare returns or throws, and its Finish result is the first
        // argument of the preview.
        using var batch = new TextEditingBatch(db, token);
        var state = new TextStructureState(db, batch.Transaction, token);
        var items = new List<TextStructureItem>();
        var changes = new List<TextEditingChange>();
        var skipped = new List<string>();
        // Distinct makes a repeated id produce one item and one set of change rows, not two.
        foreach (var id in ids.Distinct())
        {
            token.ThrowIfCancellationRequested();
            var old = batch.Read(id);
            // This nested transaction is disposed without Commit, so whatever Convert or Justify
            // writes while rehearsing, such as new text styles, is rolled back when the iteration
            // ends.
            using var candidate = db.TransactionManager.StartTransaction();
            try
            {
                var source = (Entity)candidate.GetObject(id, OpenMode.ForRead);
                // The flag passed here is true only for Justify.
                TextEditingCad.RequireStructureSource(db, candidate, source, kind == TextStructureKind.Justify);
                TextFontAvailability.Ensure(TextEditingCad.Style(source), candidate, db);
                var plane = new TextPlane(source);
                var bounds = plane.Bounds(source, db);
                if (kind == TextStructureKind.Convert)
                {
                    // Converts the real source inside the candidate transaction. Apply later
                    // reruns the same call and compares the result signatures against what is
                    // recorded here.
                    var results = TextStructureFactory.Convert(db, candidate, source, conversion!, plane);
                    try
                    {
                        // Empty rendering is atomic instead of deleting a source and leaving an unexplained hole.
                        if (results.Count == 0) continue;
                        // Styles that exist now but are absent from the state's style map are ones
                        // that Convert just added. If any exist, the caller must set
                        // AllowNewStyles, otherwise the entity is skipped.
                        var styles = NewStyles(db, candidate, state);
                        if (styles.Length > 0 && !conversion!.AllowNewStyles)
                            throw new NotSupportedException("保留局部字体需要原生新增文字样式，请先明确授权。");
                        // These signatures are kept in result order; Apply checks its own results
                        // with SequenceEqual, so the count and the order must both match.
                        var created = results.Select(entity => TextStructureFactory.CreationSignature(entity, candidate, state)).ToArray();
                        items.Add(new TextStructureItem(id, kind, conversion, null, null, "", created, styles, plane, bounds));
                        // One deletion row for the source, then one addition row per result, keyed
                        // by the source key plus a 1-based index, so two results give suffixes 1
                        // and 2.
                        changes.Add(new TextEditingChange(old.Key, old.Content.Raw, "",
                            "转换：删除原对象，结果替换其绘制次序位置", true, false));
                        for (var i = 0; i < results.Count; i++)
                            changes.Add(new TextEditingChange(old.Key + "/结果" + (i + 1),
                                "", Content(results[i]), "新增 " + results[i].GetRXClass().Name
                                + (conversion!.AllowFormattingLoss ? "；已授权格式损失" : "；保留格式")
                                + "；新增样式数=" + styles.Length,
                                false, true));
                    }
                    finally
                    {
                        // Conversion results are never added to the database here, so every one of
                        // them is disposed, including when an exception is thrown.
                        foreach (var entity in results) entity.Dispose();
                    }
                }
                else if (kind == TextStructureKind.Mask)
                {
                    TextStructureRules.ValidateTolerance(mask!.PositionTolerance);
                    // The expanded box appears only in the change description; the mask itself is
                    // built later in Apply from the stored bounds and options.
                    var expanded = TextStructureRules.Expand(bounds, mask.Margin);
                    // A single-line text with nonzero thickness is rejected because a wipeout is
                    // flat.
                    if (source is DBText dbText && dbText.Thickness != 0)
                        throw new NotSupportedException("有实体厚度的文字不能直接创建平面 WIPEOUT。");
                    items.Add(new TextStructureItem(id, kind, null, mask, null, "", [], [], plane, bounds));
                    changes.Add(new TextEditingChange(old.Key + "/遮罩", "", "WIPEOUT",
                        FormattableString.Invariant($"新增静态遮罩：扩边={mask.Margin:R}；阅读框={expanded.MinX:R},{expanded.MinY:R}–{expanded.MaxX:R},{expanded.MaxY:R}；置于来源下方"),
                        false, true));
                }
                else
                {
                    // Justification is tried on a clone so the source stays unchanged until Apply.
                    using var clone = (Entity)source.Clone();
                    TextStructureFactory.Justify(db, clone, justification!, plane, bounds);
                    VerifyPreserved(source, clone, justification!);
                    var expected = TextEditingCad.Signature(clone);
                    // If the clone's signature equals the source's, the chosen point is already in
                    // effect, so no item or change row is recorded.
                    if (expected == TextEditingCad.Signature(source)) continue;
                    items.Add(new TextStructureItem(id, kind, null, null, justification, expected, [], [], plane, bounds));
                    changes.Add(new TextEditingChange(old.Key, old.Content.Raw,
                        TextEditingCad.Content(clone).Raw,
                        "对齐点=" + justification!.Point + "；原字形/文字框位置保持"
                        + (source is MText && old.Content.Raw != TextEditingCad.Content(clone).Raw ? "；已授权固定原段落对齐" : ""),
                        false, false));
                }
                Debug.WriteLine($"[Alrato.CAD.Kit.Text.Structure] prepared id={old.Key}; kind={kind}");
            }
            catch (NotSupportedException ex)
            {
                // Skip, don't rollback: other items should proceed
                skipped.Add(old.Key + ": " + ex.Message);
                Debug.WriteLine($"[Alrato.CAD.Kit.Text.Structure] rejected id={old.Key}; kind={kind}; reason={ex.Message}");
            }
        }
        // Only NotSupportedException is caught above; any other exception leaves Prepare, and the
        // using declaration disposes the batch on the way out.
        return new TextStructurePreview(batch.Finish("文字结构操作"), state, kind, conversion, mask, justification, items, changes, skipped);
    }

    /// <summary>
    /// Returns counts of updated, erased and created objects. With an empty preview nothing is
    /// committed and the counts are zero.
    /// </summary>
    internal static TextEditingApplyResult Apply(Database db, TextStructurePreview preview, TextStructureKind kind, CancellationToken token)
    {
        TextEditingCad.Ensure(db);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        if (preview.Kind != kind) throw new ArgumentException("预览的操作类型与当前服务不符。", nameof(preview));
        // The preview belongs to one database and one current space; if either has changed since
        // Prepare, the preview is stale.
        if (preview.Source.Database != db.UnmanagedObject || preview.Source.Space != db.CurrentSpaceId) throw TextEditingCad.Stale();
        token.ThrowIfCancellationRequested();
        if (preview.Items.Count > 0 && !db.UndoRecording) throw new InvalidOperationException("结构操作需要 UndoRecording；工具不改变撤销设置。");
        // These collections record every change Apply makes so that Verify can tell its own edits
        // apart from outside ones.
        var updated = new Dictionary<ObjectId, string>();
        var removed = new HashSet<ObjectId>();
        var created = new Dictionary<ObjectId, string>();
        var masks = new Dictionary<ObjectId, TextStructureItem>();
        // A working copy of the recorded draw order. Each inserted result or mask and each erased
        // source updates it, so that after every step it must equal the live draw order.
        var expectedOrder = preview.State.Order.ToList();
        var resources = new HashSet<ObjectId>();
        var allowedStyles = new HashSet<string>(StringComparer.Ordinal);
        var resourceGuards = new Dictionary<ObjectId, string>();
        using var tr = db.TransactionManager.StartTransaction();
        try
        {
            Verify(db, tr, preview, updated, removed, created, masks, expectedOrder, resources, resourceGuards, allowedStyles, token);
            foreach (var item in preview.Items)
            {
                token.ThrowIfCancellationRequested();
                // Verify runs before every item, so an item never builds on a state that already
                // differs from the expected one.
                Verify(db, tr, preview, updated, removed, created, masks, expectedOrder, resources, resourceGuards, allowedStyles, token);
                var entity = (Entity)tr.GetObject(item.Id, OpenMode.ForRead);
                Debug.WriteLine($"[Alrato.CAD.Kit.Text.Structure] apply id={item.Id}; kind={item.Kind}");
                if (item.Kind == TextStructureKind.Justify)
                {
                    entity.UpgradeOpen();
                    TextStructureFactory.Justify(db, entity, item.Justification!, item.Plane!, item.Bounds!);
                    // Running Justify on the real entity must give exactly the signature rehearsed
                    // in Prepare; any difference means the entity or its context changed.
                    if (TextEditingCad.Signature(entity) != item.Expected) throw TextEditingCad.Stale();
                    updated.Add(item.Id, item.Expected);
                }
                else if (item.Kind == TextStructureKind.Convert)
                {
                    // Convert runs again with the options stored in the item, and its output must
                    // match the rehearsal exactly before anything is added.
                    var results = TextStructureFactory.Convert(db, tr, entity, item.Conversion!, item.Plane!);
                    try
                    {
                        // Font can be added by another command after preview.
                        var styles = NewStyles(db, tr, preview.State);
                        // A new style is accepted only if this item's rehearsal produced it or an
                        // earlier item already allowed it; any other new style counts as stale.
                        if (styles.Any(style => !item.NewStyles.Contains(style) && !allowedStyles.Contains(style))) throw TextEditingCad.Stale();
                        // The accepted style names are passed to the state check in Verify, so
                        // they are allowed for all later checks.
                        foreach (var style in item.NewStyles) allowedStyles.Add(style);
                        if (!results.Select(result => TextStructureFactory.CreationSignature(result, tr, preview.State)).SequenceEqual(item.Created))
                            throw TextEditingCad.Stale();
                        var ids = new List<ObjectId>();
                        var space = (BlockTableRecord)tr.GetObject(preview.Source.Space, OpenMode.ForWrite);
                        foreach (var result in results)
                        {
                            token.ThrowIfCancellationRequested();
                            var resultId = space.AppendEntity(result);
                            tr.AddNewlyCreatedDBObject(result, true);
                            ids.Add(resultId);
                            // Each new id is paired with the creation signature at the same
                            // position, which Verify checks again.
                            created.Add(resultId, item.Created[ids.Count - 1]);
                        }
                        // One move call keeps AutoCAD from inserting the source between malicious/partial results.
                        var idCollection = new ObjectIdCollection(ids.ToArray());
                        try
                        {
                            var drawOrder = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
                            drawOrder.MoveBelow(idCollection, item.Id);
                        }
                        finally { idCollection.Dispose(); }
                        // Results are moved below the source and the source is then taken out of
                        // the expected order, because Erase removes it from the space.
                        foreach (var resultId in ids) InsertExpectedBelow(expectedOrder, item.Id, resultId);
                        expectedOrder.Remove(item.Id);
                        entity.UpgradeOpen();
                        entity.Erase();
                        removed.Add(item.Id);
                    }
                    finally
                    {
                        foreach (var result in results) result.Dispose();
                    }
                }
                else
                {
                    // The mask is built from the bounds and plane saved in Prepare, not from the
                    // entity's current geometry.
                    using var mask = TextStructureFactory.Mask(db, entity, item.Mask!, item.Plane!, item.Bounds!);
                    var space = (BlockTableRecord)tr.GetObject(preview.Source.Space, OpenMode.ForWrite);
                    var maskId = space.AppendEntity(mask);
                    tr.AddNewlyCreatedDBObject(mask, true);
                    // The item is copied with Expected set to the mask's creation signature, which
                    // VerifyMask then uses as the reference.
                    masks.Add(maskId, item with { Expected = TextStructureFactory.CreationSignature(mask, tr, preview.State) });
                    AddMaskResources(db, tr, mask, resources);
                    // Only objects that did not exist at preview time get a signature guard. An
                    // object already guarded keeps its first signature, so later masks cannot
                    // reset it.
                    foreach (var resource in resources.Where(resource => !preview.State.Existed(resource) && !resourceGuards.ContainsKey(resource)))
                        resourceGuards.Add(resource, TextStructureState.NativeResourceSignature(tr.GetObject(resource, OpenMode.ForRead)));
                    var ids = new ObjectIdCollection([maskId]);
                    try
                    {
                        var drawOrder = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
                        drawOrder.MoveBelow(ids, item.Id);
                        InsertExpectedBelow(expectedOrder, item.Id, maskId);
                    }
                    finally { ids.Dispose(); }
                }
                token.ThrowIfCancellationRequested();
            }
            Verify(db, tr, preview, updated, removed, created, masks, expectedOrder, resources, resourceGuards, allowedStyles, token);
            token.ThrowIfCancellationRequested();
            // Commit runs only after the final Verify passes; if anything throws first, the
            // transaction is disposed without Commit and every change is undone.
            if (preview.Items.Count > 0) tr.Commit();
            Debug.WriteLine($"[Alrato.CAD.Kit.Text.Structure] committed updated={updated.Count}; deleted={removed.Count}; created={created.Count + masks.Count}");
            // The created count includes conversion results and masks.
            return new TextEditingApplyResult(updated.Count, removed.Count, created.Count + masks.Count);
        }
        catch (Exception ex)
        {
            // Logs the failure and rethrows the same exception unchanged.
            Debug.WriteLine($"[Alrato.CAD.Kit.Text.Structure] rollback {ex}");
            throw;
        }
    }

    /// <summary>
    /// Throws a stale error if anything in the space differs from what the preview plus Apply's own
    /// bookkeeping predicts.
    /// </summary>
    private static void Verify(Database db, Transaction tr, TextStructurePreview preview, Dictionary<ObjectId, string> updated,
        HashSet<ObjectId> removed, Dictionary<ObjectId, string> created, Dictionary<ObjectId, TextStructureItem> masks,
        List<ObjectId> expectedOrder, HashSet<ObjectId> resources, Dictionary<ObjectId, string> resourceGuards, HashSet<string> styles,
        CancellationToken token)
    {
        // The working database, not only db, must still be the one the preview was taken from.
        if (db.CurrentSpaceId != preview.Source.Space || HostApplicationServices.WorkingDatabase.UnmanagedObject != preview.Source.Database)
            throw TextEditingCad.Stale();
        if (preview.Items.Count > 0 && !db.UndoRecording) throw new InvalidOperationException("数据库未启用 UndoRecording，不能提交文字结构操作。");
        // Erased ids are filtered out, so an entity that Apply erased no longer counts as a
        // member.
        var spaceIds = ((BlockTableRecord)tr.GetObject(preview.Source.Space, OpenMode.ForRead)).Cast<ObjectId>().Where(id => !id.IsErased).ToArray();
        IEnumerable<ObjectId> expectedIds = preview.Source.SpaceMembers.Where(id => !removed.Contains(id))
            .Concat(created.Keys).Concat(masks.Keys);
        // Membership is compared as a set, while draw order is compared as an exact sequence
        // against the working expected order.
        if (!new HashSet<ObjectId>(expectedIds).SetEquals(spaceIds) || !expectedOrder.SequenceEqual(TextStructureState.ReadOrder(db, tr)))
            throw TextEditingCad.Stale();
        foreach (var guard in preview.Source.Guards)
        {
            token.ThrowIfCancellationRequested();
            // A source that Apply erased must still be erased; it is not checked in any other way.
            if (removed.Contains(guard.Key))
            {
                if (!guard.Key.IsErased) throw TextEditingCad.Stale();
                continue;
            }
            if (!TextEditingCad.Valid(db, guard.Key)) throw TextEditingCad.Stale();
            var source = tr.GetObject(guard.Key, OpenMode.ForRead);
            // An entity that Apply justified is checked against its new signature; every other
            // guarded object must still match the stored state recorded at preview time.
            var fresh = updated.TryGetValue(guard.Key, out var expected)
                ? TextEditingCad.Signature((Entity)source) == expected
                : StoredStateFiler.Read(source) == guard.Value;
            if (!fresh) { Debug.WriteLine("[Alrato.CAD.Kit.Text.Structure] stale id=" + guard.Key); throw TextEditingCad.Stale(); }
        }
        // Each created entity must still be valid, still owned by the same space, and must still
        // match its creation signature.
        foreach (var guard in created)
            if (!TextEditingCad.Valid(db, guard.Key) || tr.GetObject(guard.Key, OpenMode.ForRead) is not Entity entity
                || entity.OwnerId != preview.Source.Space
                || TextStructureFactory.CreationSignature(entity, tr, preview.State) != guard.Value)
                throw TextEditingCad.Stale();
        foreach (var guard in masks)
            VerifyMask(db, tr, guard.Key, guard.Value, preview.State);
        // Styles holds only the new style names that Apply has already accepted.
        preview.State.Verify(db, tr, resources, styles, token);
        foreach (var guard in resourceGuards)
        {
            token.ThrowIfCancellationRequested();
            var resource = tr.GetObject(guard.Key, OpenMode.ForRead);
            if (TextStructureState.NativeResourceSignature(resource) != guard.Value)
            {
                Debug.WriteLine("[Alrato.CAD.Kit.Text.Structure] native resource changed id=" + guard.Key);
                throw TextEditingCad.Stale();
            }
            // A new dictionary that gains an entry Apply did not collect as a mask resource also
            // counts as stale.
            if (resource is DBDictionary dictionary && dictionary.Cast<DBDictionaryEntry>().Any(entry => !resources.Contains(entry.Value)))
                throw TextEditingCad.Stale();
        }
    }

    /// <summary>
    /// Checks a mask by reading its clip boundary back into the source's plane and requiring it to
    /// match the margin-expanded bounds within the position tolerance.
    /// </summary>
    private static void VerifyMask(Database db, Transaction tr, ObjectId id, TextStructureItem item, TextStructureState state)
    {
        if (!TextEditingCad.Valid(db, id) || tr.GetObject(id, OpenMode.ForRead) is not Wipeout mask || mask.OwnerId != db.CurrentSpaceId)
            throw TextEditingCad.Stale();
        var source = (Entity)tr.GetObject(item.Id, OpenMode.ForRead);
        if (mask.LayerId != source.LayerId) throw TextEditingCad.Stale();
        if (TextStructureFactory.CreationSignature(mask, tr, state) != item.Expected) throw TextEditingCad.Stale();
        var expanded = TextStructureRules.Expand(item.Bounds!, item.Mask!.Margin);
        var boundary = mask.GetClipBoundary().Cast<Point2d>().Select(point => new ValueTuple<double, double>(point.X, point.Y)).ToArray();
        var pixelToModel = mask.PixelToModelTransform;
        // Only rectangle and polygon boundaries are accepted; any other boundary type counts as
        // stale.
        var include = mask.ClipBoundaryType switch
        {
            ClipBoundaryType.Rect => true,
            ClipBoundaryType.Poly => false,
            _ => throw TextEditingCad.Stale()
        };
        var rawVertices = TextStructureRules.ClipVertices(boundary, include);
        var vertices = new List<ValueTuple<double, double>>();
        foreach (var vertex in rawVertices)
        {
            // Boundary vertices are in pixel space; they are mapped to model space and then into
            // the text plane's local frame.
            var modelPoint = new Point3d(vertex.X, vertex.Y, 0).TransformBy(pixelToModel);
            var plane = modelPoint.TransformBy(item.Plane!.ToLocal);
            // A vertex that lies off the text plane by more than the tolerance makes the mask
            // stale.
            if (Math.Abs(plane.Z) > item.Mask!.PositionTolerance) throw TextEditingCad.Stale();
            vertices.Add(new ValueTuple<double, double>(plane.X, plane.Y));
        }
        if (!TextStructureRules.RectangleBoundary(expanded, vertices, item.Mask.PositionTolerance)) throw TextEditingCad.Stale();
    }

    /// <summary>
    /// Collects the ids reached from the mask's image definition and reactor through owned objects,
    /// extension dictionaries and dictionary owners. Verify then uses this set as the only allowed
    /// dictionary contents.
    /// </summary>
    private static void AddMaskResources(Database db, Transaction tr, Wipeout mask, HashSet<ObjectId> resources)
    {
        var stack = new Stack<ObjectId>();
        stack.Push(mask.ImageDefId);
        stack.Push(mask.ReactorId);
        var visited = new HashSet<ObjectId>();
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            // Invalid ids and ids already visited are skipped, which ends the walk on shared or
            // cyclic references.
            if (!TextEditingCad.Valid(db, id) || !visited.Add(id)) continue;
            resources.Add(id);
            var obj = tr.GetObject(id, OpenMode.ForRead);
            // Multiple files may legitimately reference one ImageDef; the entity guard protects each holder.
            foreach (var owned in StoredStateFiler.ReadOwned(obj)) stack.Push(owned);
            if (!obj.ExtensionDictionary.IsNull) stack.Push(obj.ExtensionDictionary);
            // The dictionary entry itself is the ACAD_WIPEOUT resource. Include every ancestor; a detached cycle stops.
            var owner = obj.OwnerId;
            var ownerVisited = new HashSet<ObjectId>();
            // Climbs owners while they are dictionaries. The separate visited set stops the climb
            // if an owner chain loops.
            while (!owner.IsNull && ownerVisited.Add(owner) && tr.GetObject(owner, OpenMode.ForRead) is DBDictionary parent)
            {
                resources.Add(owner);
                owner = parent.OwnerId;
            }
        }
        // This named entry is ObjectName-only; many Wipeouts may legitimately share one catalogue. Existing saved
        // settings are accepted, while this task's first-use catalogue remains an explicit new internal resource.
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // The variables entry is added only when its runtime class name matches; otherwise it
        // stays outside the resource set.
        if (named.Contains("ACAD_WIPEOUT_VARS"))
        {
            var variables = named.GetAt("ACAD_WIPEOUT_VARS");
            if (tr.GetObject(variables, OpenMode.ForRead).GetRXClass().Name == "AcDbWipeoutVariables") resources.Add(variables);
        }
    }

    /// <summary>
    /// Returns the distinct keys of text styles that are not in the snapshot's style map, which
    /// means they were added after the snapshot.
    /// </summary>
    private static string[] NewStyles(Database db, Transaction tr, TextStructureState state)
    {
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        return table.Cast<ObjectId>().Where(id => !state.Styles.ContainsKey(id)).Select(id => TextStructureState.StyleKey(id, tr))
            .Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Rebuilds the expected order with created inserted relative to source, using handle strings
    /// as keys for the ordering rule.
    /// </summary>
    private static void InsertExpectedBelow(List<ObjectId> order, ObjectId source, ObjectId created)
    {
        // ToDictionary and Add both throw on a repeated handle, so order must not already contain
        // created.
        var ids = order.ToDictionary(id => id.Handle.ToString(), id => id, StringComparer.Ordinal);
        ids.Add(created.Handle.ToString(), created);
        var expected = TextStructureRules.InsertBelow(order.Select(id => id.Handle.ToString()).ToArray(),
            source.Handle.ToString(), created.Handle.ToString());
        order.Clear();
        order.AddRange(expected.Select(key => ids[key]));
    }

    /// <summary>
    /// Text entities report their raw content; any other entity reports only its runtime class
    /// name.
    /// </summary>
    private static string Content(Entity entity) => entity is DBText or MText
        ? TextEditingCad.Content(entity).Raw
        : entity.GetRXClass().Name;

    /// <summary>
    /// Rejects a justification whose side effects reach beyond positioning: layer, style and the
    /// listed text fields must not change. For multiline text the contents may differ only when
    /// AllowParagraphAlignmentFix is set. A final signature check covers any remaining stored
    /// fields.
    /// </summary>
    private static void VerifyPreserved(Entity before, Entity after, TextJustificationOptions options)
    {
        if (before.LayerId != after.LayerId || TextEditingCad.Style(before) != TextEditingCad.Style(after))
            throw new NotSupportedException("原生对齐联动了样式或图层。");
        // Fields are compared with exact equality, so even a tiny floating-point change in height
        // or rotation rejects the entity.
        if (before is DBText a && after is DBText b
            && (a.TextString != b.TextString || a.Height != b.Height || a.WidthFactor != b.WidthFactor
               || a.Rotation != b.Rotation || a.Normal != b.Normal || a.Oblique != b.Oblique
               || a.Thickness != b.Thickness || a.IsMirroredInX != b.IsMirroredInX || a.IsMirroredInY != b.IsMirroredInY))
            throw new NotSupportedException("原生对齐联动了未授权文字字段。");
        else if (before is MText ma && after is MText mb
                 && ((!options.AllowParagraphAlignmentFix && ma.Contents != mb.Contents)
                     || ma.TextHeight != mb.TextHeight || ma.Width != mb.Width || ma.Direction != mb.Direction
                     || ma.Normal != mb.Normal || ma.Rotation != mb.Rotation))
            throw new NotSupportedException("原生对齐联动了未授权多行文字字段。");
        // Protects records added by future native fields/back-references below the Entity subset above.
        if (ProtectedSignature(before, before) != ProtectedSignature(after, before))
            throw new NotSupportedException("对齐点操作联动了定位授权之外的原生存储字段或元数据。");
    }

    /// <summary>
    /// Resets the positioning fields that justification is allowed to change, then signs what is
    /// left, so the two calls in VerifyPreserved differ only on fields outside that allowance.
    /// </summary>
    private static string ProtectedSignature(Entity value, Entity original)
    {
        // The reset happens on a clone, so neither the source nor the justified clone is altered.
        using var clone = (Entity)value.Clone();
        if (clone is DBText text)
        {
            text.Justify = AttachmentPoint.TopLeft;
            text.Position = Point3d.Origin;
            text.AlignmentPoint = Point3d.Origin;
        }
        else
        {
            // Anything other than DBText is cast to MText here, so the code expects one of these
            // two types. Contents are copied from original so that an allowed paragraph fix is not
            // counted as a difference.
            var paragraph = (MText)clone;
            paragraph.Contents = ((MText)original).Contents;
            paragraph.Attachment = AttachmentPoint.BottomLeft;
            paragraph.Location = Point3d.Origin;
        }
        // Both calls set the same fixed values, so which attachment point is used does not affect
        // the comparison.
        return TextEditingCad.Signature(clone);
    }
}
