/*
 * Reads a curve path from an AutoCAD database and turns requested distances into a preview of
 * marks (points or perpendicular lines) or transformed copies of entity groups, which Apply then
 * writes to the current space. The Analyze methods record the path, the output layer and every
 * source entity in the preview's CurveInputState, and they collect Mark and CopyJob entries under
 * a 100,000 cap. Apply re-validates that state before, during and after creating entities, so any
 * change since analysis throws as stale. An Analyze call must come first, and undo recording must
 * be on before Apply.
 */
using ADb=Autodesk.AutoCAD.DatabaseServices;using AG=Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Common;using Alrato.CAD.Kit.Curves.Tools.Calculation;using Alrato.CAD.Kit.Runtime;using Alrato.CAD.Kit.Runtime.Entities;
using System.Collections.ObjectModel;using System.Diagnostics;
namespace Alrato.CAD.Kit.Curves.Tools.Services;
/// <summary>Single validated curve path for tape marks, row-aligned object placement, and row copies.</summary>
public sealed class CurvePathService
{
 /// <summary>
 /// MaximumEntities caps both the number of distinct stations and the total number of copied
 /// entities; Roundoff is the tolerance below which a dot product of unit vectors counts as
 /// perpendicular.
 /// </summary>
 const int MaximumEntities=100_000;const double Roundoff=2.842170943040401e-14;
 public CurvePathInfo Inspect(ADb.Database database,ADb.ObjectId pathId)
 {
  CurveToolsService.ValidateDatabase(database);
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  ADb.Curve path=CurveToolsService.ReadCurve(database,pathId,tr,true);
  // A polyline reports the distance at each integer parameter, which is each vertex (segments of 4
  // and 6 give 0, 4, 10). Other closed curves report none, and other open curves report only start
  // and end.
  double[] vertices=path is ADb.Polyline polyline?Enumerable.Range(0,polyline.NumberOfVertices).Select(i=>path.GetDistanceAtParameter(i)).ToArray():path.Closed?Array.Empty<double>():new[]{0d,Length(path)};
  AG.Vector3d? normal=null;
  // A line is planar but has no unique plane, so a normal is reported only for planar curves that
  // are not lines.
  if(path.IsPlanar&&path is not ADb.Line){using AG.Plane plane=path.GetPlane();normal=plane.Normal;}
  return new CurvePathInfo(Length(path),path.Closed,Array.AsReadOnly(vertices),normal);
 }
 public (double,double) Locate(ADb.Database database,ADb.ObjectId pathId,AG.Point3d point)
 {
  CurveToolsService.ValidateDatabase(database);
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  ADb.Curve path=CurveToolsService.ReadCurve(database,pathId,tr,true);
  // Passing false keeps the closest point on the curve rather than on its extension; the result is
  // the station and the offset from the picked point.
  AG.Point3d closest=path.GetClosestPointTo(point,false);
  return(path.GetDistAtPoint(closest),closest.DistanceTo(point));
 }
 public CurvePathPreview AnalyzeMarks(ADb.Database database,ADb.ObjectId pathId,IEnumerable<double> distances,double perpendicularLength=0d,AG.Vector3d normal=default,ADb.ObjectId outputLayer=default,bool centered=true,CancellationToken cancellationToken=default)
 {
  CurveToolsService.ValidateDatabase(database);
  // A length of zero means plain points are placed; a negative or non-finite length is rejected.
  if(!Finite(perpendicularLength)||perpendicularLength<0d)throw new ArgumentOutOfRangeException(nameof(perpendicularLength));
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  ADb.Curve path=CurveToolsService.ReadCurve(database,pathId,tr,true);
  // A null output layer falls back to the path's own layer.
  CurvePathPreview preview=Begin(database,path,tr,outputLayer.IsNull?path.LayerId:outputLayer,"沿真实路径里程布置"+(perpendicularLength==0d?"点":"居中垂线"),cancellationToken);
  foreach(double station in Stations(path,distances))
  {
   cancellationToken.ThrowIfCancellationRequested();
   AG.Point3d position=path.GetPointAtDist(station);AG.Vector3d? perpendicular=null;
   if(perpendicularLength>0d)
   {
    AG.Vector3d tangent=Tangent(path,station);AG.Vector3d axis=Normal(path,normal);
    // If the axis had a component along the tangent, the cross product would not be a true
    // perpendicular in the path plane.
    if(Math.Abs(axis.DotProduct(tangent))>Roundoff)throw new ArgumentException("垂线的法向必须垂直于路径切向。");
    // A centered mark stores half the length, so length 10 gives an offset of 5 and Apply draws
    // from position−5 to position+5; uncentered, it stores 10 and draws from position to
    // position+10.
    perpendicular=axis.CrossProduct(tangent).GetNormal()*(centered?perpendicularLength/2d:perpendicularLength);
   }
   preview.Marks.Add(new CurvePathPreview.Mark(position,perpendicular,centered));
  }
  TracePath($"Stage=AnalyzeMarks; Path={path.Handle}; Outputs={preview.OutputCount}; PerpendicularLength={perpendicularLength:G17}; Centered={centered}");
  return preview;
 }
 public CurvePathPreview AnalyzePlacement(ADb.Database database,ADb.ObjectId pathId,IEnumerable<double> distances,CurvePathObjectGroup group,AG.Vector3d referenceDirection,bool align=true,AG.Vector3d normal=default,ADb.ObjectId outputLayer=default,CancellationToken cancellationToken=default)
 {
  CurveToolsService.ValidateDatabase(database);
  if(group==null)throw new ArgumentNullException(nameof(group));
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  ADb.Curve path=CurveToolsService.ReadCurve(database,pathId,tr,true);
  CurvePathPreview preview=Begin(database,path,tr,outputLayer,"沿里程布置对象；"+(align?"按参考方向对齐切向":"只平移"),cancellationToken);
  // Sources are registered before any copies so that Apply validates them as inputs.
  AddGroup(preview,group,database,tr,cancellationToken);
  // Every station uses the same caller-given reference direction, so each copy is rotated by the
  // angle from that direction to the local tangent.
  foreach(double station in Stations(path,distances)){cancellationToken.ThrowIfCancellationRequested();AddCopy(preview,group,Transform(path,station,group.BasePoint,referenceDirection,align,normal));}
  preview.Messages.Add($"来源对象 {group.ObjectIds.Count} 个，基点 {group.BasePoint}；各位置保留组内关系。");
  TracePath($"Stage=AnalyzePlacement; Path={path.Handle}; Inputs={group.ObjectIds.Count}; Outputs={preview.OutputCount}; Align={align}");
  return preview;
 }
 public CurvePathPreview AnalyzeCopies(ADb.Database database,ADb.ObjectId pathId,IEnumerable<CurvePathObjectGroup> groups,double endDistance,double spacing,bool align=true,AG.Vector3d normal=default,ADb.ObjectId outputLayer=default,CancellationToken cancellationToken=default)
 {
  CurveToolsService.ValidateDatabase(database);
  if(groups==null)throw new ArgumentNullException(nameof(groups));
  CurvePathObjectGroup[] items=groups.ToArray();
  if(items.Length==0)throw new ArgumentException("至少需要一个复制组。");
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  ADb.Curve path=CurveToolsService.ReadCurve(database,pathId,tr,true);
  CurvePathPreview preview=Begin(database,path,tr,outputLayer,$"沿路径复制，间距 {spacing:G17}，结束里程 {endDistance:G17}；"+(align?"相对每组原锚点切向旋转":"只平移"),cancellationToken);
  foreach(CurvePathObjectGroup group in items)
  {
   cancellationToken.ThrowIfCancellationRequested();
   AddGroup(preview,group,database,tr,cancellationToken);
   // Stations for each group come from its own anchor distance, so groups anchored at different
   // stations produce different copy sequences.
   ReadOnlyCollection<double> stations=CurveStationCalculator.Copy(Length(path),path.Closed,group.AnchorDistance,endDistance,spacing);
   // Using the tangent at the anchor makes rotations relative: a copy placed at the anchor itself
   // gets a zero angle. Without alignment, Transform returns before reading the reference.
   AG.Vector3d reference=align?Tangent(path,group.AnchorDistance):AG.Vector3d.XAxis;
   foreach(double station in stations)AddCopy(preview,group,Transform(path,station,group.BasePoint,reference,align,normal));
   preview.Messages.Add($"组 {Array.IndexOf(items,group)+1}：{group.ObjectIds.Count} 个对象；锚点里程 {group.AnchorDistance:G17}；基点距路径 {group.BasePoint.DistanceTo(path.GetPointAtDist(group.AnchorDistance)):G17}；复制 {stations.Count} 组。");
  }
  TracePath($"Stage=AnalyzeCopies; Path={path.Handle}; Groups={items.Length}; End={endDistance:G17}; Spacing={spacing:G17}; Outputs={preview.OutputCount}; Align={align}");
  return preview;
 }
 public ReadOnlyCollection<ADb.ObjectId> Apply(ADb.Database database,CurvePathPreview preview,CancellationToken cancellationToken=default)
 {
  CurveToolsService.ValidateDatabase(database);
  if(preview==null)throw new ArgumentNullException(nameof(preview));
  // Undo recording is required before anything is written, so that a committed batch can be
  // undone.
  if(!database.UndoRecording)throw new InvalidOperationException("须先启用图纸撤销记录。");
  using ADb.Transaction tr=database.TransactionManager.StartTransaction();
  // This first check happens before any entity is opened for write, so a drawing that changed
  // since analysis fails without side effects.
  preview.State.Validate(database,tr,cancellationToken,null,null,false);
  List<ADb.ObjectId> created=new();Dictionary<ADb.ObjectId,string> captured=new();HashSet<ADb.ObjectId> references=new();
  ADb.Curve path=(ADb.Curve)tr.GetObject(preview.Path,ADb.OpenMode.ForRead);
  ADb.BlockTableRecord space=(ADb.BlockTableRecord)tr.GetObject(database.CurrentSpaceId,ADb.OpenMode.ForWrite);
  foreach(CurvePathPreview.Mark mark in preview.Marks)
  {
   EntityCloneBatch.EnsureUndo(database);
   cancellationToken.ThrowIfCancellationRequested();
   // The references set is shared with EntityCloneBatch.Copy, so later validations also cover
   // objects referenced by earlier outputs.
   preview.State.Validate(database,tr,cancellationToken,null,references,false);
   using ADb.Entity entity=mark.Perpendicular is AG.Vector3d offset?new ADb.Line(mark.Centered?mark.Position-offset:mark.Position,mark.Position+offset):new ADb.DBPoint(mark.Position);
   entity.SetPropertiesFrom(path);entity.LayerId=preview.Layer;
   // The signature is compared before and after appending; any change caused by appending is
   // treated as stale input.
   string signature=EntityCloneBatch.Signature(entity,EntityCloneBatch.NoAliases);
   space.AppendEntity(entity);tr.AddNewlyCreatedDBObject(entity,true);
   if(EntityCloneBatch.Signature(entity,EntityCloneBatch.NoAliases)!=signature)throw EntityInputState.Stale();
   created.Add(entity.ObjectId);
   // The captured state is rechecked after all outputs exist.
   EntityCloneBatch.Capture(entity,tr,captured,cancellationToken);
  }
  foreach(CurvePathPreview.CopyJob job in preview.Copies)
  {
   IReadOnlyDictionary<ADb.ObjectId,ADb.ObjectId> copies=EntityCloneBatch.Copy(database,tr,job.Sources,job.Transform,preview.Layer,references,captured,()=>preview.State.Validate(database,tr,cancellationToken,null,references,false),cancellationToken);
   // Output ids follow each job's source order, looked up through the source-to-copy map.
   created.AddRange(job.Sources.Select(id=>copies[id]));
  }
  preview.State.Validate(database,tr,cancellationToken,null,references,false);
  foreach(KeyValuePair<ADb.ObjectId,string> entry in captured)
  {
   cancellationToken.ThrowIfCancellationRequested();
   // An erased captured object or a changed stored state aborts the operation; the transaction is
   // then disposed without commit, so no created entity persists.
   if(entry.Key.IsErased||StoredStateFiler.Read(tr.GetObject(entry.Key,ADb.OpenMode.ForRead))!=entry.Value)throw EntityInputState.Stale();
  }
  cancellationToken.ThrowIfCancellationRequested();
  // With no outputs, the transaction is discarded rather than committed, and an empty list is
  // returned.
  if(created.Count>0){EntityCloneBatch.EnsureUndo(database);tr.Commit();}
  TracePath($"Stage=Commit; Path={preview.Path.Handle}; Outputs={created.Count}; Operation={preview.Description}");
  return created.AsReadOnly();
 }
 static CurvePathPreview Begin(ADb.Database db,ADb.Curve path,ADb.Transaction tr,ADb.ObjectId layer,string description,CancellationToken token)
 {
  // The path is added first, so every preview validates at least the path.
  CurveInputState state=new(db);state.Add(path,tr,token,true);
  if(!layer.IsNull)
  {
   // Comparing UnmanagedObject rejects a layer id from another open database; a layer of the wrong
   // type becomes null and is rejected below.
   ADb.LayerTableRecord record=layer.IsValid&&!layer.IsErased&&layer.Database?.UnmanagedObject==db.UnmanagedObject?tr.GetObject(layer,ADb.OpenMode.ForRead) as ADb.LayerTableRecord:null;
   if(record==null||record.IsLocked)throw new ArgumentException("输出图层无效或锁定。");
   state.Add(record,tr,token,false);
  }
  return new CurvePathPreview(state,path.ObjectId,layer,description);
 }
 static void AddGroup(CurvePathPreview preview,CurvePathObjectGroup group,ADb.Database db,ADb.Transaction tr,CancellationToken token)
 {
  if(!Finite(group.BasePoint.X)||!Finite(group.BasePoint.Y)||!Finite(group.BasePoint.Z))throw new ArgumentException("组基点必须有限。");
  foreach(ADb.ObjectId id in group.ObjectIds)
  {
   token.ThrowIfCancellationRequested();
   ADb.Entity entity=!id.IsNull&&id.IsValid&&!id.IsErased&&id!=preview.Path&&id.Database?.UnmanagedObject==db.UnmanagedObject?tr.GetObject(id,ADb.OpenMode.ForRead) as ADb.Entity:null;
   // Accepts only ordinary entities from the current space that belong to the AutoCAD assembly,
   // are not proxies, and whose runtime class name matches their managed type; the path itself is
   // excluded.
   if(entity==null||entity.OwnerId!=db.CurrentSpaceId||entity.GetType().Assembly!=typeof(ADb.Entity).Assembly||entity is ADb.ProxyEntity||entity.GetRXClass().Name!=Autodesk.AutoCAD.Runtime.RXObject.GetClass(entity.GetType()).Name)throw new NotSupportedException("复制组仅接受当前空间原生普通实体，不接受路径自身、代理或自定义实体。");
   if(((ADb.LayerTableRecord)tr.GetObject(entity.LayerId,ADb.OpenMode.ForRead)).IsLocked)throw new NotSupportedException("复制来源位于锁层。");
   CurveMetadata.Capture(entity,tr,token);
   preview.State.Add(entity,tr,token,true);
   // Block definitions, including the dynamic one, are registered so that an edit to a definition
   // also makes the preview stale.
   if(entity is ADb.BlockReference reference)
   {
    preview.State.Add(tr.GetObject(reference.BlockTableRecord,ADb.OpenMode.ForRead),tr,token,false);
    if(reference.IsDynamicBlock)preview.State.Add(tr.GetObject(reference.DynamicBlockTableRecord,ADb.OpenMode.ForRead),tr,token,false);
   }
  }
 }
 static double[] Stations(ADb.Curve path,IEnumerable<double> distances)
 {
  if(distances==null)throw new ArgumentNullException(nameof(distances));
  // Stations are de-duplicated and must lie in [0, length]. On a closed path the end station
  // equals the start, so it is mapped to 0 and de-duplicated again: length 20 with inputs 0, 5 and
  // 20 yields 0 and 5.
  double[] stations=distances.Distinct().ToArray();
  if(stations.Length>MaximumEntities||stations.Any(d=>!Finite(d)||d<0d||d>Length(path)))throw new ArgumentException("布置里程无效或超过十万限制。");
  if(path.Closed)stations=stations.Select(d=>d==Length(path)?0d:d).Distinct().ToArray();
  return stations;
 }
 static void AddCopy(CurvePathPreview preview,CurvePathObjectGroup group,AG.Matrix3d transform)
 {
  // The cast to long keeps the sum from overflowing int before it is compared with the cap.
  if((long)preview.OutputCount+group.ObjectIds.Count>MaximumEntities)throw new ArgumentException("输出实体超过十万限制。");
  preview.Copies.Add(new CurvePathPreview.CopyJob(group.ObjectIds.ToArray(),transform));
  preview.CopiedEntities+=group.ObjectIds.Count;
 }
 static AG.Matrix3d Transform(ADb.Curve path,double distance,AG.Point3d anchor,AG.Vector3d reference,bool align,AG.Vector3d requestedNormal)
 {
  // The displacement moves the group's base point onto the path point at the station.
  AG.Point3d target=path.GetPointAtDist(distance);AG.Matrix3d move=AG.Matrix3d.Displacement(target-anchor);
  if(!align)return move;
  AG.Vector3d normal=Normal(path,requestedNormal);AG.Vector3d tangent=Tangent(path,distance);
  if(!Finite(reference.Length)||reference.Length==0d)throw new ArgumentException("参考方向必须有限且非零。");
  reference=reference.GetNormal();
  if(Math.Abs(normal.DotProduct(reference))>Roundoff||Math.Abs(normal.DotProduct(tangent))>Roundoff)throw new NotSupportedException("切向对齐要求参考方向和路径切向均在指定平面中。");
  // This gives the signed angle from the reference to the tangent about the normal. With reference
  // X, tangent Y and normal Z, the cross product is Z and the dot product is 0, so the angle is
  // π/2.
  double angle=Math.Atan2(normal.DotProduct(reference.CrossProduct(tangent)),reference.DotProduct(tangent));
  // The matrix product applies the move first, then rotates about the normal through the target,
  // so the base point stays on the path.
  return AG.Matrix3d.Rotation(angle,normal,target)*move;
 }
 static AG.Vector3d Normal(ADb.Curve path,AG.Vector3d requested)
 {
 if(!Finite(requested.Length))throw new ArgumentException("对齐法向必须有限。");
 // A nonzero requested normal wins; the default zero vector falls back to the path's plane.
 if(requested.Length!=0d)return requested.GetNormal();
 if(!path.IsPlanar||path is ADb.Line)throw new ArgumentException("直线或非平面路径需要调用方明确提供对齐法向。");
 using AG.Plane plane=path.GetPlane();return plane.Normal.GetNormal();
}
/// <summary>
/// The first derivative at the station's parameter gives the tangent direction; a zero or
/// non-finite derivative, as at a cusp, has no usable direction and throws.
/// </summary>
static AG.Vector3d Tangent(ADb.Curve path,double distance){AG.Vector3d value=path.GetFirstDerivative(path.GetParameterAtDistance(distance));if(!Finite(value.Length)||value.Length==0d)throw new NotSupportedException("目标位置没有可用切向，请避开尖点/退化位置。");return value.GetNormal();}
/// <summary>
/// Length is measured between the start and end parameters, so it does not assume the start
/// distance is zero.
/// </summary>
static double Length(ADb.Curve path)=>path.GetDistanceAtParameter(path.EndParam)-path.GetDistanceAtParameter(path.StartParam);static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
/// <summary>
/// Because of the Conditional attribute, calls and their message formatting are removed from
/// non-DEBUG builds.
/// </summary>
[Conditional("DEBUG")]static void TracePath(string message)=>System.Diagnostics.Trace.WriteLine("[FsCadCurvePath] "+message);
}
/// <summary>Immutable counts and metadata for one created curve/output group.</summary>
public sealed record CurveOutputSummary(string Type,double Length,bool Closed,int? VertexCount);
