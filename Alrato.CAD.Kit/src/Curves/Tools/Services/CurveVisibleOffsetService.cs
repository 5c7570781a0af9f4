/*
 * Turns a set of planar source curves into stacked offset copies of only their visible parts, in
 * two phases that share a CurveVisibleOffsetPreview. Analyze maps every source into the plane of
 * the first source and reduces each one to line and arc pieces. It then cuts those pieces at
 * mutual intersections, keeps the pieces that a viewpoint can see by ray sampling, and joins them
 * into polylines. Each polyline is offset at every cumulative distance toward or away from its
 * nearest viewpoint. Apply later re-checks the recorded inputs and states, appends the planned
 * curves, optionally erases the sources, and commits only if every check passes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Runtime;
using static Alrato.CAD.Kit.Curves.Tools.Services.CurveToolsService;
using Intersect = Autodesk.AutoCAD.DatabaseServices.Intersect;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

public sealed class CurveVisibleOffsetService
{
   /// <summary>
   /// Hard caps on work size: source and fragment count, output count, and the number of ray
   /// samples per fragment in Visible.
   /// </summary>
   private const int MaximumFragments = 2_000, MaximumOutputs = 10_000,
      VisibilitySamples = 9;
   internal const int MaximumViews = 20, MaximumLevels = 100;
   private const short ByLayerColorIndex = 256;
   /// <summary>
   /// Used only as a relative factor: multiplied by a coordinate magnitude of at least 1 and capped
   /// by the caller's tolerance, it gives the near-zero thresholds for plane and endpoint tests.
   /// </summary>
   private const double Roundoff = 2.842170943040401e-14;

   /// <summary>
   /// One directed line or arc segment in polyline form, with bulge 0 for a line; Reverse swaps the
   /// ends and negates the bulge because walking an arc backwards reverses its turning sense.
   /// </summary>
   private sealed record Edge(Point3d A,Point3d B,double Bulge)
   { internal Edge Reverse() => new(B,A,-Bulge); }

   /// <summary>
   /// Requires a curve already mapped into plane coordinates to have extents with Z essentially
   /// zero; it rejects rather than flattens.
   /// </summary>
   private static void CheckLocal(Curve c,double tolerance)
   {
      Extents3d e=c.GeometricExtents;
      double scale=Math.Max(1.0,Math.Max(e.MinPoint.GetAsVector().Length,
         e.MaxPoint.GetAsVector().Length));
      // For extents reaching 1000 units, eps is min(tolerance, 1000·Roundoff), so only a
      // numerically tiny Z drift passes, whatever tolerance is given.
      double eps=Math.Min(tolerance,Roundoff*scale);
      if(Math.Abs(e.MinPoint.Z)>eps||Math.Abs(e.MaxPoint.Z)>eps)
         throw new NotSupportedException("来源不在共同平面；不隐含压平。");
   }

   /// <summary>
   /// Recursively reduces a curve to cloned Line and Arc objects appended to result; polylines are
   /// exploded, circles are halved, and any other type throws.
   /// </summary>
   private static void Expand(Curve c,List<Curve> result,CancellationToken token)
   {
      token.ThrowIfCancellationRequested();
      // Checked on every call, including the one for a polyline container, so a polyline is
      // rejected once 2000 pieces are already collected before its own pieces are added.
      if(result.Count>=MaximumFragments)
         throw new NotSupportedException(
            "可视偏移原始线/弧超过2000段，请缩小范围或调整弦高。");
      if(c is Polyline p)
      {
         using DBObjectCollection exploded=new();
         try
         {
            p.Explode(exploded);
            foreach(DBObject o in exploded)
            {
               if(o is not Curve curve)
                  throw new NotSupportedException("多段线分解返回非曲线。");
               Expand(curve,result,token);
            }
         }
         finally
         {
            foreach(DBObject o in exploded) o.Dispose();
         }
      }
      else if(c is Circle circle)
      {
         // Splitting at the start and half-way parameters yields two half-circle arcs, so no piece
         // is a full circle and its bulge tan(angle/4) stays finite.
         DoubleCollection split=new([circle.StartParam,
            (circle.StartParam+circle.EndParam)/2]);
         using DBObjectCollection halves=circle.GetSplitCurves(split);
         try
         {
            foreach(DBObject o in halves)
            {
               if(o is not Arc arc)
                  throw new NotSupportedException("圆分段没有返回原生弧。");
               Expand(arc,result,token);
            }
         }
         finally
         {
            foreach(DBObject o in halves) o.Dispose();
         }
      }
      else if(c is not Line and not Arc)
         throw new NotSupportedException("可视偏移仅使用直线/圆弧碎段。");
      else result.Add((Curve)c.Clone());
   }

   /// <summary>
   /// Cuts each line or arc at every point where it meets another input and returns cloned
   /// fragments; the caller owns them, and on any failure the fragments built so far are disposed.
   /// </summary>
   private static List<Curve> Split(List<Curve> input,double tolerance,
      CancellationToken token)
   {
      SortedSet<double>[] cuts=input.Select(_=>new SortedSet<double>()).ToArray();
      List<Curve> result=[];
      try
      {
         for(int i=0;i<input.Count;i++)
         {
            for(int j=i+1;j<input.Count;j++)
            {
               token.ThrowIfCancellationRequested();
               using Curve3d a=input[i].GetGeCurve();
               using Curve3d b=input[j].GetGeCurve();
               using CurveCurveIntersector3d overlap=new(a,b,Vector3d.ZAxis);
               // Coincident stretches between two inputs are refused outright, because later
               // visibility and joining assume that each stretch of edge belongs to one fragment.
               if(overlap.OverlapCount()!=0)
                  throw new NotSupportedException(
                     "来源有重合区间，请先明确去重，不猜测重复边的归属。");
               using Point3dCollection hits=new();
               input[i].IntersectWith(input[j],Intersect.OnBothOperands,hits,
                  IntPtr.Zero,IntPtr.Zero);
               foreach(Point3d p in hits)
               {
                  // Each intersection is recorded on both curves so that both are split at the
                  // same place.
                  Cut(i,p); Cut(j,p);
               }
            }
         }
         for(int i=0;i<input.Count;i++)
         {
            token.ThrowIfCancellationRequested();
            // A curve with no interior cuts passes through whole as a clone.
            if(cuts[i].Count==0) result.Add((Curve)input[i].Clone());
            else
            {
               DoubleCollection points=new(cuts[i].ToArray());
               using DBObjectCollection parts=input[i].GetSplitCurves(points);
               try
               {
                  foreach(DBObject o in parts)
                  {
                     token.ThrowIfCancellationRequested();
                     if(o is not Line and not Arc)
                        throw new NotSupportedException("原生分段结果类型不明确。");
                     Curve fragment=(Curve)o;
                     double rawLength=fragment.GetDistanceAtParameter(fragment.EndParam)-
                        fragment.GetDistanceAtParameter(fragment.StartParam);
                     // A fragment no longer than the tolerance would be indistinguishable from a
                     // point in later checks, so the whole run fails instead of dropping it.
                     if(!Finite(rawLength)||rawLength<=tolerance)
                        throw new NotSupportedException("求交产生接近核验容差的碎段，请检查窄缝或减小容差。");
                     if(result.Count>=MaximumFragments)
                        throw new NotSupportedException("求交碎段超过2000段，请缩小范围。");
                     result.Add((Curve)fragment.Clone());
                  }
               }
               finally
               {
                  foreach(DBObject o in parts) o.Dispose();
               }
            }
         }
         if(result.Count>MaximumFragments)
            throw new NotSupportedException("求交碎段超过2000段，请缩小范围。");
         return result;
      }
      catch
      {
         foreach(Curve c in result) c.Dispose();
         throw;
      }

      // Turns an intersection point into a split parameter on input[index], ignoring contacts that
      // sit exactly at an end.
      void Cut(int index,Point3d point)
      {
         Curve c=input[index];
         Point3d closest=c.GetClosestPointTo(point,false);
         if(closest.DistanceTo(point)>tolerance)
            throw new NotSupportedException("原生交点离开来源曲线。");
         double parameter=c.GetParameterAtPoint(closest);
         double start=c.GetDistanceAtParameter(c.StartParam);
         double distance=c.GetDistanceAtParameter(parameter)-start;
         double total=c.GetDistanceAtParameter(c.EndParam)-start;
         // Example: tolerance 0.001 on a curve 100 long gives tiny = min(0.001, 100·Roundoff); a
         // shared endpoint at distance 0 returns without a cut, but a hit 0.0005 from an end
         // throws.
         if(distance<=tolerance||total-distance<=tolerance)
         {
            double tiny=Math.Min(tolerance,Roundoff*Math.Max(1.0,total));
            if(Math.Min(distance,total-distance)>tiny)
               throw new NotSupportedException(
                  "交点距端点小于核验容差，请减小容差；不静默删除短碎段。");
            return;
         }
         // The SortedSet drops repeated parameters from several hits and keeps cuts ascending,
         // which GetSplitCurves requires.
         cuts[index].Add(parameter);
      }
   }

   /// <summary>
   /// Reports a fragment as visible from view if at least one of its sample points is reached by an
   /// unobstructed straight ray.
   /// </summary>
   private static bool Visible(Curve fragment,Point3d view,IReadOnlyList<Curve> all,
      double tolerance,CancellationToken token)
   {
      double start=fragment.GetDistanceAtParameter(fragment.StartParam);
      double range=fragment.GetDistanceAtParameter(fragment.EndParam)-start;
      for(int sample=1;sample<=VisibilitySamples;sample++)
      {
         token.ThrowIfCancellationRequested();
         // Samples sit at 1/10 through 9/10 of the fragment length, so the fragment's ends, which
         // are shared with neighbours, are never tested.
         Point3d p=fragment.GetPointAtDist(start+range*sample/10);
         double distance=p.DistanceTo(view);
         using Line ray=new(view,p);
         bool blocked=false;
         foreach(Curve other in all)
         {
            token.ThrowIfCancellationRequested();
            using Point3dCollection hits=new();
            ray.IntersectWith(other,Intersect.OnBothOperands,hits,IntPtr.Zero,
               IntPtr.Zero);
            // Any crossing nearer to the view than the sample point, less the tolerance, blocks
            // it; the fragment is itself in all, so an arc that bulges across its own ray blocks
            // itself.
            if(hits.Cast<Point3d>().Any(h=>h.DistanceTo(view)<distance-tolerance))
            { blocked=true; break; }
            using Curve3d a=((Curve)ray).GetGeCurve();
            using Curve3d b=other.GetGeCurve();
            using CurveCurveIntersector3d overlap=new(a,b,Vector3d.ZAxis);
            // A ray running along another curve is also treated as blocked.
            if(overlap.OverlapCount()!=0){blocked=true;break;}
         }
         // One clear sample is enough; false comes only when all nine are blocked.
         if(!blocked) return true;
      }
      return false;
   }

   /// <summary>
   /// Chains visible fragments that share endpoints within eps into 2D polylines, then checks each
   /// rebuilt segment against its source edge.
   /// </summary>
   private static List<Polyline> JoinVisible(IReadOnlyList<Curve> visible,
      double tolerance,CancellationToken token)
   {
      Edge[] edges=visible.Select(c =>
      {
         Point3d a=c.StartPoint,b=c.EndPoint;
         // Bulge is tan(included angle / 4), signed by the arc normal; a quarter arc gives about
         // 0.4142 and a half circle gives 1.
         return new Edge(a,b,c is Arc arc
            ? Math.Tan(arc.TotalAngle/4)*(arc.Normal.Z>0?1:-1) : 0.0);
      }).ToArray();
      double scale=Math.Max(1.0,edges.SelectMany(e =>
         new[]{e.A.GetAsVector().Length,e.B.GetAsVector().Length}).Max());
      // Endpoint matching uses a near-roundoff threshold rather than the tolerance, so only
      // endpoints that coincide numerically are joined.
      double eps=Math.Min(tolerance,Roundoff*scale);
      // links[i,0] and links[i,1] list every edge end touching edge i at A and at B; the bool
      // tells whether that neighbour is touched at its B end.
      var links=new List<(int Edge,bool UseB)>[edges.Length,2];
      for(int i=0;i<edges.Length;i++)
      for(int side=0;side<2;side++)
      {
         token.ThrowIfCancellationRequested();
         Point3d p=side==0?edges[i].A:edges[i].B;
         List<(int,bool)> matches=[];
         for(int j=0;j<edges.Length;j++) if(j!=i)
         {
            if(p.DistanceTo(edges[j].A)<=eps) matches.Add((j,false));
            if(p.DistanceTo(edges[j].B)<=eps) matches.Add((j,true));
         }
         links[i,side]=matches;
      }
      HashSet<int> remaining=[.. Enumerable.Range(0,edges.Length)];
      List<Polyline> result=[];
      try
      {
         while(remaining.Count!=0)
         {
            token.ThrowIfCancellationRequested();
            // Walks start from an edge with a free or branching end if one exists, so open chains
            // are traversed from an end; otherwise the lowest remaining index starts a loop.
            int start=remaining.OrderBy(i=>i).FirstOrDefault(i =>
               links[i,0].Count!=1||links[i,1].Count!=1);
            if(!remaining.Contains(start)) start=remaining.Min();
            // When only the A end has a single neighbour, the B end is the free one, so the first
            // edge is walked reversed to begin the chain there.
            bool reverse=links[start,0].Count==1&&links[start,1].Count!=1;
            int current=start;
            List<Edge> path=[];
            while(remaining.Remove(current))
            {
               token.ThrowIfCancellationRequested();
               path.Add(reverse?edges[current].Reverse():edges[current]);
               // The exit end is B for an edge walked forward and A for a reversed one.
               var next=links[current,reverse?0:1];
               // A branch, a dead end, or an already used edge ends the chain, so each edge
               // appears in exactly one polyline.
               if(next.Count!=1||!remaining.Contains(next[0].Edge)) break;
               current=next[0].Edge; reverse=next[0].UseB;
            }
            // A chain is closed only when it has more than one edge and its last end returns to
            // its first start.
            bool closed=path.Count>1&&path[0].A.DistanceTo(path[^1].B)<=eps;
            Polyline chain=new(){Closed=closed};
            try
            {
               for(int i=0;i<path.Count;i++) chain.AddVertexAt(chain.NumberOfVertices,
                  new(path[i].A.X,path[i].A.Y),path[i].Bulge,0,0);
               // An open chain needs a final vertex for the last edge end; its bulge is zero
               // because it starts no segment.
               if(!closed) chain.AddVertexAt(chain.NumberOfVertices,
                  new(path[^1].B.X,path[^1].B.Y),0,0,0);
               for(int i=0;i<path.Count;i++)
               {
                  var edge=path[i];
                  // The modulo makes the last segment of a closed polyline end back at vertex 0.
                  Point2d a=chain.GetPoint2dAt(i),b=chain.GetPoint2dAt(
                     (i+1)%chain.NumberOfVertices);
                  PolylinePoint ca=new(a.X,a.Y),cb=new(b.X,b.Y),
                     ea=new(edge.A.X,edge.A.Y),
                     eb=new(edge.B.X,edge.B.Y);
                  double endpointError=Math.Max(
                     PolylineGeometry.Distance(ca,ea),
                     PolylineGeometry.Distance(cb,eb));
                  // For arcs, matching ends alone would not catch a different curve, so the check
                  // sums the distance between the two centres and the difference between their
                  // start radius vectors.
                  if(edge.Bulge!=0)
                  {
                     var g=new PolylineArcGeometry(ea,eb,edge.Bulge);
                     var generated=new PolylineArcGeometry(ca,cb,edge.Bulge);
                     endpointError=
                        PolylineGeometry.Distance(g.Center,generated.Center)+
                        PolylineGeometry.Distance(
                           new(ea.X-g.Center.X,ea.Y-g.Center.Y),
                           new(ca.X-generated.Center.X,ca.Y-generated.Center.Y));
                  }
                  if(!Finite(endpointError)||endpointError>tolerance)
                     throw new NotSupportedException(
                        "可见链连接会超出完整线/弧的核验容差；不补缝。");
               }
               result.Add(chain);
            }
            catch
            {
               chain.Dispose(); throw;
            }
         }
         return result;
      }
      catch
      {
         foreach(Polyline chain in result) chain.Dispose(); throw;
      }
   }

   /// <summary>
   /// Picks the offset direction for a chain from the nearest viewpoint and returns the negated
   /// side sign; viewIndex receives that viewpoint's index.
   /// </summary>
   private static double Side(Polyline chain,Point3d[] views,double tolerance,
      out int viewIndex)
   {
      var item=views.Select((v,i) =>
      {
         Point3d p=chain.GetClosestPointTo(v,false);
         Vector3d d=chain.GetFirstDerivative(p);
         // The Z of tangent × (view − closest point) is positive when the view lies to the left of
         // the chain direction and negative when it lies to the right.
         double value=d.CrossProduct(v-p).Z;
         return(Index:i,Distance:p.DistanceTo(v),Value:value,
            Epsilon:tolerance*d.Length);
      }).OrderBy(v=>v.Distance).ToArray();
      var first=item[0];
      // The epsilon scales with the derivative length, because the cross product grows with the
      // tangent's magnitude.
      if(Math.Abs(first.Value)<=first.Epsilon)
         throw new NotSupportedException("最近视点位于可见链切线方向，无法确定偏移侧。");
      int sign=Math.Sign(first.Value);
      // Viewpoints tied with the nearest one within tolerance must agree on the side, or the
      // choice would depend on sort order.
      if(item.Any(v=>v.Distance-first.Distance<=tolerance&&
         Math.Abs(v.Value)>v.Epsilon&&Math.Sign(v.Value)!=sign))
         throw new NotSupportedException("等近视点给出相反偏移方向，请分开操作或保留单侧视点。");
      viewIndex=first.Index;
      return -sign;
   }

   /// <summary>
   /// Builds an uncommitted preview of all offset results; nothing is written, and the transaction
   /// is never committed, so disposing it aborts it.
   /// </summary>
   public CurveVisibleOffsetPreview Analyze(Database db,
      IEnumerable<ObjectId> sourceIds,IEnumerable<Point3d> viewpoints,
      IEnumerable<double> increments,Vector3d normal,double chordHeight,
      double verificationTolerance,ObjectId outputLayer=default,
      bool towardView=true,bool deleteSources=false,
      CancellationToken token=default)
   {
      ValidateDatabase(db);
      if(sourceIds==null||viewpoints==null||increments==null)
         throw new ArgumentNullException("来源、视点和增量不能为空。");
      ObjectId[] ids=sourceIds.Distinct().ToArray();
      Point3d[] views=viewpoints.Distinct().ToArray();
      double[] values=increments.ToArray();
      if(ids.Length==0||ids.Length>MaximumFragments||views.Length==0||
         views.Length>MaximumViews||values.Length==0||
         values.Length>MaximumLevels||values.Any(d=>!Finite(d)||d<=0)||
         !Finite(chordHeight)||chordHeight<=0||
         !Finite(verificationTolerance)||verificationTolerance<=0||
         !Finite(normal.Length)||normal.Length==0)
         throw new ArgumentException(
            "需要有效来源、1—20个视点、1—100级正距离增量、正弦高/核验容差和有限非零法向。");
      // Increments become cumulative distances: 5, 5, 10 gives levels 5, 10, 20, and each level is
      // offset from the same chain.
      List<double> levels=[];
      double distance=0;
      foreach(double value in values)
      {
         double next=distance+value;
         // Catches overflow to infinity and increments too small to change the running sum, such
         // as 1e-20 added to 1e6.
         if(!Finite(next)||next<=distance)
            throw new ArgumentException("累加距离溢出或增量小到不能表达。");
         levels.Add(distance=next);
      }

      normal=normal.GetNormal();
      using Transaction transaction=db.TransactionManager.StartTransaction();
      LayerTableRecord layer=default;
      // A null outputLayer falls back to the current layer; either way it must be live, in this
      // database, a layer record, and unlocked.
      ObjectId targetLayer=!outputLayer.IsNull?outputLayer:db.Clayer;
      if(!targetLayer.IsValid||targetLayer.IsErased||
         targetLayer.Database?.UnmanagedObject!=db.UnmanagedObject||
         (transaction.GetObject(targetLayer,OpenMode.ForRead) is not
         LayerTableRecord layerRecord)||(layer=layerRecord).IsLocked)
         throw new ArgumentException("输出层无效、锁定或属于其他图纸。");
      CurveVisibleOffsetPreview preview=new(db,ids,deleteSources,layer.Name);
      List<Curve> local=[],fragments=[];
      List<Polyline> chains=[];
      try
      {
         preview.Inputs.Add(layer,transaction,token,false);
         Matrix3d toPlane=default;
         for(int i=0;i<ids.Length;i++)
         {
            token.ThrowIfCancellationRequested();
            Curve source=ReadCurve(db,ids[i],transaction,false);
            preview.Inputs.Add(source,transaction,token,true);
            LayerTableRecord sourceLayer=(LayerTableRecord)
               transaction.GetObject(source.LayerId,OpenMode.ForRead);
            // Sources that are hidden or on off or frozen layers are refused rather than treated
            // as blockers or skipped.
            if(!(source.Visible&&!sourceLayer.IsOff)||sourceLayer.IsFrozen)
               throw new NotSupportedException("来源不可见或位于关闭/冻结图层，请先明确可见范围。");
            // The plane passes through the first source's start point with the given normal; later
            // sources and the viewpoints must lie on it, or CheckLocal and the view check throw.
            if(i==0)
            {
               using Plane plane=new(source.StartPoint,normal);
               toPlane=Matrix3d.WorldToPlane(plane);
            }
            // Only when sources will be erased, any source with an extension dictionary, xdata or
            // persistent reactors is refused, because that data is not carried to the results.
            if(deleteSources)
            {
               using var xdata=source.XData;
               using var reactors=source.GetPersistentReactorIds();
               if(!source.ExtensionDictionary.IsNull||
                  (xdata!=null&&xdata.AsArray().Length!=0)||reactors.Count!=0)
                  throw new NotSupportedException(
                     "复合偏移不合并来源元数据；带数据/关联的来源只能Keep。");
            }
            if(source is Polyline width&&width.HasWidth)
               preview.Messages.Add("带宽多段线按中心线筛选/偏移；新结果宽度为0，不构造宽度包络。");
            Curve copy=(Curve)source.Clone();
            try
            {
               copy.TransformBy(toPlane);
               CheckLocal(copy,verificationTolerance);
               // Ellipses and splines are replaced by a chord-height polyline before expansion, so
               // every fragment is a line or an arc.
               if(copy is Ellipse or Spline)
               {
                  using Polyline tessellated=Tessellate(copy,chordHeight,token);
                  Expand(tessellated,local,token);
                  preview.Messages.Add("样条/椭圆按显式弦高离散；直线与圆弧保持原生几何。");
               }
               else Expand(copy,local,token);
            }
            finally { copy.Dispose(); }
         }
         // Viewpoints go through the same plane mapping and must end with Z at essentially zero.
         Point3d[] localViews=views.Select(p=>p.TransformBy(toPlane)).ToArray();
         foreach(Point3d p in localViews)
            if(!(Finite(p.X)&&Finite(p.Y)&&Finite(p.Z))||
               Math.Abs(p.Z)>Math.Min(verificationTolerance,
                  Roundoff*Math.Max(1,p.GetAsVector().Length)))
               throw new ArgumentException("视点必须位于来源共同平面；不隐含投影。");
         fragments=Split(local,verificationTolerance,token);
         preview.FragmentCount=fragments.Count;
         // A viewpoint lying on or within tolerance of a fragment would make the ray tests and
         // side choice ambiguous.
         foreach(Point3d p in localViews)
            if(fragments.Any(c=>c.GetClosestPointTo(p,false).DistanceTo(p)<=
               verificationTolerance))
               throw new ArgumentException("视点在来源上或过近，请选择明确侧向视点。");
         // A fragment is kept if any viewpoint sees it.
         List<Curve> visible=fragments.Where(c=>localViews.Any(
            v=>Visible(c,v,fragments,verificationTolerance,token))).ToList();
         preview.VisibleCount=visible.Count;
         if(visible.Count==0)
            throw new NotSupportedException("九点采样没有可见碎段。");
         chains=JoinVisible(visible,verificationTolerance,token);
         preview.ChainCount=chains.Count;
         for(int i=0;i<chains.Count;i++)
         {
            Polyline chain=chains[i];
            // Flipping the side when towardView is false offsets away from the nearest viewpoint
            // instead.
            double side=Side(chain,localViews,verificationTolerance,out int view)*
               (towardView?1:-1);
            preview.Messages.Add(
               $"可见链{i+1}按最近视点{view+1}的{(towardView?"朝向":"背离")}侧偏移；累加距离 {string.Join(", ",levels.Select(d=>d.ToString("G17",CultureInfo.InvariantCulture)))}。");
            foreach(double level in levels)
            {
               token.ThrowIfCancellationRequested();
               using DBObjectCollection offsets=((Curve)chain).GetOffsetCurves(side*level);
               if(offsets.Count==0)
                  throw new NotSupportedException("某级偏移退化或无结果；整批拒绝。");
               try
               {
                  foreach(DBObject o in offsets)
                  {
                     token.ThrowIfCancellationRequested();
                     if(o is not Curve curve)
                        throw new NotSupportedException("原生偏移返回非曲线。");
                     double length=curve.GetDistanceAtParameter(curve.EndParam)-
                        curve.GetDistanceAtParameter(curve.StartParam);
                     if(!Finite(length)||length<=0)
                        throw new NotSupportedException("原生偏移产生退化曲线。");
                     // The cap counts outputs across all chains and levels.
                     if(preview.Outputs.Count>=MaximumOutputs)
                        throw new NotSupportedException("结果超过一万个，请减少范围或级数。");
                     Curve output=(Curve)curve.Clone();
                     try
                     {
                        // Offsets are computed in plane coordinates and mapped back with the
                        // inverse matrix before their properties are set to the target layer and
                        // ByLayer values.
                        output.TransformBy(toPlane.Inverse());
                        output.SetDatabaseDefaults(db);
                        output.LayerId=targetLayer;
                        output.ColorIndex=ByLayerColorIndex;
                        output.LinetypeId=db.ByLayerLinetype;
                        output.LinetypeScale=1;
                        output.LineWeight=LineWeight.ByLayer;
                        preview.Outputs.Add(new(output,StoredStateFiler.Read(output),
                           CurveContourService.Shape(output)));
                     }
                     catch
                     {
                        output.Dispose(); throw;
                     }
                  }
               }
               finally
               {
                  foreach(DBObject o in offsets) o.Dispose();
               }
            }
         }
         preview.Messages.Add(
            "可见性沿用Orlin九点射线采样，不是连续可见区间的解析保证；每级从同一可见链偏移。来源属性/元数据不合并，新结果为目标层ByLayer零宽中心线。");
         // Inputs are validated once more after all work, before the preview is handed back.
         preview.Inputs.Validate(db,transaction,token,null,null,false);
         return preview;
      }
      catch
      {
         // The preview owns the output clones, so on any failure it is disposed and no partial
         // preview escapes.
         preview.Dispose();
         throw;
      }
      finally
      {
         // Temporary pieces are always disposed; only the output clones in the preview survive.
         foreach(Curve c in local) c.Dispose();
         foreach(Curve c in fragments) c.Dispose();
         foreach(Polyline c in chains) c.Dispose();
      }
   }

   /// <summary>
   /// Writes a preview's planned curves to the current space in one transaction; any exception
   /// before Commit leaves the transaction uncommitted, so disposing it rolls back the whole batch.
   /// </summary>
   public ReadOnlyCollection<ObjectId> Apply(Database db,
      CurveVisibleOffsetPreview preview,CancellationToken token=default)
   {
      ValidateDatabase(db);
      if(preview==null) throw new ArgumentNullException(nameof(preview));
      if(preview.Disposed) throw new ObjectDisposedException(nameof(preview));
      // Undo recording is required so that the committed batch can be undone.
      if(!db.UndoRecording)
         throw new InvalidOperationException("数据库须启用撤销记录。");
      using Transaction transaction=db.TransactionManager.StartTransaction();
      preview.Inputs.Validate(db,transaction,token,null,null,false);
      BlockTableRecord current=(BlockTableRecord)transaction.GetObject(
         db.CurrentSpaceId,OpenMode.ForWrite);
      List<ObjectId> result=[];
      Dictionary<ObjectId,string> resultStates=[];
      foreach(var output in preview.Outputs)
      {
         token.ThrowIfCancellationRequested();
         // Inputs are re-validated before every append, so a change made during the batch stops it
         // at once.
         preview.Inputs.Validate(db,transaction,token,null,null,false);
         // The stored state of each planned curve must equal what Analyze recorded.
         if(StoredStateFiler.Read(output.Geometry)!=output.State)
            throw new InvalidOperationException("临时偏移计划已变化。");
         using Curve clone=(Curve)output.Geometry.Clone();
         current.AppendEntity(clone);
         transaction.AddNewlyCreatedDBObject(clone,true);
         // The shape is compared after the curve is added to the database, so a change caused by
         // adding it is caught.
         if(CurveContourService.Shape(clone)!=output.Shape)
            throw new InvalidOperationException("偏移结果与计划不符；整批回滚。");
         result.Add(clone.ObjectId);
         resultStates.Add(clone.ObjectId,StoredStateFiler.Read(clone));
      }
      preview.Inputs.Validate(db,transaction,token,null,null,false);
      HashSet<ObjectId> erased=[];
      // Each erase is followed by validation that already knows the ids erased so far.
      if(preview.DeleteSources)
         foreach(ObjectId id in preview.Sources)
         {
            token.ThrowIfCancellationRequested();
            Entity source=(Entity)transaction.GetObject(id,OpenMode.ForWrite);
            preview.Inputs.Validate(db,transaction,token,erased,null,false);
            source.Erase();
            erased.Add(id);
         }
      preview.Inputs.Validate(db,transaction,token,erased,null,true);
      // Every source must be erased exactly when it is in the erased set, and kept otherwise.
      foreach(ObjectId id in preview.Sources)
         if(transaction.GetObject(id,OpenMode.ForRead,true).IsErased!=
            erased.Contains(id))
            throw new InvalidOperationException(
               "来源删除状态与授权不符；整批回滚。");
      // Earlier results are reread to ensure that later appends or erasures did not change them.
      foreach(KeyValuePair<ObjectId,string> state in resultStates)
      {
         token.ThrowIfCancellationRequested();
         if(state.Key.IsErased||StoredStateFiler.Read(
            transaction.GetObject(state.Key,OpenMode.ForRead))!=state.Value)
            throw new InvalidOperationException(
               "后续写入改动了先前偏移结果；整批回滚。");
      }
      token.ThrowIfCancellationRequested();
      transaction.Commit();
      Debug.WriteLine(
         $"[FsCadVisibleOffset] Stage=Commit; Fragments={preview.FragmentCount}; " +
         $"Visible={preview.VisibleCount}; Chains={preview.ChainCount}; " +
         $"Outputs={result.Count}; Delete={preview.DeleteSources}");
      return result.AsReadOnly();
   }

   /// <summary>
   /// True only for a value that is neither NaN nor infinite; every size, length and distance check
   /// relies on it.
   /// </summary>
   private static bool Finite(double value)=>
      !double.IsNaN(value)&&!double.IsInfinity(value);
}
