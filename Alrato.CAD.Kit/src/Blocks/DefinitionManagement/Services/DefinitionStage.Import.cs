/*
 * Stages block definitions in a private database, clones them into a target drawing and checks at
 * each step that nothing changed on the way. CloneFrom first copies source objects into the
 * private database, recording in SourceMap which private id each source object became. Import then
 * clones either the definition root or a reference into the target, rejects reuse or renaming of
 * reserved new definitions, and restores draw order. VerifyImported repeats the comparison just
 * before commit. Disposing the stage closes the private transaction and database but not the
 * source transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Blocks.Common;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;
/// <summary>
/// Snapshot of a definition as read by ReadRecord; the verifiers compare Name and Core, and the
/// member and draw-order id lists after mapping them into the target.
/// </summary>
internal sealed record DefinitionRecord(string Name, string Core, ObjectId[] Members, ObjectId[] Order);

internal sealed partial class DefinitionStage : IDisposable
{
    private readonly Transaction _sourceTransaction;
    internal Database Database { get; }
    internal Transaction Transaction { get; }
    internal ObjectId Root { get; private set; }
    internal ObjectId Reference { get; private set; }
    internal ObjectId Space { get; }
    /// <summary>
    /// Source id to private id, filled by CloneFrom; a source object that maps to two different
    /// private ids aborts the clone.
    /// </summary>
    internal Dictionary<ObjectId, ObjectId> SourceMap { get; }
    /// <summary>
    /// Definition name to private id for definitions that must arrive in the target as freshly
    /// created records under the same name.
    /// </summary>
    internal Dictionary<string, ObjectId> NewDefinitions { get; }
    /// <summary>
    /// Clones with Replace, then records each private id against its source handle so that
    /// references in the copy compare equal to the original.
    /// </summary>
    private void CloneFrom(Database source, ObjectIdCollection roots, ObjectId owner)
    {
        using IdMapping map=new();
        source.WblockCloneObjects(roots,owner,map,DuplicateRecordCloning.Replace,false);
        var contexts=new Dictionary<ObjectId,string>();
        foreach(IdPair pair in map) if(!pair.Value.IsNull)
            {
                if(SourceMap.TryGetValue(pair.Key,out ObjectId existing)&&existing!=pair.Value) throw new InvalidOperationException("私有克隆映射不一致。");
                SourceMap[pair.Key]=pair.Value;contexts[pair.Value]=pair.Key.Handle.ToString();
            }
        // The private owner is recorded under the handle of the first root's source owner, so
        // ownership compares equal even though the owner ids differ.
        contexts[owner]=_sourceTransaction.GetObject(roots[0],OpenMode.ForRead).OwnerId.Handle.ToString();
        // Only objects created by this clone are checked; symbol table records and draw order
        // tables are skipped, and block definitions are compared only by name and core metadata.
        foreach(IdPair pair in map) if(pair.IsCloned&&!pair.Value.IsNull)
            {
                DBObject from=_sourceTransaction.GetObject(pair.Key,OpenMode.ForRead),to=Transaction.GetObject(pair.Value,OpenMode.ForRead);
                if(from is BlockTableRecord definition)
                {
                    DefinitionRecord original=DefinitionDatabaseState.ReadRecord(definition,_sourceTransaction,null),copy=DefinitionDatabaseState.ReadRecord((BlockTableRecord)to,Transaction,contexts);
                    if(original.Name!=copy.Name||original.Core!=copy.Core) throw new InvalidOperationException("私有副本未完整保留源定义元数据："+definition.Name);
                }
                else if(!(from is DrawOrderTable||from is SymbolTableRecord)&&!Equivalent(from,to,contexts)) throw new InvalidOperationException("源对象进入私有库时状态不一致："+from.GetType().Name);
            }
    }
    internal Dictionary<ObjectId,ObjectId> Import(Database target,Transaction transaction,DefinitionRequest request,CancellationToken token,out HashSet<ObjectId> created)
    {
        // For Copy this is true when CopyMode is NewReference, and for other operations when
        // CreateMode is ConvertToReference; when true, a reference goes into current space, and
        // otherwise the root definition goes into the block table.
        bool copy=request.Operation==BlockDefinitionOperation.Copy?request.CopyMode==BlockCopyMode.NewReference:request.CreateMode==BlockCreateMode.ConvertToReference;
        ObjectId sourceRoot=copy?Reference:Root;
        using IdMapping map=new();
        // Ignore keeps records the target already has, which is why reserved new definitions must
        // then be found among the created ids.
        Database.WblockCloneObjects(new ObjectIdCollection([sourceRoot]),copy?target.CurrentSpaceId:target.BlockTableId,map,DuplicateRecordCloning.Ignore,false);
        DefinitionDatabaseState.Check(token);
        var result=new Dictionary<ObjectId,ObjectId>();created=[];
        foreach(IdPair pair in map) if(!pair.Value.IsNull) { result[pair.Key]=pair.Value;if(pair.IsCloned)created.Add(pair.Value); }
        foreach(var pair in NewDefinitions)
            if(!(result.TryGetValue(pair.Value,out ObjectId id)&&created.Contains(id))
                ||((BlockTableRecord)transaction.GetObject(id,OpenMode.ForRead)).Name!=pair.Key) throw new InvalidOperationException("预留的新定义被意外复用或改名，整次回滚："+pair.Key);
        // A shared symbol table record must resolve to the same id it had in the source, not to a
        // new copy in the target.
        foreach(var pair in SourceMap.Where(p=>!NewDefinitions.Values.Contains(p.Value)))
            if(result.TryGetValue(pair.Value,out ObjectId trusted)
                &&_sourceTransaction.GetObject(pair.Key,OpenMode.ForRead) is SymbolTableRecord&&trusted!=pair.Key)
                throw new InvalidOperationException("共享依赖没有复用当前库的原对象身份，整次回滚。");
        // Target ids are named by their private handles, and in copy mode the target current space
        // is named by Space's handle so the owner compares equal.
        var canonical=result.ToDictionary(p=>p.Value,p=>p.Key.Handle.ToString());
        if(copy) canonical[target.CurrentSpaceId]=Space.Handle.ToString();
        foreach(var pair in result)
        {
            DefinitionDatabaseState.Check(token);if(!created.Contains(pair.Value)) continue;
            DBObject from=Transaction.GetObject(pair.Key,OpenMode.ForRead),to=transaction.GetObject(pair.Value,OpenMode.ForRead);
            if(from is BlockTableRecord definition)
            {
                // Draw order is read from the private definition's live members and replayed on
                // the copy through the clone map.
                ObjectId[] members=[.. ((BlockTableRecord)definition).Cast<ObjectId>().Where(DefinitionDatabaseState.Live)];
                ObjectId[] order=DefinitionDatabaseState.ReadOrder(definition,Transaction,members);
                RestoreOrder((BlockTableRecord)to,[.. order.Select(id=>result[id])],transaction);
            }
            else if(!(from is DrawOrderTable))
            {
                if(!Equivalent(from,to,canonical))
                {string ea=BlockStoredStateFiler.Canonical(from,new Dictionary<ObjectId,string>(),true),eb=BlockStoredStateFiler.Canonical(to,canonical,true);int d=Enumerable.Range(0,Math.Min(ea.Length,eb.Length)).FirstOrDefault(index=>ea[index]!=eb[index]);System.Diagnostics.Debug.WriteLine("[T20][clone-mismatch] type="+from.GetType().Name+" offset="+d+" expected="+ea.Substring(Math.Max(0,d-20),Math.Min(ea.Length-Math.Max(0,d-20),110))+" actual="+eb.Substring(Math.Max(0,d-20),Math.Min(eb.Length-Math.Max(0,d-20),110)));
                    throw new InvalidOperationException("克隆后的对象内容与预期不符，整次回滚："+from.GetType().Name);
                }
            }
        }
        return result;
    }
    internal void VerifyImported(IReadOnlyDictionary<ObjectId,ObjectId> map,HashSet<ObjectId> created,Transaction target)
    {
        // If several private ids map to one target id, the first is used as its name.
        var canonical=map.GroupBy(x=>x.Value).ToDictionary(g=>g.Key,g=>g.First().Key.Handle.ToString());
        foreach(var pair in map)
        {
            // Any mapped target object that has been erased or gone stale aborts the run, even if
            // it was not created here.
            if(!DefinitionDatabaseState.Live(pair.Value)) throw DefinitionDatabaseState.Stale();if(!created.Contains(pair.Value)) continue;
            DBObject from=Transaction.GetObject(pair.Key,OpenMode.ForRead),to=target.GetObject(pair.Value,OpenMode.ForRead);
            if(from is BlockTableRecord definition)
            {
                DefinitionRecord expected=DefinitionDatabaseState.ReadRecord(definition,Transaction,null),actual=DefinitionDatabaseState.ReadRecord((BlockTableRecord)to,target,canonical);
                if(expected.Name!=actual.Name||expected.Core!=actual.Core||
                    !expected.Members.Select(id=>map[id]).SequenceEqual(actual.Members)||
                    !expected.Order.Select(id=>map[id]).SequenceEqual(actual.Order)) throw new InvalidOperationException("新定义的元数据、成员或绘制顺序不符合期望，整次回滚。");
            }
            else if(!(from is DrawOrderTable)&&!Equivalent(from,to,canonical)) throw new InvalidOperationException("提交前的新对象状态不符合期望，整次回滚。");
        }
    }
    private static bool Equivalent(DBObject expected,DBObject actual,IReadOnlyDictionary<ObjectId,string> canonical)
        =>BlockCloneState.Equivalent(expected,actual,canonical);
    internal static void Translate(Entity entity,Vector3d offset,Transaction transaction)
    {
        // A zero offset returns before the entity is opened for write.
        if(offset.X==0&&offset.Y==0&&offset.Z==0)return;if(!entity.IsWriteEnabled)entity.UpgradeOpen();
        Matrix3d displacement=Matrix3d.Displacement(offset);
        // Block references have their position and xdata moved separately, and each attribute
        // reference is opened and displaced as well.
        if(entity is BlockReference block){block.Position+=offset;block.XDataTransformBy(displacement);foreach(ObjectId id in block.AttributeCollection)((AttributeReference)transaction.GetObject(id,OpenMode.ForWrite)).TransformBy(displacement);}
        else entity.TransformBy(displacement);
    }
    internal static void RestoreOrder(BlockTableRecord record,ObjectId[] order,Transaction transaction)
    {
        // A definition already in the wanted order is left as it is, so no sort table is made for
        // one in ownership order.
        if(order.Length==0||DefinitionDatabaseState.ReadOrder(record,transaction,[.. record.Cast<ObjectId>().Where(DefinitionDatabaseState.Live)]).SequenceEqual(order))return;
        var table=(DrawOrderTable)transaction.GetObject(record.DrawOrderTableId,OpenMode.ForWrite);
        // Each id in turn goes to the top, so the last id ends up uppermost: for [a,b,c] the full
        // order becomes a, b, c.
        foreach(ObjectId id in order)table.MoveToTop(new ObjectIdCollection([id]));
        // The full draw order must match exactly, so an order list that leaves out any entity also
        // fails here.
        if(!table.GetFullDrawOrder(0).Cast<ObjectId>().SequenceEqual(order))throw new InvalidOperationException("绘制顺序未完整保持。");
    }
    internal static Point3d Point(DefinitionPoint point)=>new(point.X,point.Y,point.Z);
    public void Dispose() => Close(Transaction);
    /// <summary>
    /// The private database is disposed in finally, even if disposing the transaction throws.
    /// </summary>
    private void Close(Transaction transaction){try{transaction?.Dispose();}finally{Database.Dispose();}}
}
