/*
 * Plans and carries out moving entities from one layer to another, optionally erasing the source
 * layer. Prepare scans the drawing in a read transaction into a LayerMergeScan holding layers,
 * block definition order, per-object fingerprints and owned ids, and candidate entities, then
 * hands the candidates to LayerMergePlanner. Apply accepts that preview only if the context,
 * revision and current layer still match. It then rescans before and after each change, so any
 * drift throws before the single transaction is committed. LayerObjectStateFiler makes each
 * fingerprint by serializing an object through DwgOut with the entity's own layer reference
 * masked, so moving an entity leaves its fingerprint unchanged.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Layers.Common;
using Alrato.CAD.Kit.Layers.Merge.Calculation;
using Alrato.CAD.Kit.Layers.Merge.Models;

namespace Alrato.CAD.Kit.Layers.Merge.Services;

/// <summary>
/// Holds no state between calls: everything Apply needs travels in the LayerMergePreview from
/// Prepare, so Prepare must come first and both calls must use the same context.
/// </summary>
public sealed class LayerMergeService
{
    /// <summary>
    /// Only reads: the transaction is disposed without Commit, so nothing it opened is kept. Throws
    /// ArgumentException when either id is not a layer in this database's layer list.
    /// </summary>
    public LayerMergePreview Prepare(Database database, LayerToolContext context, ObjectId sourceLayerId, ObjectId targetLayerId,
        LayerMergeOptions? options = null, CancellationToken cancellationToken = default)
    {
        Validate(database, context);
        // A null options keeps the source layer.
        options ??= new(false);
        // The revision is taken before scanning so Apply can detect any later write to the
        // context.
        long revision = context.Revision;
        using var transaction = database.TransactionManager.StartTransaction();
        var layers = LayerChecks.ReadLayers(database, transaction, cancellationToken);
        if (!layers.TryGetValue(sourceLayerId, out var source) || !layers.TryGetValue(targetLayerId, out var target))
            throw new ArgumentException("源/目标必须是同库现存图层。");
        // When source and target are the same, no entity scan runs and only the layer list is
        // copied in, so the plan gets zero candidates.
        var scan = sourceLayerId == targetLayerId ? new LayerMergeScan() : Capture(database, transaction, sourceLayerId, cancellationToken);
        if (sourceLayerId == targetLayerId) foreach (var layer in layers) scan.Layers.Add(layer.Key, layer.Value);
        var plan = LayerMergePlanner.Build(Model(source, database.Clayer), Model(target, database.Clayer), scan.Candidates, options);
        // Objects that could not be scanned become blockers, which makes Apply refuse this
        // preview; the planner's own blockers stay first.
        if (scan.Errors.Count > 0) plan = plan with { Blockers = Array.AsReadOnly(plan.Blockers.Concat(scan.Errors).ToArray()) };
        Trace($"prepare source={source.Name} target={target.Name} entities={scan.Candidates.Count} blocked={plan.Blockers.Count} delete={plan.DeleteSourceLayer}");
        return new(context, revision, sourceLayerId, targetLayerId, database.Clayer, scan, plan);
    }

    /// <summary>
    /// Returns the number moved, whether the source was deleted, and whether anything changed.
    /// Everything runs in one transaction that is committed only at the end, so any throw before
    /// that point rolls back both the moves and the erase.
    /// </summary>
    public LayerMergeResult Apply(Database database, LayerToolContext context, LayerMergePreview? preview, CancellationToken cancellationToken = default)
    {
        Validate(database, context);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        // The preview is bound to this exact context object, its revision and the current layer at
        // Prepare time; any mismatch means it no longer describes the drawing.
        if (!ReferenceEquals(context, preview.Context) || context.Revision != preview.Revision || database.Clayer != preview.CurrentLayer)
            throw LayerChecks.Stale();
        if (preview.Plan.Blockers.Count > 0) throw new InvalidOperationException("迁移存在阻塞：" + string.Join("；", preview.Plan.Blockers));
        LayerChecks.Cancellation(cancellationToken);
        // With nothing to write (same layer, or no candidates while the source is kept) it returns
        // (0, false, false) without requiring undo or opening the write scope.
        if (preview.Plan.IsSameLayer || (preview.Plan.Candidates.Count == 0 && !preview.Plan.DeleteSourceLayer)) return new(0, false, false);
        LayerChecks.RequireUndo(database);
        // Ids of every scanned object whose recorded layer is the source; non-entities carry a
        // null layer and never match.
        var migrated = new HashSet<ObjectId>(preview.Scan.Objects.Values.Where(x => x.Layer == preview.Source).Select(x => x.Id));
        using var write = context.BeginWrite();
        using var transaction = database.TransactionManager.StartTransaction();
        // A full rescan before any write confirms nothing changed since Prepare; with migrated
        // null, every object is expected on its scanned layer.
        Verify(database, transaction, preview, null, false, cancellationToken);
        foreach (ObjectId id in migrated)
        {
            LayerChecks.Cancellation(cancellationToken);
            var entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
            var expected = preview.Scan.Objects[id];
            // Per-entity recheck inside the write transaction: layer, fingerprint and owner must
            // still equal the scanned values.
            if (entity.LayerId != preview.Source || LayerObjectStateFiler.Read(entity).Fingerprint != expected.Data || entity.OwnerId != expected.Owner)
                throw LayerChecks.Stale();
            entity.LayerId = preview.Target;
            Trace($"move id={id.Handle} source={preview.Source.Handle} target={preview.Target.Handle}");
        }
        // Rescan after moving: migrated ids must now report the target layer while their
        // fingerprints stay equal, which holds because the filer masks the entity's layer
        // reference.
        Verify(database, transaction, preview, migrated, false, cancellationToken);
        if (preview.Plan.DeleteSourceLayer)
        {
            LayerChecks.Cancellation(cancellationToken);
            var proof = new ObjectIdCollection { preview.Source };
            // Purge leaves in the collection only ids that nothing references, so a collection
            // still holding exactly the source id shows that erasing it leaves no dangling
            // references.
            database.Purge(proof);
            if (proof.Count != 1 || proof[0] != preview.Source) throw new InvalidOperationException("源层仍被引用或不可清理，迁移与删除全部回滚；可重新选择保留源层模式。");
            ((LayerTableRecord)transaction.GetObject(preview.Source, OpenMode.ForWrite)).Erase();
            // With deleted set, Verify expects one layer fewer and the source id no longer live.
            Verify(database, transaction, preview, migrated, true, cancellationToken);
        }
        LayerChecks.Cancellation(cancellationToken);
        transaction.Commit();
        return new(migrated.Count, preview.Plan.DeleteSourceLayer, true);
    }

    /// <summary>
    /// Maps a scanned layer to the planner's model; the layer counts as current when its id equals
    /// the database's current layer.
    /// </summary>
    private static LayerMergeLayer Model(LayerCadState state, ObjectId current) => new(state.Key, state.Name, state.Id == current, state.IsDependent, state.IsLocked, state.IsOff, state.IsFrozen);

    /// <summary>
    /// Rejects a null context, a context that fails its own check against this database, and any
    /// drawing with an active isolation session.
    /// </summary>
    private static void Validate(Database database, LayerToolContext context)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        context.Validate(database);
        if (context.HasActiveIsolation) throw new InvalidOperationException("此图有活动 Kit 隔离会话，请先 FsCadLayerRestore 并结束会话，再合并图层。");
    }

    /// <summary>
    /// Walks every block table record and everything reachable from it, breadth-first per record,
    /// recording each object once in scan.Objects. Failures on one object, other than cancellation,
    /// become scan.Errors entries and the walk goes on, so a bad object yields a blocker instead of
    /// aborting the scan.
    /// </summary>
    private static LayerMergeScan Capture(Database database, Transaction transaction, ObjectId source, CancellationToken token)
    {
        var scan = new LayerMergeScan();
        foreach (var layer in LayerChecks.ReadLayers(database, transaction, token)) scan.Layers.Add(layer.Key, layer.Value);
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blocks)
        {
            LayerChecks.Cancellation(token);
            // Every definition id is recorded in table order, skipped ones included; Verify
            // compares this sequence element by element.
            scan.Definitions.Add(blockId);
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            // The contents of xref, overlay and dependent blocks are not walked.
            if (block.IsFromExternalReference || block.IsFromOverlayReference || block.IsDependent) continue;
            // Everything inside an anonymous or dynamic definition inherits the dynamic flag,
            // which later makes a source-layer entity ineligible.
            bool alreadyDynamic = block.IsAnonymous || block.IsDynamicBlock;
            string owner = $"{(block.IsLayout ? "模型/布局 " : "块定义 ")}{block.Name}";
            var queue = new Queue<(ObjectId Id, bool Dynamic)>();
            // The record itself is queued too, so its own fingerprint and owned ids are captured.
            queue.Enqueue((blockId, alreadyDynamic));
            foreach (ObjectId id in block) queue.Enqueue((id, alreadyDynamic));
            while (queue.Count > 0)
            {
                LayerChecks.Cancellation(token);
                var item = queue.Dequeue();
                // An object reachable by several paths is kept once, with the dynamic flag of the
                // first path that reached it.
                if (scan.Objects.ContainsKey(item.Id)) continue;
                try
                {
                    if (!LayerChecks.Live(database, item.Id)) throw new InvalidOperationException("对象身份无效或已删除。");
                    var value = transaction.GetObject(item.Id, OpenMode.ForRead);
                    // Only types accepted by Known are fingerprinted; anything else is recorded as
                    // a scan error.
                    if (!Known(value)) throw new NotSupportedException("代理、自定义或未知原生类型，无法证明完整字段与拥有关系。");
                    var entity = value as Entity;
                    var layer = entity?.LayerId ?? ObjectId.Null;
                    bool dynamic = item.Dynamic;
                    if (value is BlockReference insert)
                    {
                        var definition = (BlockTableRecord)transaction.GetObject(insert.BlockTableRecord, OpenMode.ForRead);
                        // A reference to a dynamic, anonymous, dependent or external definition
                        // taints the reference and its attributes; the definition's own contents
                        // are walked under its own block record.
                        dynamic |= insert.IsDynamicBlock || definition.IsDynamicBlock || definition.IsAnonymous || definition.IsDependent ||
                            definition.IsFromExternalReference || definition.IsFromOverlayReference;
                        foreach (ObjectId id in insert.AttributeCollection) queue.Enqueue((id, dynamic));
                    }
                    var state = LayerObjectStateFiler.Read(value);
                    scan.Objects.Add(item.Id, new(item.Id, value.OwnerId, layer, state.Fingerprint, state.Owned)); 
                    // Hard and soft owned ids reported by the filer are queued, so owned
                    // sub-objects are fingerprinted with the same dynamic flag.
                    foreach (ObjectId owned in state.Owned) queue.Enqueue((owned, dynamic));

                    if (entity is not null && layer == source)
                    {
                        // why holds the reason an entity cannot move; a null reason makes the
                        // candidate eligible.
                        string? why = dynamic ? "源层用于动态、匿名、外参定义或其属性，首版不能证明完整迁移。" : null;
                        using Autodesk.AutoCAD.Colors.Color raw = entity.Color;
                        scan.Candidates.Add(new(Key(item.Id), owner, why is null, why, raw.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByLayer));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    // Cancellation was rethrown above; every other failure is reported with the
                    // object's hex handle and its owner label.
                    scan.Errors.Add($"{Key(item.Id)} ({owner}) 无法完整扫描：{error.Message}");
                    Trace($"scan failed {item.Id}: {error}");
                }
            }
        }
        return scan;
    }

    /// <summary>
    /// Accepts an object only when its managed type is a concrete class from DBObject's own
    /// assembly, not DBObject or Entity itself. Its native RX class name must also equal the RX
    /// class of that managed type, so a native subclass surfaced through a base wrapper is refused,
    /// and proxies are refused as well.
    /// </summary>
    private static bool Known(DBObject item)
    {
        var t = item.GetType();
        return t != typeof(DBObject) && t != typeof(Entity) && t.Assembly == typeof(DBObject).Assembly &&
            string.Equals(item.GetRXClass().Name, Autodesk.AutoCAD.Runtime.RXObject.GetClass(t)?.Name, StringComparison.Ordinal) &&
            item is not Autodesk.AutoCAD.DatabaseServices.ProxyEntity && item is not Autodesk.AutoCAD.DatabaseServices.ProxyObject;
    }

    /// <summary>
    /// Recaptures the drawing and compares it with the preview's scan; any difference throws
    /// LayerChecks.Stale. migrated lists the ids expected on the target layer; deleted says the
    /// source layer record must be gone.
    /// </summary>
    private static void Verify(Database database, Transaction transaction, LayerMergePreview preview, ISet<ObjectId>? migrated, bool deleted, CancellationToken token)
    {
        var after = Capture(database, transaction, preview.Source, token);
        if (after.Errors.Count > 0 || database.Clayer != preview.CurrentLayer || !after.Definitions.SequenceEqual(preview.Scan.Definitions) ||
            after.Objects.Count != preview.Scan.Objects.Count) throw LayerChecks.Stale();
        // Example: five layers scanned and the source erased means exactly four layers must be
        // found now.
        int count = preview.Scan.Layers.Count - (deleted ? 1 : 0);
        if (after.Layers.Count != count) throw LayerChecks.Stale();
        foreach (var expected in preview.Scan.Layers.Values)
        {
            // The erased source is not compared but must no longer be live.
            if (deleted && expected.Id == preview.Source) { if (LayerChecks.Live(database, expected.Id)) throw LayerChecks.Stale(); continue; }
            if (!after.Layers.TryGetValue(expected.Id, out var actual) || actual != expected) throw LayerChecks.Stale();
        }
        foreach (var expected in preview.Scan.Objects.Values)
        {
            LayerChecks.Cancellation(token);
            var expectedLayer = migrated?.Contains(expected.Id) == true ? preview.Target : expected.Layer;
            // Owned ids must match in the same order, not just as a set.
            if (!after.Objects.TryGetValue(expected.Id, out var actual) || actual.Owner != expected.Owner || actual.Layer != expectedLayer || actual.Data != expected.Data || !actual.Owned.SequenceEqual(expected.Owned))
                throw LayerChecks.Stale();
        }
    }

    /// <summary>
    /// Example: handle value 255 becomes "FF".
    /// </summary>
    private static string Key(ObjectId id) => id.Handle.Value.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Calls to Trace, including building their interpolated messages, are left out of non-DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit][LayerMerge] " + message);
}

internal sealed partial class LayerObjectStateFiler : DwgFiler
{
    /// <summary>
    /// Text form of every value DwgOut writes; Read hashes it.
    /// </summary>
    private readonly StringBuilder _data = new();
    /// <summary>
    /// Layer id of the entity being filed, or null for non-entities; pointers equal to it are
    /// masked.
    /// </summary>
    private readonly ObjectId _layer;
    /// <summary>
    /// Number of pointer fields that matched _layer; Read requires exactly one for an entity.
    /// </summary>
    private int _layerSlots;
    /// <summary>
    /// Non-null hard and soft ownership ids, in write order.
    /// </summary>
    internal List<ObjectId> Owned { get; } = [];
    /// <summary>
    /// Position is the text length written so far.
    /// </summary>
    public override long Position => _data.Length;
    public override Autodesk.AutoCAD.Runtime.ErrorStatus FilerStatus { get; set; }

    /// <summary>
    /// Files the object, then returns the Base64 SHA-256 of the UTF-8 text plus the owned ids.
    /// Throws NotSupportedException when the filer status is not OK, or when an entity's layer
    /// shows up in zero or several pointer slots, since then the layer field cannot be masked
    /// uniquely.
    /// </summary>
    internal static (string Fingerprint, ObjectId[] Owned) Read(DBObject value)
    {
        var layer = value is Entity entity ? entity.LayerId : ObjectId.Null;
        using var filer = new LayerObjectStateFiler(layer);
        value.DwgOut(filer);
        if (filer.FilerStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.OK || (!layer.IsNull && filer._layerSlots != 1))
            throw new NotSupportedException($"不能唯一识别原生图层字段或完整读取对象：{value.GetType().Name}, slots={filer._layerSlots}");
        using var sha = SHA256.Create();
        return (Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(filer._data.ToString()))), filer.Owned.ToArray());
    }
    public override void ResetFilerStatus() => FilerStatus = Autodesk.AutoCAD.Runtime.ErrorStatus.OK;
    /// <summary>
    /// Each value is written as kind:length:value; so values cannot run into one another: for
    /// example the string "a;b" becomes S:3:a;b;.
    /// </summary>
    private void Put(string kind, string value) => _data.Append(kind).Append(':').Append(value.Length).Append(':').Append(value).Append(';');
    /// <summary>
    /// "R" formatting with the invariant culture keeps enough digits that a changed value changes
    /// the text.
    /// </summary>
    private void Real(string kind, double value) => Put(kind, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    private void Reference(string kind, ObjectId value)
    {
        // Masking the layer reference makes the fingerprint independent of the layer, so an equal
        // fingerprint before and after a move shows that only the layer changed.
        if (!_layer.IsNull && value == _layer) { _layerSlots++; Put(kind, "authorized-entity-layer"); }
        else Put(kind, value.ToString());
    }

    public override FilerType FilerType => FilerType.CopyFiler;
    /// <summary>
    /// Ownership ids are written unmasked and also collected for the scan walk.
    /// </summary>
    public override void WriteHardOwnershipId(ObjectId value) { Put("HO", value.ToString()); if (!value.IsNull) Owned.Add(value); }
    public override void WriteSoftOwnershipId(ObjectId value) { Put("SO", value.ToString()); if (!value.IsNull) Owned.Add(value); }
    public override void WriteHardPointerId(ObjectId value) => Reference("HP", value);
    public override void WriteSoftPointerId(ObjectId value) => Reference("SP", value);
    public override void WriteString(string value) => Put("S", value ?? string.Empty);
    public override void WriteHandle(Handle value) => Put("H", value.ToString());
    public override void WriteInt64(long value) => Put("I64", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteInt32(int value) => Put("I32", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteInt16(short value) => Put("I16", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt64(ulong value) => Put("U64", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt32(uint value) => Put("U32", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt16(ushort value) => Put("U16", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteByte(byte value) => Put("B", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteBoolean(bool value) => Put("Bool", value ? "1" : "0");
    public override void WriteDouble(double value) => Real("D", value);
    public override void WritePoint2d(Point2d value) { Real("PX", value.X); Real("PY", value.Y); }
    public override void WritePoint3d(Point3d value) { Real("PX", value.X); Real("PY", value.Y); Real("PZ", value.Z); }
    public override void WriteVector2d(Vector2d value) { Real("VX", value.X); Real("VY", value.Y); }
    public override void WriteVector3d(Vector3d value) { Real("VX", value.X); Real("VY", value.Y); Real("VZ", value.Z); }
    public override void WriteScale3d(Scale3d value) { Real("SX", value.X); Real("SY", value.Y); Real("SZ", value.Z); }
    public override void WriteBytes(byte[] value) => Put("Bytes", Convert.ToBase64String(value));
    public override void WriteBinaryChunk(byte[] value) => Put("Chunk", Convert.ToBase64String(value));
    /// <summary>
    /// Native addresses are replaced by a fixed token so they do not change the fingerprint between
    /// runs.
    /// </summary>
    public override void WriteAddress(IntPtr value) => Put("Address", "native-runtime");

    /// <summary>
    /// The filer only writes; every read throws.
    /// </summary>
    public override ObjectId ReadHardOwnershipId() => throw new NotSupportedException();
    public override ObjectId ReadSoftOwnershipId() => throw new NotSupportedException();
    public override ObjectId ReadHardPointerId() => throw new NotSupportedException();
    public override ObjectId ReadSoftPointerId() => throw new NotSupportedException();
    public override string ReadString() => throw new NotSupportedException();
    public override Handle ReadHandle() => throw new NotSupportedException();
    public override long ReadInt64() => throw new NotSupportedException();
    public override int ReadInt32() => throw new NotSupportedException();
    public override short ReadInt16() => throw new NotSupportedException();
    public override ulong ReadUInt64() => throw new NotSupportedException();
    public override uint ReadUInt32() => throw new NotSupportedException();
    public override ushort ReadUInt16() => throw new NotSupportedException();
    public override byte ReadByte() => throw new NotSupportedException();
    public override bool ReadBoolean() => throw new NotSupportedException();
    public override double ReadDouble() => throw new NotSupportedException();
    public override Point2d ReadPoint2d() => throw new NotSupportedException();
    public override Point3d ReadPoint3d() => throw new NotSupportedException();
    public override Vector2d ReadVector2d() => throw new NotSupportedException();
    public override Vector3d ReadVector3d() => throw new NotSupportedException();
    public override Scale3d ReadScale3d() => throw new NotSupportedException();
    public override void ReadBytes(byte[] value) => throw new NotSupportedException();
    public override byte[] ReadBinaryChunk() => throw new NotSupportedException();
    public override IntPtr ReadAddress() => throw new NotSupportedException();
    /// <summary>
    /// Seeking also throws, so an object whose DwgOut repositions the stream cannot be
    /// fingerprinted.
    /// </summary>
    public override void Seek(long offset, int method) => throw new NotSupportedException("对象需要可定位文件流，不能证明字段保持。");
}
