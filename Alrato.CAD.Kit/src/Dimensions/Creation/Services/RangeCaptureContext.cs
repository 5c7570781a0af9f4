/*
 * Captures every unerased entity in the current space, plus everything reachable from those
 * entities, as serialized per-object field strings. Later calls confirm that none of it has
 * changed. Read builds the snapshot. Verify re-reads the membership and the graph from the same
 * original roots, compares them with the snapshot, and throws on any difference. The exception and
 * the trace list the differing objects. ProtectedIds exposes the snapshotted objects whose
 * GuardWrite flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using DbObject=Autodesk.AutoCAD.DatabaseServices.DBObject;
namespace Alrato.CAD.Kit.Dimensions.Creation.Services;
/// <summary>Immutable source/dependency snapshot used to ensure capture is read-only.</summary>
internal sealed class RangeCaptureContext {
    /// <summary>
    /// Current-space members at capture time. Verify reuses them as graph roots, so entities added
    /// later are never walked.
    /// </summary>
    private readonly ObjectId[] _members;
    private readonly IReadOnlyDictionary<ObjectId, Stored> _states;
    private RangeCaptureContext(ObjectId[] members,IReadOnlyDictionary<ObjectId, Stored> states) {
        _members=members;
        _states=states;
        // GuardWrite is false for dimension style records and for any SymbolTable or
        // SymbolTableRecord, so ProtectedIds holds only the remaining objects, such as entities
        // and dictionaries.
        ProtectedIds=Array.AsReadOnly(states.Where(pair => pair.Value.GuardWrite).Select(pair => pair.Key).ToArray());
    }
    internal IReadOnlyList<ObjectId> ProtectedIds { get; }
    internal int SourceMemberCount => _members.Length;
    internal static RangeCaptureContext Read(Database database, Transaction transaction, CancellationToken token) {
        var members=Members(database,transaction);
        return new RangeCaptureContext(members,ReadGraph(database,transaction,members,token));
    }
    /// <summary>
    /// With allowNewOutputs true, the space may gain entities but must still contain every original
    /// member; with it false, the sets must be equal. For example, captured {A,B} and current
    /// {A,B,C} pass only when allowNewOutputs is true.
    /// </summary>
    internal void Verify(Database database, Transaction transaction, bool allowNewOutputs, CancellationToken token) {
        var current=Members(database,transaction).ToHashSet();
        if(allowNewOutputs ? !_members.All(current.Contains) : !current.SetEquals(_members))
            throw new InvalidOperationException("捕获后当前空间原对象成员变化，请重新指定内部点。");
        var states=ReadGraph(database,transaction,_members,token);
        // The count check catches objects that have become reachable, and the All check catches
        // changed or vanished ones. Stored is a record, so != compares Fields and GuardWrite by
        // value.
        if(_states.Count!=states.Count || !_states.All(pair => states.TryGetValue(pair.Key,out var changed) && changed==pair.Value)) {
            // Each differing id is labelled handle:type:state, where "missing" means snapshotted
            // but no longer reached and "added" means newly reached.
            var diff=_states.Keys.Union(states.Keys).Where(id => !_states.TryGetValue(id,out var before) || !states.TryGetValue(id,out var after) || before!=after).Select(id => id.Handle+":"+transaction.GetObject(id,OpenMode.ForRead).GetType().Name+":"+(_states.ContainsKey(id)?states.ContainsKey(id)?"changed":"missing":"added")).ToArray();
            DimensionCreationService.Trace("range context mismatch allowNewOutputs="+allowNewOutputs+" "+string.Join(", ",diff));
            // The trace receives the full diff, while the message carries only the first eight
            // entries.
            throw new InvalidOperationException("捕获后来源、依赖、图层或块内容变化，请重新指定内部点。（"+string.Join(", ",diff.Take(8))+"；写入期="+allowNewOutputs+"）");
        }
    }
    private static ObjectId[] Members(Database database,Transaction transaction) =>
        ((BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead)).Cast<ObjectId>().Where(id => !id.IsErased).ToArray();
    /// <summary>
    /// Breadth-first walk from the roots that records each object once, which also stops cycles.
    /// The current space, the symbol tables and the named objects dictionary are barriers, so
    /// references to them are never expanded into whole tables.
    /// </summary>
    private static IReadOnlyDictionary<ObjectId, Stored> ReadGraph(Database database, Transaction transaction, IEnumerable<ObjectId> roots, CancellationToken token) {
        var graphOwners=new HashSet<ObjectId>{database.CurrentSpaceId,database.BlockTableId,database.LayerTableId,database.LinetypeTableId,database.DimStyleTableId,database.TextStyleTableId,database.RegAppTableId,database.UcsTableId,database.ViewTableId,database.ViewportTableId,database.NamedObjectsDictionaryId};
        var result=new Dictionary<ObjectId, Stored>();
        var queue=new Queue<ObjectId>(roots);
        while(queue.Count>0) {
            DimensionCreationService.Cancel(token);
            var id=queue.Dequeue();
            if(id.IsNull || graphOwners.Contains(id) || result.ContainsKey(id)) continue;
            if(id.IsErased) continue;
            // A reference into another database aborts the capture instead of producing a partial
            // snapshot.
            if(id.Database.UnmanagedObject!=database.UnmanagedObject) throw new NotSupportedException("原场景依赖指向其他数据库，不能建立可靠捕获快照。");
            var value=transaction.GetObject(id,OpenMode.ForRead);
            // Dimension styles are fingerprinted from their dimension variables, three named
            // properties and their XData instead of the generic filer. Their dependencies and
            // extension dictionary are then queued.
            if(value is DimStyleTableRecord style) {
                var styleFields=CreationStyleState.DimensionVariables(style)+CreationStyleState.Named(style,new[]{"Name","Annotative","ExtensionDictionary"})+XData(style);
                result[id]=new Stored(styleFields,false);
                foreach(var dependency in CreationStyleState.Dependencies(transaction,style,style).Keys) queue.Enqueue(dependency);
                if(!style.ExtensionDictionary.IsNull) queue.Enqueue(style.ExtensionDictionary);
                continue;
            }
            result[id]=new Stored(Alrato.CAD.Kit.Runtime.StoredStateFiler.Read(value),value is not SymbolTableRecord and not SymbolTable);
            foreach(var dependency in Alrato.CAD.Kit.Runtime.StoredStateFiler.ReadReferences(value)) queue.Enqueue(dependency);
            // Queuing block contents and attribute references lets edits inside blocks or to
            // attributes show up as graph changes.
            if(value is BlockTableRecord block) foreach(ObjectId child in block) if(!child.IsErased) queue.Enqueue(child);
            if(value is BlockReference reference) foreach(ObjectId child in reference.AttributeCollection) queue.Enqueue(child);
        }
        return result;
    }
    /// <summary>
    /// Each XData entry becomes typecode:length:text. Byte arrays are encoded as Base64 and
    /// formattable values use the invariant culture. The length prefix keeps adjacent entries from
    /// merging ambiguously, and missing XData yields a fixed marker.
    /// </summary>
    private static string XData(DbObject value) {
        using var data=value.XData;
        return data==null ? "xdata:null" : string.Concat(data.AsArray().Select(entry => { string text=entry.Value is byte[] bytes ? Convert.ToBase64String(bytes) : entry.Value is IFormattable formattable ? formattable.ToString(null,System.Globalization.CultureInfo.InvariantCulture) ?? "" : entry.Value?.ToString() ?? "<null>"; return entry.TypeCode.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+text.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+text;}));
    }
    private sealed record Stored(string Fields,bool GuardWrite);
}
