/*
 * Verifies that blocks and symbol records copied from a read-only source database into a target
 * still match the source, and throws an InvalidOperationException on the first difference. Verify
 * opens its own read transaction on the source and builds an alias map that turns target ids back
 * into source handles. It then checks each source block's metadata, members and draw order,
 * gathering owned objects along the way. Finally it compares each gathered object with its mapped
 * target object through Equivalent. Cancellation is checked once per block and once per owned
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

internal static class BlockImportContentState
{
    /// <summary>
    /// finalMap must contain every source block and every block member, and sourceIds must hold
    /// every binding. A missing member mapping is reported through Changed; a binding missing from
    /// sourceIds surfaces as a KeyNotFoundException instead.
    /// </summary>
    internal static void Verify(BlockImportSource source,Database target,Transaction transaction,IReadOnlyDictionary<ObjectId,ObjectId> finalMap,IReadOnlyList<ImportSymbolBinding> bindings,IReadOnlyDictionary<ImportSymbolBinding,ObjectId> sourceIds,CancellationToken token)
    {
        var read=source.Database.TransactionManager.StartTransaction();
        try
        {
            var aliases=new Dictionary<ObjectId,string>();
            // Maps each target id back to its source handle string, so target references can be
            // compared with source references as text. Null targets are skipped, and if two source
            // ids share one target, the later one wins.
            foreach(var item in finalMap)if(!item.Value.IsNull)aliases[item.Value]=item.Key.Handle.ToString();
            // Symbol table ids are not in finalMap, so they are aliased here. Without this,
            // references to owning tables would never compare equal.
            foreach(var kind in new[]{"Block","Layer","Linetype","TextStyle","DimStyle"})aliases[Table(target,transaction,kind)]=Table(source.Database,read,kind).Handle.ToString();
            aliases[target.RegAppTableId]=source.Database.RegAppTableId.Handle.ToString();
            aliases[target.NamedObjectsDictionaryId]=source.Database.NamedObjectsDictionaryId.Handle.ToString();
            var expected=new HashSet<ObjectId>();
            // Walks ownership recursively. Because expected.Add returns false for an id already
            // seen, each object is visited once and cycles end.
            void Collect(ObjectId id)
            {
                if(id.IsNull||!expected.Add(id))return;
                var value=read.GetObject(id,OpenMode.ForRead);
                foreach(var owned in BlockStoredStateFiler.ReadOwned(value))Collect(owned);
                if(!value.ExtensionDictionary.IsNull)Collect(value.ExtensionDictionary);
                if(value is DBDictionary dictionary)foreach(DBDictionaryEntry entry in dictionary)Collect(entry.Value);
                if(value is BlockReference reference)foreach(ObjectId attribute in reference.AttributeCollection)Collect(attribute);
            }
            foreach(var sourceId in source.Blocks.Keys)
            {
                token.ThrowIfCancellationRequested();
                if(!finalMap.TryGetValue(sourceId,out var targetId))throw Changed("缺少定义映射");
                var before=(BlockTableRecord)read.GetObject(sourceId,OpenMode.ForRead);
                var after=(BlockTableRecord)transaction.GetObject(targetId,OpenMode.ForRead);
                // A definition bound with Replace skips the metadata and extension dictionary
                // checks. Its members and draw order are still compared.
                var replaced=bindings.Any(binding=>binding.Replace&&sourceIds[binding]==sourceId);
                if(!replaced)
                {
                    if(!SameDefinition(before,after)||!SameData(before,after,aliases))throw Changed("定义元数据："+before.Name);
                    if(!before.ExtensionDictionary.IsNull)Collect(before.ExtensionDictionary);
                }
                var beforeMembers=before.Cast<ObjectId>().ToArray();
                // Members are compared as sets, since order is checked separately below.
                // ContainsKey runs first so the finalMap indexer cannot throw.
                if(beforeMembers.Any(id=>!finalMap.ContainsKey(id))||new HashSet<ObjectId>(beforeMembers.Select(id=>finalMap[id])).SetEquals(after.Cast<ObjectId>())==false)throw Changed("定义成员："+before.Name);
                // Source draw order is translated through finalMap and must match the target order
                // element by element.
                var beforeOrder=((DrawOrderTable)read.GetObject(before.DrawOrderTableId,OpenMode.ForRead)).GetFullDrawOrder(0).Cast<ObjectId>().Select(id=>finalMap[id]);
                var afterOrder=((DrawOrderTable)transaction.GetObject(after.DrawOrderTableId,OpenMode.ForRead)).GetFullDrawOrder(0).Cast<ObjectId>();
                if(!beforeOrder.SequenceEqual(afterOrder))throw Changed("绘图顺序："+before.Name);
                foreach(var member in beforeMembers)Collect(member);
            }
            // Non-block bindings, such as layers or styles, also have their owned objects
            // compared.
            foreach(var binding in bindings.Where(binding=>binding.Kind!="Block"))Collect(sourceIds[binding]);
            foreach(var sourceId in expected)
            {
                token.ThrowIfCancellationRequested();
                if(!finalMap.TryGetValue(sourceId,out var targetId)||targetId.IsNull||targetId.IsErased)throw Changed("拥有对象缺少映射");
                var before=read.GetObject(sourceId,OpenMode.ForRead);
                var after=transaction.GetObject(targetId,OpenMode.ForRead);
                // Draw order tables are skipped because their order was already compared in the
                // block loop.
                if(before is DrawOrderTable)continue;
                if(!Equivalent(before,after,aliases))
                {
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][BlockImport] source/target mismatch "+before.GetType().Name+" "+sourceId.Handle+" -> "+targetId.Handle);
                    throw Changed(before.GetType().Name);
                }
            }
        }
        finally{read.Dispose();}
    }

    private static bool Equivalent(DBObject before,DBObject after,IReadOnlyDictionary<ObjectId,string> aliases)
    {
        using var beforeXData=before.XData;
        // Dimensions, and objects whose xdata holds 1005 handle entries, need handle-aware
        // comparison. Their xdata and reference lists are compared through aliases, then clones
        // stripped of xdata are compared field by field. Example: a source reference to handle 1F
        // matches a target reference whose id is aliased to "1F".
        if(before is Dimension||beforeXData?.AsArray().Any(item=>item.TypeCode==1005)==true)
        {
            if(!BlockCloneState.SameXData(before,after,aliases))return false;
            if(!BlockStoredStateFiler.ReadReferences(before).Select(id=>id.IsNull?"null":id.Handle.ToString()).OrderBy(value=>value,StringComparer.Ordinal).SequenceEqual(BlockStoredStateFiler.ReadReferences(after).Select(id=>id.IsNull?"null":aliases.TryGetValue(id,out var value)?value:id.Handle.ToString()).OrderBy(value=>value,StringComparer.Ordinal)))return false;
            using var beforeClone=(DBObject)before.Clone();using var afterClone=(DBObject)after.Clone();ClearData(beforeClone);ClearData(afterClone);return BlockNativeFieldComparison.Matches(BlockStoredStateFiler.Canonical(beforeClone,new Dictionary<ObjectId,string>(),true),BlockStoredStateFiler.Canonical(afterClone,aliases,true));
        }
        return BlockCloneState.Equivalent(before,after,aliases);
    }

    private static void ClearData(DBObject value)
    {
        using var xdata=value.XData;
        // Each assignment of a buffer holding only a 1001 application name drops that
        // application's xdata, so one pass runs per application.
        foreach(var key in xdata?.AsArray().Where(item=>item.TypeCode==1001).Select(item=>(string)item.Value)??Array.Empty<string>())
        {
            using var cleared=new ResultBuffer(new TypedValue(1001,key));
            value.XData=cleared;
        }
    }

    /// <summary>
    /// Names are compared only for non-anonymous blocks.
    /// </summary>
    private static bool SameDefinition(BlockTableRecord a,BlockTableRecord b)
        => (a.IsAnonymous||a.Name==b.Name)
        &&a.Origin==b.Origin&&a.Units==b.Units&&a.Comments==b.Comments&&a.Explodable==b.Explodable&&a.BlockScaling==b.BlockScaling&&a.Annotative==b.Annotative&&a.IsAnonymous==b.IsAnonymous&&a.IsDynamicBlock==b.IsDynamicBlock&&a.IsDependent==b.IsDependent;

    private static bool SameData(DBObject a,DBObject b,IReadOnlyDictionary<ObjectId,string> aliases)
        => BlockCloneState.SameXData(a,b,aliases);

    /// <summary>
    /// Only the five kinds listed in Verify reach this; any other kind throws.
    /// </summary>
    private static ObjectId Table(Database db,Transaction tr,string kind)=>kind switch
    {
        "Block"=>db.BlockTableId,
        "Layer"=>db.LayerTableId,
        "Linetype"=>db.LinetypeTableId,
        "TextStyle"=>db.TextStyleTableId,
        "DimStyle"=>db.DimStyleTableId,
        _=>throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// The message text is followed by the kind or block name that failed.
    /// </summary>
    private static InvalidOperationException Changed(string kind)=>new("导入内容与只读源的预期状态不符，整批回滚："+kind);
}
