/*
 * Records every object reachable from a root extension dictionary into a read-only list of
 * entries, and compares two such records field by field. Read walks nested dictionaries, xrecords
 * and each object's own extension dictionary depth-first with a stack and a visited set, so an
 * object reached twice is recorded once. Entries are then sorted by handle text, so the result
 * does not depend on traversal order. Matches pairs the two sorted lists entry by entry. Any
 * object that is not exactly a DBDictionary or Xrecord stops the read with an exception.
 */
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Text.Alignment.Services;

/// <summary>Handle-bound read-only copy of the complete extension-dictionary graph.</summary>
internal sealed class TextAlignmentExtensionSnapshot
{
    private readonly ObjectId _root;
    private readonly Entry[] _entries;

    /// <summary>
    /// Ordinal sorting of the handle strings gives both snapshots the same entry order, which
    /// Matches depends on because it zips the arrays by position.
    /// </summary>
    private TextAlignmentExtensionSnapshot(ObjectId root, IEnumerable<Entry> entries)
    {
        _root = root;
        _entries = entries
            .OrderBy(entry => entry.Id.Handle.ToString(), StringComparer.Ordinal)
            .ToArray();
    }

    internal static TextAlignmentExtensionSnapshot Read(ObjectId root, Transaction transaction)
    {
        var entries = new List<Entry>();
        var pending = new Stack<ObjectId>();
        var visited = new HashSet<ObjectId>();
        // A null root yields an empty snapshot, and two empty snapshots with null roots match.
        if (!root.IsNull) pending.Push(root);

        while (pending.Count > 0)
        {
            var id = pending.Pop();
            if (!visited.Add(id)) continue;
            var item = transaction.GetObject(id, OpenMode.ForRead);
            string kind;
            KeyValuePair<string, ObjectId>[] members;
            TypedValue[] data;
            bool ownershipFlag;
            if (ExactType(item, typeof(DBDictionary)))
            {
                var dictionary = (DBDictionary)item;
                kind = "Dictionary";
                var list = new List<KeyValuePair<string, ObjectId>>();
                foreach (DBDictionaryEntry member in dictionary)
                    list.Add(new(member.Key, member.Value));
                // Keys are sorted ordinally so that Entry.Matches can use SequenceEqual regardless
                // of the dictionary's enumeration order.
                members = list.OrderBy(member => member.Key, StringComparer.Ordinal).ToArray();
                data = Array.Empty<TypedValue>();
                // The same flag slot holds TreatElementsAsHard for dictionaries and
                // XlateReferences for xrecords, so Kind is compared alongside it.
                ownershipFlag = dictionary.TreatElementsAsHard;
                foreach (var member in members) pending.Push(member.Value);
            }
            else if (ExactType(item, typeof(Xrecord)))
            {
                var xrecord = (Xrecord)item;
                kind = "Xrecord";
                members = Array.Empty<KeyValuePair<string, ObjectId>>();
                // The buffer is disposed at the end of this branch; Copy has already turned it
                // into a standalone array.
                using var buffer = xrecord.Data;
                data = Copy(buffer)!;
                ownershipFlag = xrecord.XlateReferences;
            }
            else throw new InvalidOperationException(
                "扩展字典包含尚未支持的原生类型 " + item.GetRXClass().Name + "，无法完整复核；本次不提交修改。");

            using var xData = item.XData;
            entries.Add(new(id, item.OwnerId, item.ExtensionDictionary, kind, ownershipFlag, (int)item.MergeStyle,
                members, data, Copy(xData)!));
            // The object's own extension dictionary joins the walk, so nested extension data is
            // covered too.
            if (!item.ExtensionDictionary.IsNull) pending.Push(item.ExtensionDictionary);
        }

        return new(root, entries);
    }

    /// <summary>
    /// Both lists must have the same root, the same length and pairwise-equal entries in sorted
    /// order.
    /// </summary>
    internal bool Matches(TextAlignmentExtensionSnapshot other) => _root == other._root
        && _entries.Length == other._entries.Length
        && _entries.Zip(other._entries, (first, second) => first.Matches(second)).All(equal => equal);

    /// <summary>
    /// Both the managed type and the runtime class name must match, so subclasses of these types
    /// are rejected rather than treated as plain dictionaries or xrecords.
    /// </summary>
    private static bool ExactType(DBObject item, Type type) =>
        item.GetType() == type && item.GetRXClass().Name == RXObject.GetClass(type).Name;
    /// <summary>
    /// A null buffer yields an empty array. Byte arrays are cloned so the snapshot keeps its own
    /// copy of binary data.
    /// </summary>
    private static TypedValue[]? Copy(ResultBuffer? buffer) => buffer?.AsArray().Select(value =>
    {
        var type = value.TypeCode;
        var copied = value.Value is byte[] bytes ? (byte[])bytes.Clone() : value.Value;
        return new TypedValue((int)type, copied);
    }).ToArray() ?? [];
    /// <summary>
    /// Values are compared structurally, so two distinct byte arrays {1,2} count as equal.
    /// </summary>
    private static bool EqualData(TypedValue[] first, TypedValue[] second) => first.Length == second.Length
        && first.Zip(second, (left, right) => left.TypeCode == right.TypeCode
            && StructuralComparisons.StructuralEqualityComparer.Equals(left.Value, right.Value))
            .All(equal => equal);

    private sealed record Entry(
        ObjectId Id, ObjectId Owner, ObjectId Extension, string Kind, bool OwnershipFlag, int MergeStyle,
        KeyValuePair<string, ObjectId>[] Members, TypedValue[] Data, TypedValue[] XData)
    {
        internal bool Matches(Entry other) => Id == other.Id && Owner == other.Owner && Extension == other.Extension
            && Kind == other.Kind && OwnershipFlag == other.OwnershipFlag && MergeStyle == other.MergeStyle
            && Members.SequenceEqual(other.Members)
            && EqualData(Data, other.Data)
            && EqualData(XData, other.XData);
    }
}
