/*
 * Turns closed contour loops into AutoCAD regions and back, checking areas at each step. ReadLoops
 * explodes a region into line, arc and tessellated pieces, chains them into closed bulge
 * polylines, ranks each ring by the nesting depth from Depths, and orients it by the parity of
 * that depth. Masks goes the other way: it tessellates the loops, rejects rings that touch,
 * rebuilds the holed region through Combine and checks that the partitioned masks add up to its
 * area. Temporary regions and curves are disposed in finally blocks, and the regions and curves
 * that are returned are clones owned by the caller.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using Alrato.CAD.Kit.Curves.Tools.Models; using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation; using Alrato.CAD.Kit.Curves.PolylineCleanup.Models; using Alrato.CAD.Kit.Curves.PolylineCleanup.Services;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace Alrato.CAD.Kit.Curves.Tools.Services;
internal static class CurveContourGeometry{
/// <summary>
/// MaximumRegions caps the input to Combine, and MaximumEntities caps the exploded edges and the
/// ring pieces; Roundoff scales the relative floating error used in AreaError and in the endpoint
/// joining of ReadLoops.
/// </summary>
private const int MaximumRegions=1000; private const int MaximumEntities=100000; private const double Roundoff=2.842170943040401e-14;
/// <summary>
/// Each loop is tessellated at ChordHeight and audited before use, so the masks hold only valid
/// rings. When no loop is a hole, the tessellated outlines are returned as they are. Otherwise any
/// two rings that cross or touch are rejected. The masks' summed absolute areas must then match,
/// within AreaError, the region that Combine rebuilds with holes preserved. The retained regions
/// are disposed whatever the outcome.
/// </summary>
internal static List<PolylineSnapshot> Masks(IReadOnlyList<CurveContourLoop> loops,CurveContourOptions options,CancellationToken token){var result=new List<PolylineSnapshot>();var retained=new List<Region>();try{foreach(var loop in loops){token.ThrowIfCancellationRequested();using var source=Polyline(loop.Geometry);using var curve=CurveToolsService.Tessellate(source,options.ChordHeight,token);var snapshot=PolylineCadAccess.ReadSnapshot(curve);if(!PolylineAuditCalculator.Analyze(snapshot,token).IsValid)throw new NotSupportedException("弦高离散后的遮罩边界退化或自交；请减小弦高。");result.Add(snapshot);retained.Add(CreateRegion(snapshot));}if(loops.All(l=>!l.IsHole))return result;for(var i=0;i<result.Count;i++)for(var j=i+1;j<result.Count;j++){token.ThrowIfCancellationRequested();using var first=Polyline(result[i]);using var second=Polyline(result[j]);using var points=new Point3dCollection();first.IntersectWith(second,Intersect.OnBothOperands,points,IntPtr.Zero,IntPtr.Zero);if(points.Count!=0)throw new NotSupportedException("弦高离散使遮罩边环相交或接触，请减小弦高。");}using var region=Combine(retained,CurveContourHoles.Preserve,options.VerificationTolerance,token);var masks=Alrato.CAD.Kit.Curves.Tools.Calculation.ContourMaskPartition.Partition(result,token);var area=masks.Sum(p=>Math.Abs(PolylineAuditCalculator.Analyze(p,token).SignedArea!.Value));if(Math.Abs(area-region.Area)>AreaError(region,options.VerificationTolerance))throw new NotSupportedException("遮罩分片净面积与保留洞口的面域不符。");return masks;}finally{foreach(var region in retained)region.Dispose();}}
/// <summary>
/// Regions are folded in order of nesting depth: the shallowest seeds the result, even depths are
/// united and odd depths subtracted, so a hole at depth 1 cuts its outer ring and an island at
/// depth 2 is added back. With Fill every depth is 0, so all regions are united. maximumDepth drops
/// deeper regions. OrderBy is stable, so equal depths keep input order. The inputs are only cloned,
/// never altered, and the partial result is disposed if anything throws.
/// </summary>
internal static Region Combine(IReadOnlyList<Region> regions,CurveContourHoles holes,double tolerance,CancellationToken token,int maximumDepth=int.MaxValue){if(regions.Count==0||regions.Count>MaximumRegions)throw new NotSupportedException("未形成封闭面域或面域超过一千个限制；不以包围盒代替轮廓。");var depths=holes==CurveContourHoles.Fill?new int[regions.Count]:Depths(regions,tolerance,token);Region?result=null;try{foreach(var index in Enumerable.Range(0,regions.Count).Where(i=>depths[i]<=maximumDepth).OrderBy(i=>depths[i])){token.ThrowIfCancellationRequested();using var clone=(Region)regions[index].Clone();if(result==null)result=(Region)clone.Clone();else result.BooleanOperation(depths[index]%2==0?BooleanOperationType.BoolUnite:BooleanOperationType.BoolSubtract,clone);if(result.IsNull)throw new NotSupportedException("嵌套面域相消或退化，无法证明轮廓结果。");}token.ThrowIfCancellationRequested();return result!;}catch{result?.Dispose();throw;}}
/// <summary>
/// The parent of region i is the smallest-area region j that contains it. To qualify, j must be
/// strictly larger, i's extents must lie inside j's padded by tolerance, the intersection of i and
/// j must keep i's area within AreaError, and their edges must not touch. A contained region whose
/// area is within AreaError of its container's throws rather than being guessed. Depth is the
/// length of the parent chain: an outer ring is 0, a hole 1, an island inside the hole 2. The
/// extents test filters candidates before the boolean intersect.
/// </summary>
private static int[] Depths(IReadOnlyList<Region> regions,double tolerance,CancellationToken token){var parent=Enumerable.Repeat(-1,regions.Count).ToArray();var edges=new List<Curve>[regions.Count];try{for(var i=0;i<regions.Count;i++)edges[i]=Edges(regions[i],token);for(var i=0;i<regions.Count;i++)for(var j=0;j<regions.Count;j++){token.ThrowIfCancellationRequested();if(i==j||regions[j].Area<=regions[i].Area)continue;var inner=regions[i].GeometricExtents;var outer=regions[j].GeometricExtents;if(inner.MinPoint.X<outer.MinPoint.X-tolerance||inner.MaxPoint.X>outer.MaxPoint.X+tolerance||inner.MinPoint.Y<outer.MinPoint.Y-tolerance||inner.MaxPoint.Y>outer.MaxPoint.Y+tolerance)continue;using var common=(Region)regions[i].Clone();using var container=(Region)regions[j].Clone();common.BooleanOperation(BooleanOperationType.BoolIntersect,container);if(common.IsNull||Math.Abs(common.Area-regions[i].Area)>AreaError(regions[i],tolerance))continue;if(Touch(edges[i],edges[j],token))continue;if(regions[j].Area-regions[i].Area<=AreaError(regions[i],tolerance))throw new NotSupportedException("嵌套面域的面积差接近核验界限，请减小容差或检查窄缝；不静默填洞。");if(parent[i]<0||regions[j].Area<regions[parent[i]].Area)parent[i]=j;}var result=new int[regions.Count];for(var i=0;i<result.Length;i++){var p=parent[i];var seen=new HashSet<int>();while(p>=0){token.ThrowIfCancellationRequested();if(!seen.Add(p))throw new NotSupportedException("面域包含关系存在循环，拒绝猜测内洞。");result[i]++;p=parent[p];}}return result;}finally{foreach(var list in edges)if(list!=null)foreach(var item in list)item.Dispose();}}
/// <summary>
/// IntersectWith reports crossing or touching points; a second test with CurveCurveIntersector3d
/// along the Z axis also counts overlapping stretches of the two edges as touching.
/// </summary>
private static bool Touch(IReadOnlyList<Curve> first,IReadOnlyList<Curve> second,CancellationToken token){foreach(var left in first)foreach(var right in second){token.ThrowIfCancellationRequested();using var points=new Point3dCollection();left.IntersectWith(right,Intersect.OnBothOperands,points,IntPtr.Zero,IntPtr.Zero);if(points.Count!=0)return true;var leftCurve=left.GetGeCurve();try{var rightCurve=right.GetGeCurve();try{using var result=new CurveCurveIntersector3d(leftCurve,rightCurve,Vector3d.ZAxis);if(result.OverlapCount()!=0)return true;}finally{rightCurve?.Dispose();}}finally{leftCurve?.Dispose();}}return false;}
/// <summary>
/// Returns cloned edge curves that the caller must dispose; if exploding fails partway, the clones
/// gathered so far are disposed before rethrowing.
/// </summary>
internal static List<Curve> Edges(Region region,CancellationToken token){var result=new List<Curve>();try{Add(region,ref result,token);return result;}catch{foreach(var item in result)item.Dispose();throw;}}
/// <summary>
/// The explode output is disposed in finally, which is why curves are cloned before being kept.
/// Nested regions are exploded recursively, and the 100000 cap counts all edges collected so far.
/// Any exploded item that is neither a region nor a curve is rejected.
/// </summary>
private static void Add(Entity value,ref List<Curve> result,CancellationToken token){token.ThrowIfCancellationRequested();using var collection=new DBObjectCollection();try{value.Explode(collection);foreach(DBObject item in collection){token.ThrowIfCancellationRequested();if(result.Count>=MaximumEntities)throw new NotSupportedException("面域边数超过十万限制。");if(item is Region region)Add(region,ref result,token);else if(item is Curve curve)result.Add((Curve)curve.Clone());else throw new NotSupportedException("原生面域分解产生无法识别的非曲线边。");}}finally{foreach(DBObject item in collection)item.Dispose();} }
/// <summary>
/// The bound is tolerance times perimeter plus a relative term on the area; for example, tolerance
/// 0.001, perimeter 400 and area 10000 give 0.4 plus about 2.8e-10. A zero or non-finite bound
/// throws.
/// </summary>
private static double AreaError(Region region,double tolerance){var value=tolerance*region.Perimeter+Roundoff*Math.Abs(region.Area);if(!Finite(value)||value<=0)throw new ArithmeticException("轮廓面积核验界限不可表达。");return value;}
private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
/// <summary>
/// Each boundary edge becomes a Piece of start, end and bulge. A full circle splits into two half
/// pieces with bulge ±1, an arc gets tan(angle/4) signed by its normal's Z, and lines get 0.
/// Polylines are exploded, and ellipses or splines are tessellated first. Pieces are chained by
/// requiring exactly one candidate within connectionError, the smaller of the tolerance and
/// Roundoff times the largest extent coordinate (at least 1). Each ring is verified, audited and
/// depth-ranked, then oriented to positive signed area at even depth and negative at odd. The
/// signed net area must match the region's area.
/// </summary>
internal static List<CurveContourLoop> ReadLoops(Region region,CurveContourOptions options,CancellationToken token){var edges=Edges(region,token);var pieces=new List<Piece>();var loops=new List<PolylineSnapshot>();var regions=new List<Region>();try{void Convert(Curve curve){token.ThrowIfCancellationRequested();if(pieces.Count>=MaximumEntities)throw new NotSupportedException("轮廓超过十万边限制。");switch(curve){case Circle circle:var center=Point(circle.Center+new Vector3d(circle.Radius,0,0));var opposite=Point(circle.Center-new Vector3d(circle.Radius,0,0));var side=circle.Normal.Z>0?1.0:-1.0;pieces.Add(new(center,opposite,side));pieces.Add(new(opposite,center,side));break;case Arc arc:pieces.Add(new(Point(arc.StartPoint),Point(arc.EndPoint),Math.Tan(arc.TotalAngle/4)*(arc.Normal.Z>0?1:-1)));break;case Line line:pieces.Add(new(Point(line.StartPoint),Point(line.EndPoint),0));break;case Polyline polyline:using(var children=new DBObjectCollection()){try{polyline.Explode(children);foreach(DBObject child in children)if(child is Curve nested)Convert(nested);else throw new NotSupportedException("轮廓多段线分解失败。");}finally{foreach(DBObject child in children)child.Dispose();}}break;case Ellipse or Spline:using(var approximation=CurveToolsService.Tessellate(curve,options.ChordHeight,token))Convert(approximation);break;default:throw new NotSupportedException("面域边界类型暂不能表示："+curve.GetType().Name);}PolylinePoint Point(Point3d point){if(!Finite(point.X)||!Finite(point.Y)||!Finite(point.Z)||Math.Abs(point.Z)>options.VerificationTolerance)throw new NotSupportedException("面域边界离开指定平面或坐标不可表达。");return new(point.X,point.Y);}}foreach(var curve in edges)Convert(curve);var extents=region.GeometricExtents;var scale=Math.Max(1,Math.Max(Math.Abs(extents.MinPoint.X),Math.Max(Math.Abs(extents.MinPoint.Y),Math.Max(Math.Abs(extents.MaxPoint.X),Math.Abs(extents.MaxPoint.Y)))));var connectionError=Math.Min(options.VerificationTolerance,Roundoff*scale);while(pieces.Count>0){token.ThrowIfCancellationRequested();var ring=new List<Piece>{pieces[0]};pieces.RemoveAt(0);var first=ring[0].A;var last=ring[0].B;while(PolylineGeometry.Distance(first,last)>connectionError){token.ThrowIfCancellationRequested();var candidates=Enumerable.Range(0,pieces.Count).Where(i=>PolylineGeometry.Distance(pieces[i].A,last)<=connectionError||PolylineGeometry.Distance(pieces[i].B,last)<=connectionError).ToArray();if(candidates.Length!=1)throw new NotSupportedException("面域边界端点不唯一或不能在数值误差内连接；不补缝、不吸附来源。");var next=pieces[candidates[0]];pieces.RemoveAt(candidates[0]);if(PolylineGeometry.Distance(next.A,last)>connectionError)next=next.Reverse();ring.Add(next);last=next.B;if(ring.Count>MaximumEntities)throw new NotSupportedException("轮廓超过十万边限制。");}var loop=new PolylineSnapshot(ring.Select(static e=>e.A),ring.Select(static e=>new PolylineSegment(e.Bulge,0,0)),true);for(var i=0;i<ring.Count;i++)VerifyPiece(ring[i],loop.Vertices[i],loop.Vertices[(i+1)%ring.Count],options.VerificationTolerance);var audit=PolylineAuditCalculator.Analyze(loop,token);if(!audit.IsValid)throw new NotSupportedException("面域轮廓无法还原为有效简单线/弧环："+string.Join("；",audit.Findings.Select(static f=>f.Message)));loops.Add(loop);regions.Add(CreateRegion(loop));}var depths=Depths(regions,options.VerificationTolerance,token);var result=new List<CurveContourLoop>();var total=0.0;for(var i=0;i<loops.Count;i++){var area=PolylineAuditCalculator.Analyze(loops[i],token).SignedArea!.Value;var oriented=(area>0)==(depths[i]%2==0)?loops[i]:Reverse(loops[i]);result.Add(new(oriented,depths[i],Math.Abs(area)));total+=depths[i]%2==0?Math.Abs(area):-Math.Abs(area);}if(Math.Abs(total-region.Area)>AreaError(region,options.VerificationTolerance))throw new NotSupportedException("还原环的净面积与原生面域不符；不提交近似拓扑。");return options.Holes==CurveContourHoles.Fill?result.Where(r=>r.Depth==0).ToList():result;}finally{foreach(var edge in edges)edge.Dispose();foreach(var outline in regions)outline.Dispose();}}
/// <summary>
/// Compares the piece with the ring's neighbouring vertices a and b, which may differ from its own
/// ends by up to connectionError. A line's error is the larger endpoint shift; an arc's error,
/// using the same bulge, is the shift of its centre plus the change in its start radius vector.
/// </summary>
private static void VerifyPiece(Piece piece,PolylinePoint a,PolylinePoint b,double tolerance){double error;if(piece.Bulge==0)error=Math.Max(PolylineGeometry.Distance(piece.A,a),PolylineGeometry.Distance(piece.B,b));else{var expected=new PolylineArcGeometry(piece.A,piece.B,piece.Bulge);var actual=new PolylineArcGeometry(a,b,piece.Bulge);error=PolylineGeometry.Distance(expected.Center,actual.Center)+PolylineGeometry.Distance(new PolylinePoint(piece.A.X-expected.Center.X,piece.A.Y-expected.Center.Y),new PolylinePoint(a.X-actual.Center.X,a.Y-actual.Center.Y));}if(!Finite(error)||error>tolerance)throw new NotSupportedException("轮廓连接使整段线/弧超出核验长度容差。");}
/// <summary>
/// Vertex i carries Segments[i].Bulge for the span to the next vertex, with widths set to zero; the
/// unfinished polyline is disposed if adding a vertex throws.
/// </summary>
internal static Polyline Polyline(PolylineSnapshot snapshot){var result=new Polyline{Closed=snapshot.Closed};try{for(var i=0;i<snapshot.Vertices.Count;i++)result.AddVertexAt(i,new Point2d(snapshot.Vertices[i].X,snapshot.Vertices[i].Y),snapshot.Segments[i].Bulge,0,0);return result;}catch{result.Dispose();throw;}}
/// <summary>
/// Exactly one non-null region must come from the single ring; a clone is returned so that every
/// region made by CreateFromCurves can be disposed here, leaving the caller owning the clone.
/// </summary>
internal static Region CreateRegion(PolylineSnapshot snapshot){using var curve=Polyline(snapshot);using var curves=new DBObjectCollection{curve};using var regions=Region.CreateFromCurves(curves);try{if(regions.Count!=1||regions[0] is not Region region||region.IsNull)throw new NotSupportedException("单环不能建立唯一有效面域。");return (Region)region.Clone();}finally{foreach(DBObject item in regions)item.Dispose();}}
/// <summary>
/// Keeps vertex 0 first and walks the rest backwards; each new segment takes the negated bulge of
/// the original segment that ended at that vertex. For three vertices the order becomes 0, 2, 1
/// with bulges -b2, -b1, -b0.
/// </summary>
private static PolylineSnapshot Reverse(PolylineSnapshot value){var vertices=new List<PolylinePoint>();var segments=new List<PolylineSegment>();var count=value.Vertices.Count;for(var i=0;i<count;i++){var index=(count-i)%count;vertices.Add(value.Vertices[index]);segments.Add(new(-value.Segments[(index+count-1)%count].Bulge,0,0));}return new(vertices,segments,true);}
/// <summary>
/// Reverse swaps the ends and negates the bulge so the same arc is traced the other way; ReadLoops
/// uses it when a chained piece matches by its end point.
/// </summary>
private sealed record Piece(PolylinePoint A,PolylinePoint B,double Bulge){internal Piece Reverse()=>new(B,A,-Bulge);}
}
