/*
 * Builds deterministic text snapshots of database objects for clone and undo comparison. Header
 * writes the class name, owner handle, extension dictionary handle, HasFields flag, sorted
 * persistent reactor handles and length-prefixed XData items. Capture extends a header with a
 * breadth-first walk of the extension dictionary, owned objects, nested extension dictionaries and
 * dictionary entries. StoredTree walks the same links starting from the object itself. Both walks
 * mark visited ids so shared or cyclic links are written once, and both record each object's
 * handle beside its state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>
/// 生成克隆和撤销比较所需的稳定对象元数据。
/// </summary>
internal static class BlockMetadataState
{
    /// <summary>
    /// Passing false for includeExtensionIdentity replaces the extension dictionary handle with a
    /// fixed token; xdataSource lets XData come from an object other than the one described.
    /// </summary>
    internal static string Header(
        DBObject value,
        DBObject? xdataSource = null,
        bool includeExtensionIdentity = true,
        bool includeReactors = true)
    {
        var result = new StringBuilder();
        result.Append(value.GetRXClass().Name).Append('|')
            .Append(Id(value.OwnerId)).Append('|')
            .Append(includeExtensionIdentity ? Id(value.ExtensionDictionary) : "owned-metadata").Append('|')
            .Append(value.HasFields).Append('|');
        if (includeReactors)
        {
            // Reactors are sorted by handle value so the same set always yields the same text,
            // whatever order the database returns them in.
            foreach (ObjectId reactor in value.GetPersistentReactorIds().Cast<ObjectId>()
                                            .OrderBy(static id => id.Handle.Value))
                result.Append(reactor.Handle).Append(';');
        }
        using var data = (xdataSource ?? value).XData;
        if (data is not null)
        {
            foreach (var item in data.AsArray())
            {
                // Values are formatted with the invariant culture; doubles use the round-trip "R"
                // format, and byte arrays become Base64.
                var text = item.Value switch
                {
                    byte[] bytes => Convert.ToBase64String(bytes),
                    double number => number.ToString("R", CultureInfo.InvariantCulture),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    _ => item.Value?.ToString() ?? ""
                };
                // Each item is written as code:length:text; so text holding ':' or ';' cannot
                // shift boundaries, e.g. code 1000 with "a;b" becomes "1000:3:a;b;".
                result.Append(item.TypeCode).Append(':')
                    .Append(text.Length).Append(':').Append(text).Append(';');
            }
        }
        return result.ToString();
    }

    private static string Id(ObjectId id) => id.IsNull ? "null" : id.Handle.ToString();

    /// <summary>递归捕获对象、扩展字典和字典项的稳定状态。</summary>
    internal static string Capture(DBObject value, Transaction transaction, DBObject? xdataSource = null)
    {
        var result = new StringBuilder(Header(value, xdataSource));
        if (value.ExtensionDictionary.IsNull) return result.ToString();
        var pending = new Queue<ObjectId>();
        var visited = new HashSet<ObjectId>();
        pending.Enqueue(value.ExtensionDictionary);
        while (pending.Count != 0)
        {
            var id = pending.Dequeue();
            // Null, invalid, erased and already-visited ids are skipped, so broken or repeated
            // links do not abort the snapshot.
            if (id.IsNull || !id.IsValid || id.IsErased || !visited.Add(id)) continue;
            var item = transaction.GetObject(id, OpenMode.ForRead);
            result.Append('|').Append(id.Handle).Append(':');
            // Draw order tables are described by their header only; other items use the canonical
            // filer stream with raw handles.
            result.Append(item is DrawOrderTable
                ? Header(item)
                : BlockStoredStateFiler.Canonical(item, new Dictionary<ObjectId, string>(), false));
            // Owned children are queued in handle order to keep the output order stable.
            foreach (ObjectId child in BlockStoredStateFiler.ReadOwned(item)
                                            .OrderBy(static child => child.Handle.Value))
                pending.Enqueue(child);
            if (!item.ExtensionDictionary.IsNull)
                pending.Enqueue(item.ExtensionDictionary);
            if (item is DBDictionary dictionary)
            {
                foreach (DBDictionaryEntry entry in dictionary) pending.Enqueue(entry.Value);
            }
        }
        return result.ToString();
    }


    /// <summary>返回根对象及其所有拥有子树的句柄无关序列化状态。</summary>
    internal static string StoredTree(DBObject value, Transaction transaction)
    {
        var result = new StringBuilder();
        var pending = new Queue<ObjectId>();
        var visited = new HashSet<ObjectId>();
        pending.Enqueue(value.ObjectId);
        while (pending.Count != 0)
        {
            var id = pending.Dequeue();
            // Unlike Capture, this walk does not skip invalid or erased ids before opening them.
            if (!visited.Add(id)) continue;
            var item = transaction.GetObject(id, OpenMode.ForRead);
            result.Append(id.Handle).Append(':')
                  .Append(item is DrawOrderTable ? Header(item) : BlockStoredStateFiler.Canonical(item, new Dictionary<ObjectId, string>(), false))
                  .Append(';');
            foreach (ObjectId child in BlockStoredStateFiler.ReadOwned(item).OrderBy(static child => child.Handle.Value))
                pending.Enqueue(child);
            if (!item.ExtensionDictionary.IsNull) pending.Enqueue(item.ExtensionDictionary);
            if (item is DBDictionary dictionary) foreach (DBDictionaryEntry entry in dictionary) pending.Enqueue(entry.Value);
        }
        return result.ToString();
    }
}
