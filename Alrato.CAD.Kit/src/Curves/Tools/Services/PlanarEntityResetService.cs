/*
 * Moves supported flat non-curve entities along world Z so that their plane lands at elevation
 * zero, in two phases. Analyze first rejects locked, reactor-bound, associative or tilted objects.
 * It then registers each entity, its layer and its owned state data in a preview, and records an
 * expected signature from a displaced clone. Apply must come after it, with a preview that has not
 * been disposed. Apply re-validates that registration before each in-place write, checks each
 * result against the recorded signature, and re-checks the whole batch before it commits. Any
 * exception leaves its transaction uncommitted, so nothing is kept.
 */
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Curves.Tools.Services;
/// <summary>把已授权的非曲线平面实体归零到世界 XY，保持平面形状与显示/附加状态。</summary>
public sealed class PlanarEntityResetService
{
    /// <summary>
    /// This is the largest X or Y component a unit normal may have while its plane still counts as
    /// parallel to world XY.
    /// </summary>
    private const double PlaneRoundoff = 2.842170943040401E-14;
    /// <summary>
    /// Analyze never commits its transaction, because planned shapes come from in-memory clones. On
    /// any exception it disposes the partly built preview and rethrows; otherwise the caller owns
    /// the preview.
    /// </summary>
    public PlanarEntityResetPreview Analyze(Database db, IEnumerable<ObjectId> sourceIds, CancellationToken token = default)
    {
        CurveToolsService.ValidateDatabase(db); if(sourceIds is null)throw new ArgumentNullException(nameof(sourceIds));
        // Duplicate ids are collapsed, so each entity is analysed once.
        var ids=sourceIds.Distinct().ToArray(); if(ids.Length==0)throw new ArgumentException("请选择非曲线平面实体。");
        var preview=new PlanarEntityResetPreview(db);
        using var transaction=db.TransactionManager.StartTransaction();
        try
        {
            foreach(var id in ids)
            {
                token.ThrowIfCancellationRequested();
                // Null, invalid or erased ids, and ids from another database, become null. They
                // then fail the same check as entities that are not owned directly by the current
                // space.
                Entity? entity = id.IsNull || !id.IsValid || id.IsErased || id.Database?.UnmanagedObject != db.UnmanagedObject
                    ? null : transaction.GetObject(id,OpenMode.ForRead) as Entity; if(entity is null||entity.OwnerId!=db.CurrentSpaceId)throw new NotSupportedException("只支持当前空间顶层实体。");
                var type=entity.GetType();
                // The check compares exact runtime types, so subclasses of the listed types are
                // rejected.
                if(type!=typeof(DBText)&&type!=typeof(MText)&&type!=typeof(Solid)&&type!=typeof(Trace)&&type!=typeof(Region)&&type!=typeof(Wipeout)&&type!=typeof(Hatch)&&type!=typeof(Face))
                    throw new NotSupportedException("非曲线归零支持TEXT/MTEXT/SOLID/TRACE/REGION/WIPEOUT/HATCH/3DFACE；曲线请用FsCadCurveResetPlane。");
                var layer=(LayerTableRecord)transaction.GetObject(entity.LayerId,OpenMode.ForRead);
                var reactors=entity.GetPersistentReactorIds();
                try
                {
                    if(layer.IsLocked||reactors.Count!=0||(entity is Hatch associative&&associative.Associative))
                        throw new NotSupportedException("锁层或带持久关联的对象不能独立归零；关联填充须先明确解除关联。");
                    double elevation;Vector3d normal;
                    switch(entity)
                    {
                        case Region region:
                            normal=region.Normal.GetNormal();elevation=region.GeometricExtents.MinPoint.Z;break;
                        case Hatch hatch:
                            // The hatch elevation is taken along the hatch normal and scaled by
                            // normal.Z to get a world height. With a normal of (0,0,-1) and an
                            // elevation of 5, the world Z is -5.
                            normal=hatch.Normal.GetNormal();elevation=hatch.Elevation*normal.Z;break;
                        case Wipeout wipeout:
                            var axes=wipeout.PixelToModelTransform.CoordinateSystem3d;
                            // The wipeout normal is the cross product of the pixel-to-model X and
                            // Y axes, and the origin Z is used as its height.
                            normal=axes.Xaxis.CrossProduct(axes.Yaxis).GetNormal();elevation=axes.Origin.Z;break;
                        default:
                            if(entity is Face face)
                            {
                                elevation=face.GetVertexAt((short)0).Z;normal=Vector3d.ZAxis;
                                // The vertex heights must match the first vertex exactly, with no
                                // tolerance.
                                if(Enumerable.Range(1,3).Any(i=>face.GetVertexAt((short)i).Z!=elevation))
                                    throw new NotSupportedException("3DFACE顶点不在同一世界XY平行平面。");
                            }
                            else if(entity is Solid or Trace)
                            {
                                // SOLID and TRACE both give four corners. The local Vertex
                                // function picks the matching accessor.
                                var vertices=Enumerable.Range(0,4).Select(Vertex).ToArray();
                                elevation=vertices[0].Z;normal=Vector3d.ZAxis;
                                if(vertices.Any(p=>!Finite(p.Z)||p.Z!=elevation))
                                    throw new NotSupportedException("二维实心的顶点不在同一世界XY平行平面。");
                                Point3d Vertex(int i)=>entity is Solid solid?solid.GetPointAt((short)i):((Trace)entity).GetPointAt((short)i);
                            }
                            else
                            {
                                // The remaining types, such as text, use the plane the entity
                                // reports.
                                if(!entity.IsPlanar)throw new NotSupportedException(type.Name+"没有可归零的平面。");
                                using var plane=entity.GetPlane();normal=plane.Normal.GetNormal();elevation=plane.PointOnPlane.Z;
                            }
                            break;
                    }
                    // A NaN normal or elevation fails this test. For example, a normal of (0,0,-1)
                    // passes, while one with X equal to 1e-6 is treated as tilted and rejected.
                    if(!(Finite(normal.Length)&&Finite(elevation)&&Math.Abs(normal.X)<=PlaneRoundoff&&Math.Abs(normal.Y)<=PlaneRoundoff))
                        throw new NotSupportedException("归零只平移平行世界XY的平面；不强行投影倾斜对象。");
                    // Registration happens before the zero-elevation shortcut, so entities already
                    // at height zero are still validated in Apply but get no change.
                    preview.Sources.Add(entity,transaction,token);preview.Payload.Add(layer,transaction,token,false);
                    // 只授权已存在的附属状态数据。
                    foreach(var dataId in StoredStateFiler.ReadOwned(entity))
                        preview.Payload.Add(transaction.GetObject(dataId,OpenMode.ForRead),transaction,token,false);
                    if(elevation==0)continue; // 已在目标高度。
                    // For example, an elevation of 12.5 gives the displacement (0,0,-12.5).
                    var translation=new Vector3d(0,0,-elevation);
                    using var transformed=(Entity)entity.Clone();
                    if(transformed is Region)
                    {
                        // Display properties and xdata are copied onto the region clone
                        // explicitly, so the planned signature carries the same state as the
                        // source.
                        transformed.SetPropertiesFrom(entity);
                        using var data=entity.XData;if(data!=null)transformed.XData=data;
                    }
                    transformed.TransformBy(Matrix3d.Displacement(translation));
                    // A Region also keeps its own moved clone, because its signature leaves out
                    // geometry; VerifyChange later compares areas against that clone.
                    preview.Add(new(id,entity.OwnerId,entity.ExtensionDictionary,translation,Shape(transformed),transformed is Region planned?(Region)planned.Clone():null),
                        $"{type.Name}：世界Z平移 {translation.Z:G17} 图纸单位");
                }
                finally{reactors.Dispose();}
            }
            // The whole selection is validated only after every entity and payload object has been
            // registered.
            preview.Sources.Validate(db,transaction,token);preview.Payload.Validate(db,transaction,token);return preview;
        }
        catch{preview.Dispose();throw;}
    }
    /// <summary>
    /// Undo recording must be on. The returned ids cover only entities that actually moved, in
    /// preview order.
    /// </summary>
    public ReadOnlyCollection<ObjectId> Apply(Database db,PlanarEntityResetPreview preview,CancellationToken token=default)
    {
        CurveToolsService.ValidateDatabase(db); if(preview is null)throw new ArgumentNullException(nameof(preview));
        if(preview.Disposed)throw new ObjectDisposedException(nameof(preview));
        if(!db.UndoRecording)throw new InvalidOperationException("数据库须启用撤销记录。");
        using var transaction=db.TransactionManager.StartTransaction();
        var changed=new HashSet<ObjectId>();
        preview.Sources.Validate(db,transaction,token);preview.Payload.Validate(db,transaction,token);
        foreach(var change in preview.Changes)
        {
            token.ThrowIfCancellationRequested();
            // 每次写入前复核授权。
            preview.Sources.Validate(db,transaction,token,changed);preview.Payload.Validate(db,transaction,token);
            var entity=(Entity)transaction.GetObject(change.Id,OpenMode.ForWrite);entity.TransformBy(Matrix3d.Displacement(change.Translation));
            changed.Add(change.Id);VerifyChange(entity,change);
        }
        // A second full pass catches an entity that a later write erased or altered after it had
        // passed its own check.
        preview.Sources.Validate(db,transaction,token,changed);preview.Payload.Validate(db,transaction,token);
        foreach(var change in preview.Changes)
        {
            token.ThrowIfCancellationRequested();
            if(change.Id.IsErased)throw new InvalidOperationException("先前归零结果被删除；整批回滚。");
            VerifyChange((Entity)transaction.GetObject(change.Id,OpenMode.ForRead),change);
        }
        // This is the only commit. Any throw before it disposes the transaction, which rolls back
        // every write in the batch.
        token.ThrowIfCancellationRequested();transaction.Commit();
        System.Diagnostics.Debug.WriteLine($"[FsCadObjectResetPlane] Stage=Commit; Changed={changed.Count}; InPlace=True");
        return preview.Changes.Select(c=>c.Id).ToList().AsReadOnly();
    }
    /// <summary>
    /// A change passes only if the owner and extension dictionary are unchanged, there are no
    /// persistent reactors, and the signature equals the one recorded in Analyze.
    /// </summary>
    private static void VerifyChange(Entity entity,PlanarEntityResetPreview.Change item)
    {
        using var reactors=entity.GetPersistentReactorIds();
        var shape=Shape(entity);
        if(entity.OwnerId!=item.Owner||entity.ExtensionDictionary!=item.Extension||reactors.Count!=0||shape!=item.Expected)
        {
            // This finds the first index where the two signatures differ, for the log. For
            // example, "abc" against "abd" gives 2.
            var first=0;while(first<Math.Min(shape.Length,item.Expected.Length)&&shape[first]==item.Expected[first])first++;
            System.Diagnostics.Debug.WriteLine($"[FsCadObjectResetPlane] Type={entity.GetType().Name}; Owner={entity.OwnerId==item.Owner}; Extension={entity.ExtensionDictionary==item.Extension}; Reactors={reactors.Count}; SignatureDifferenceAt={first}");
            throw new InvalidOperationException(entity.GetType().Name+"归零几何、显示或附加数据不符合授权变换；整批回滚。");
        }
        if(item.Region is not Region before)return;
        // Both subtractions run on clones, so neither the database entity nor the stored planned
        // region is modified. Each leftover must be null or have an area of exactly zero.
        using var moved=(Region)entity.Clone();using var planned=(Region)before.Clone();
        moved.BooleanOperation(BooleanOperationType.BoolSubtract,planned);
        if(!moved.IsNull&&moved.Area!=0)throw new InvalidOperationException("归零面域存在计划外区域。");
        using var missing=(Region)before.Clone();using var current=(Region)entity.Clone();
        missing.BooleanOperation(BooleanOperationType.BoolSubtract,current);
        if(!missing.IsNull&&missing.Area!=0)throw new InvalidOperationException("归零面域丢失计划区域。");
    }
    private static string Shape(Entity value)
    {
        if(value is Region)
        {   // Region 只比较显示属性与扩展数据签名。
            // A Region signature is built from its display properties, copied onto a temporary
            // Line, plus its xdata wrapped in an Xrecord. Its geometry is checked separately by
            // the Boolean test.
            using var shape=new Line();shape.SetPropertiesFrom(value);
            using var rbData=value.XData;using var data=new Xrecord();if(rbData!=null)data.Data=rbData;
            return StoredStateFiler.Canonical(shape,new Dictionary<ObjectId,string>(),false)+StoredStateFiler.Canonical(data,new Dictionary<ObjectId,string>(),false);
        }
        // Every other entity is canonicalised through a clone with an empty id map.
        using var clone=(Entity)value.Clone();return StoredStateFiler.Canonical(clone,new Dictionary<ObjectId,string>(),false);
    }
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
