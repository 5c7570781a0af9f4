/*
 * Takes a breadth-first snapshot of an extension-dictionary tree, starting at a root that must
 * itself be a dictionary or Xrecord. For each node it records the node's identity, owner, parent,
 * key and nested extension dictionary, its policy flags and merge style, and copies of its payload
 * and XData. Matches compares two snapshots entry by entry in capture order, so a snapshot taken
 * before a change and one taken after can confirm that nothing moved. FreezeValues copies array
 * values so later edits to the CAD buffers cannot alter a stored snapshot. An unsupported object
 * type, or an id reached twice, stops the capture with NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

internal sealed class PolylineExtensionState
{
    /// <summary>
    /// Entries are in deterministic breadth-first order, and Matches compares them by position.
    /// </summary>
    private readonly Entry[] _entries;
    private PolylineExtensionState(Entry[] entries) => _entries = entries;
    /// <summary>
    /// Needs an open transaction and only opens objects for read. A null root gives an empty
    /// snapshot, and cancellation is checked once for each object taken from the queue.
    /// </summary>
    internal static PolylineExtensionState Capture(ObjectId rootId, Transaction transaction, CancellationToken cancellationToken)
    {
        var entries = new List<Entry>();
        // Each queued item carries the parent that led to it and its key there; extension
        // dictionaries are queued with an empty key because they have no dictionary key.
        var pending = new Queue<(ObjectId Id, ObjectId Parent, string Key)>();
        var visited = new HashSet<ObjectId>();
        if (!rootId.IsNull) pending.Enqueue((rootId, ObjectId.Null, string.Empty));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Dequeue();
            // A repeated id means a shared or cyclic reference, which cannot be compared position
            // by position, so capture aborts instead of looping or recording the object twice.
            if (!visited.Add(current.Id)) throw new NotSupportedException("扩展字典存在重复或循环引用，首版无法验证闭合后的数据保持。");
            var entity = transaction.GetObject(current.Id, OpenMode.ForRead);
            var childDictionary = entity.ExtensionDictionary;
            using (var buffer = entity.XData)
            {
                var xData = FreezeValues(buffer?.AsArray());
                // The exact-type check plus the RX class name comparison rejects derived
                // dictionary classes, so only native DBDictionary objects are captured here.
                if (entity.GetType() == typeof(DBDictionary) && entity.GetRXClass().Name == RXObject.GetClass(typeof(DBDictionary)).Name)
                {
                    var dictionary = (DBDictionary)entity;
                    entries.Add(new Entry(current.Id, entity.OwnerId, current.Parent, current.Key, childDictionary,
                        dictionary.TreatElementsAsHard, null, (int)dictionary.MergeStyle, null, xData));
                    // Children are copied out and sorted by ordinal key, so queue order, and
                    // therefore entry order, does not depend on the dictionary's iteration order.
                    var children = new List<DBDictionaryEntry>();
                    foreach (DBDictionaryEntry child in dictionary) children.Add(child);
                    foreach (var child in children.OrderBy(e => e.Key, StringComparer.Ordinal)) pending.Enqueue((child.Value, current.Id, child.Key));
                }
                else if (entity.GetType() == typeof(Xrecord) && entity.GetRXClass().Name == RXObject.GetClass(typeof(Xrecord)).Name)
                {
                    var record = (Xrecord)entity;
                    // The data buffer is disposed as soon as its values have been frozen into the
                    // entry.
                    using var data = record.Data;
                    entries.Add(new Entry(current.Id, entity.OwnerId, current.Parent, current.Key, childDictionary,
                        null, record.XlateReferences, (int)record.MergeStyle, FreezeValues(data?.AsArray()), xData));
                }
                else throw new NotSupportedException("扩展字典含首版无法验证的数据类型 " + entity.GetRXClass().Name + "；仅支持原生字典与 Xrecord，保留原对象。");
                // A node's own extension dictionary is queued after its children, with the node as
                // its parent.
                if (!childDictionary.IsNull) pending.Enqueue((childDictionary, current.Id, string.Empty));
            }
        }
        return new PolylineExtensionState(entries.ToArray());
    }

    /// <summary>
    /// Snapshots from the same traversal line up by position, so a count difference means
    /// membership changed. Otherwise the first entry with any differing field stops the check and
    /// returns false, tracing the reason only in debug builds.
    /// </summary>
    internal bool Matches(PolylineExtensionState actual)
    {
        if (_entries.Length != actual._entries.Length) { TraceMismatch(ObjectId.Null, "membership"); return false; }
        for (var i = 0; i < _entries.Length; i++)
        {
            var expected = _entries[i];
            var observed = actual._entries[i];
            if (expected.Id != observed.Id || expected.Owner != observed.Owner || expected.Parent != observed.Parent || expected.Key != observed.Key ||
                expected.Extension != observed.Extension || expected.HardOwnership != observed.HardOwnership || expected.TranslateReferences != observed.TranslateReferences ||
                expected.MergeStyle != observed.MergeStyle || !ValuesMatch(expected.Values, observed.Values) || !ValuesMatch(expected.XData, observed.XData))
            { TraceMismatch(expected.Id, "identity-policy-or-payload"); return false; }
        }
        return true;
    }

    /// <summary>
    /// Array-valued entries get a shallow Clone and every other value is kept as is; a null input
    /// returns null.
    /// </summary>
    private static TypedValue[] FreezeValues(TypedValue[] values) => values?.Select(value =>
    {
        var array = value.Value as Array;
        return new TypedValue(value.TypeCode, array is null ? value.Value : array.Clone());
    }).ToArray();
    private static bool ValuesMatch(TypedValue[] expected, TypedValue[] actual)
    {
        // A null array and an empty array both count as length 0, so expected null against actual
        // empty returns true.
        var count = expected?.Length ?? 0;
        if (count != (actual?.Length ?? 0)) return false;
        // StructuralEqualityComparer compares arrays element by element, so two separately cloned
        // arrays with the same contents are equal.
        for (var i = 0; i < count; i++) if (expected[i].TypeCode != actual[i].TypeCode || !StructuralComparisons.StructuralEqualityComparer.Equals(expected[i].Value, actual[i].Value)) return false;
        return true;
    }
    /// <summary>
    /// Conditional on DEBUG, so release builds drop both the method body and its call sites.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceMismatch(ObjectId id, string reason) => Trace.WriteLine($"[FsCadPolylineClose] Stage=ExtensionValidation; Object={id}; Reason={reason}");
    /// <summary>
    /// HardOwnership is filled only for dictionaries, while TranslateReferences and Values are
    /// filled only for Xrecords; the unused fields stay null, so a node that changes type will not
    /// match.
    /// </summary>
    private sealed record Entry(ObjectId Id, ObjectId Owner, ObjectId Parent, string Key, ObjectId Extension,
        bool? HardOwnership, bool? TranslateReferences, int? MergeStyle, TypedValue[] Values, TypedValue[] XData);
}
