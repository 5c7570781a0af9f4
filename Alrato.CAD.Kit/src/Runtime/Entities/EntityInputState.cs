/*
 * Records a snapshot of database objects and later throws if any of them has changed. The snapshot
 * covers everything each object owns, the layers of entities and the structure of block table
 * records. Add walks outward from a root object and stores each object's serialized state once.
 * For objects reached from a source root, it also notes which root they came from. Validate needs
 * the same database and current space as the constructor saw; it re-reads every stored object and
 * fails on the first difference, optionally tolerating erased sources and newly added block
 * references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Runtime.Entities;
#nullable enable

internal class EntityInputState
{
    /// <summary>
    /// Unmanaged pointer of the captured database; Validate compares it with the pointer of the
    /// database it is given.
    /// </summary>
    private readonly nint _database;
    private readonly ObjectId _space;
    /// <summary>
    /// Serialized state per visited object, as produced by StoredStateFiler.Read; its keys also
    /// serve as the visited set during Add.
    /// </summary>
    private readonly Dictionary<ObjectId, string> _values = [];
    /// <summary>
    /// Maps each object reached with the source flag to the root passed to the Add call that
    /// reached it, so Validate can tell which objects belong to an erased source.
    /// </summary>
    private readonly Dictionary<ObjectId, ObjectId> _sourceOwners = [];
    /// <summary>
    /// Block table records are compared by structure rather than by serialized state.
    /// </summary>
    private readonly Dictionary<ObjectId, BlockState> _blocks = [];
    internal EntityInputState(Database database)
    {
        _database = database.UnmanagedObject;
        _space = database.CurrentSpaceId;
    }
    private sealed record BlockState(string Header, ObjectId Owner, ObjectId Extension, ObjectId[] Members, ObjectId[] References);
    internal void Add(DBObject value, Transaction transaction, CancellationToken token, bool source = true)
    {
        // Popped last-in-first-out, so the walk is depth-first; every reachable object is recorded
        // regardless of order.
        var queue = new Stack<(DBObject, bool)>();
        queue.Push((value, source));
        while (queue.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var (item, fromSource) = queue.Pop();
            // This runs before the duplicate check, so an object already recorded is reassigned to
            // the root of the latest source Add that reaches it.
            if (fromSource) _sourceOwners[item.ObjectId] = value.ObjectId;
            // Skipping known objects stops cycles and shared owned objects from being read twice.
            if (_values.ContainsKey(item.ObjectId)) continue;
            _values.Add(item.ObjectId, StoredStateFiler.Read(item));
            if (item is BlockTableRecord block)
            {
                using var references = block.GetBlockReferenceIds(true, false);
                _blocks.Add(item.ObjectId, new(BlockHeader(block, transaction),
                    block.OwnerId, block.ExtensionDictionary, [.. block.Cast<ObjectId>()], [.. references.Cast<ObjectId>()]));
            }
            foreach (var id in StoredStateFiler.ReadOwned(item))
                queue.Push((transaction.GetObject(id, OpenMode.ForRead), fromSource));
            // Layers are pushed with the source flag off, so erasing a source never excuses a
            // change to a layer.
            if (item is Entity e) queue.Push((transaction.GetObject(e.LayerId, OpenMode.ForRead), false));
        }
    }
    internal void Validate(Database database, Transaction transaction, CancellationToken token,
        ISet<ObjectId>? erasedSources = null, ISet<ObjectId>? addedBlockReferences = null, bool validateErasedState = false)
    {
        // A zero pointer captured at construction, a different database or a switched current
        // space all make the whole snapshot unusable.
        if (_database == IntPtr.Zero || database.UnmanagedObject != _database || database.CurrentSpaceId != _space)
            throw Stale();
        foreach (var pair in _values)
        {
            token.ThrowIfCancellationRequested();
            var erasedSource = erasedSources is not null
                && _sourceOwners.TryGetValue(pair.Key, out var owner)
                && erasedSources.Contains(owner);
            // Objects belonging to an erased source are ignored unless the caller asks for their
            // erased state to be checked too.
            if (erasedSource && !validateErasedState) continue;
            if (!pair.Key.IsValid || (pair.Key.IsErased && !erasedSource)) throw Stale();
            if (_blocks.TryGetValue(pair.Key, out var expected))
            {
                var block = (BlockTableRecord)transaction.GetObject(pair.Key, OpenMode.ForRead);
                using var references = block.GetBlockReferenceIds(true, false);
                var actualReferences = references.Cast<ObjectId>().ToArray();
                var members = block.Cast<ObjectId>();
                // References present now but not at capture are allowed only if the caller lists
                // them as added; a null set rejects every one of them.
                var unexpectedReferences = actualReferences
                    .Except(expected.References)
                    .Where(id => addedBlockReferences is null || !addedBlockReferences.Contains(id));
                if (block.OwnerId != expected.Owner || block.ExtensionDictionary != expected.Extension
                    || BlockHeader(block, transaction) != expected.Header
                    || !members.SequenceEqual(expected.Members)
                    || expected.References.Any(id => !actualReferences.Contains(id))
                    || unexpectedReferences.Any())
                {
                    Trace.WriteLine($"[FsCadCurveInput] Stage=BlockMismatch; Object={block.Handle}; HeaderExpected={expected.Header}; HeaderActual={BlockHeader(block, transaction)}; " +
                        $"MembersExpected={string.Join(",", expected.Members)}; MembersActual={string.Join(",", block.Cast<ObjectId>())}; RefsExpected={string.Join(",", expected.References)}; RefsActual={string.Join(",", actualReferences)}; Added={string.Join(",", addedBlockReferences ?? new HashSet<ObjectId>())}");
                    throw Stale();
                }
                continue;
            }
            // The erased flag lets an object from an erased source still be opened for comparison.
            var item = transaction.GetObject(pair.Key, OpenMode.ForRead, erasedSource);
            var actual = StoredStateFiler.Read(item);
            if (actual != pair.Value)
            {
                // Finds the first differing character. For example, expected "abcd" and actual
                // "abXd" give index 2, and each logged slice starts at max(0, 2 − 30) = 0 and runs
                // for at most 250 characters.
                int limit = Math.Min(pair.Value.Length, actual.Length), index = 0;
                while (index < limit && pair.Value[index] == actual[index]) index++;
                Trace.WriteLine($"[FsCadCurveInput] Stage=StateMismatch; Type={item.GetType().Name}; Object={item.Handle}; Index={index}; " +
                    $"Expected={pair.Value[Math.Max(0, index - 30)..(Math.Min(pair.Value.Length, Math.Max(0, index - 30) + 250))]}; Actual={actual[Math.Max(0, index - 30)..(Math.Min(actual.Length, Math.Max(0, index - 30) + 250))]}");
                throw Stale();
            }
        }
    }
    internal static string BlockHeader(BlockTableRecord block, Transaction transaction, bool includeGeneratedOrder = true)
    {
        using var buffer = block.XData;
        using var xrecord = new Xrecord();
        if (buffer is not null) xrecord.Data = buffer;
        // XData is wrapped in an Xrecord so it can be canonicalized the same way as other stored
        // data.
        var canonicalXData = buffer is null
            ? string.Empty
            : StoredStateFiler.Canonical(xrecord, new Dictionary<ObjectId, string>(), false);
        var generatedOrder = ObjectId.Null;
        if (includeGeneratedOrder && !block.ExtensionDictionary.IsNull)
        {
            var dictionary = (DBDictionary)transaction.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
            if (dictionary.Contains("ACAD_SORTENTS")) generatedOrder = dictionary.GetAt("ACAD_SORTENTS");
        }
        // Name, comments and path are length-prefixed so a "|" inside them cannot shift fields. A
        // name "A|B" becomes "3:A|B". The "R" format keeps the origin coordinates round-trippable.
        return FormattableString.Invariant($"{block.Name.Length}:{block.Name}|{block.Comments.Length}:{block.Comments}|{block.PathName.Length}:{block.PathName}|{block.Origin.X:R},{block.Origin.Y:R},{block.Origin.Z:R}|{block.BlockBeginId}|{block.BlockEndId}|{block.HasAttributeDefinitions}|{block.HasPreviewIcon}|{block.IsAnonymous}|{block.IsDependent}|{block.IsFromExternalReference}|{block.IsFromOverlayReference}|{block.IsLayout}|{block.LayoutId}|{block.IsUnloaded}|{(int)block.XrefStatus}|{generatedOrder}|{block.Explodable}|{(int)block.BlockScaling}|{block.IsDynamicBlock}|{(int)block.Units}|{canonicalXData}");
    }
    /// <summary>
    /// The single exception raised for every staleness case; its message asks for a fresh preview
    /// and says nothing is committed.
    /// </summary>
    internal static InvalidOperationException Stale()
        => new("输入、附加数据、图层或当前空间已变化，请重新预览；本次不提交。");
}
