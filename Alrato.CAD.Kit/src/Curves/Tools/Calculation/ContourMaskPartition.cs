/*
 * Two static calculators for plane contours and curve distances. ContourMaskPartition sweeps
 * closed straight-edged rings across every vertex X and cuts the filled area into trapezoids or
 * triangles, checking each piece with PolylineAuditCalculator. CurveStationCalculator works on
 * distances from 0 to a length: equal divisions, spaced stations from an origin, copies from an
 * anchor toward an end, and the ranges left between cut points. Its methods share one relative
 * rounding tolerance, a limit of 100000 items and the same input checks. On closed curves,
 * distance length is the same point as 0.
 */
namespace Alrato.CAD.Kit.Curves.Tools.Calculation {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
    using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
    using Alrato.CAD.Kit.Curves.Tools.Models;
internal static class ContourMaskPartition
{ private const int MaximumPieces=100000;
 internal static List<PolylineSnapshot> Partition(IReadOnlyList<PolylineSnapshot> rings,CancellationToken token)
 { var edges=new List<Edge>(); var xs=new HashSet<double>();
   // Every ring must be closed, contain no arc segments (Bulge 0) and pass the audit; otherwise
   // nothing is partitioned.
   foreach(var ring in rings){ token.ThrowIfCancellationRequested(); if(!ring.Closed||ring.Segments.Any(s=>s.Bulge!=0)||!PolylineAuditCalculator.Analyze(ring,token).IsValid) throw new ArgumentException("遮罩分片需要有效封闭直线环。");
    // Each vertex X becomes a strip boundary. Vertical edges are left out because they never cross
    // the inside of a strip.
    for(int i=0;i<ring.Vertices.Count;i++){var a=ring.Vertices[i];var b=ring.Vertices[(i+1)%ring.Vertices.Count]; xs.Add(a.X); if(a.X!=b.X) edges.Add(new(edges.Count,a,b));}}
   var starting=edges.GroupBy(e=>e.MinimumX).ToDictionary(g=>g.Key,g=>g.ToArray()); var stopping=edges.GroupBy(e=>e.MaximumX).ToDictionary(g=>g.Key,g=>g.ToArray());
   var values=xs.OrderBy(v=>v).ToArray(); var active=new HashSet<Edge>(); var pieces=new List<PolylineSnapshot>();
   for(int level=0;level+1<values.Length;level++){token.ThrowIfCancellationRequested(); var left=values[level]; var right=values[level+1];
    // Edges ending at left are removed before edges starting at left are added. After this step
    // the active set holds exactly the edges that span the strip from left to right.
    if(stopping.TryGetValue(left,out var removed)) foreach(var edge in removed) active.Remove(edge); if(starting.TryGetValue(left,out var entering)) foreach(var edge in entering) active.Add(edge);
    // Crossings are sorted by the exact sum Left+Right, which is twice the height at the strip's
    // middle. This keeps the order free of rounding.
    var crossings=active.Select(e=>new Crossing(e,e.Y(left),e.Y(right))).ToArray(); Array.Sort(crossings,(a,b)=>(a.TwiceMiddle-b.TwiceMiddle).Sign);
    // Inside and outside alternate along a vertical line, so an odd count means the rings do not
    // enclose a consistent area.
    if(crossings.Length%2!=0) throw new ArithmeticException("平面分片交点数不是偶数，环拓扑不能证明。");
    // Neighbouring crossings must keep their order at both strip sides and differ at the middle.
    // Otherwise two edges cross or touch inside the strip.
    for(int i=1;i<crossings.Length;i++) if(crossings[i-1].Left>crossings[i].Left || crossings[i-1].Right>crossings[i].Right || (crossings[i-1].TwiceMiddle-crossings[i].TwiceMiddle).Sign==0) throw new ArithmeticException("分片边的顺序改变或无法数值区分，请检查相交边或降低精度范围。");
    // Crossings are paired in order (0,1), (2,3)… as the bottom and top of filled intervals.
    // Repeated corners are dropped, so for example low.Right equal to high.Right turns the four
    // corners into a triangle.
    for(int i=0;i<crossings.Length;i+=2){token.ThrowIfCancellationRequested(); var low=crossings[i];var high=crossings[i+1]; var points=new List<PolylinePoint>(); foreach(var p in new[]{new PolylinePoint(left,low.Left),new PolylinePoint(right,low.Right),new PolylinePoint(right,high.Right),new PolylinePoint(left,high.Left)}) if(points.Count==0||points[^1]!=p)points.Add(p); if(points.Count>1&&points[0]==points[^1])points.RemoveAt(points.Count-1);
     if(points.Count<3) throw new ArithmeticException("遮罩分片退化。"); var candidate=new PolylineSnapshot(points,true); if(!PolylineAuditCalculator.Analyze(candidate,token).IsValid) throw new ArithmeticException("遮罩分片不是有效简单多边形。"); pieces.Add(candidate);
     if(pieces.Count>MaximumPieces) throw new NotSupportedException("保留洞口的遮罩分片超过十万项限制。");}
   }
  if(pieces.Count==0) throw new ArithmeticException("没有有效的遮罩分片。"); return pieces;}
/// <summary>
/// Y returns an endpoint's own Y when x equals that endpoint's X. This makes pieces that meet at a
/// vertex share exactly the same coordinates.
/// </summary>
private sealed record Edge(int Id,PolylinePoint A,PolylinePoint B){internal double MinimumX=>Math.Min(A.X,B.X);internal double MaximumX=>Math.Max(A.X,B.X);internal double Y(double x)=>x==A.X?A.Y:x==B.X?B.Y:A.Y+(x-A.X)/(B.X-A.X)*(B.Y-A.Y);}
private sealed record Crossing(Edge Edge,double Left,double Right){internal PolylineGeometry.BinaryNumber TwiceMiddle{get;}=PolylineGeometry.BinaryNumber.FromDouble(Left)+PolylineGeometry.BinaryNumber.FromDouble(Right);} }

public static class CurveStationCalculator
{private const int MaximumStations=100000; private const double RoundoffFactor=1.4210854715202004E-14;
 public static ReadOnlyCollection<double> EqualParts(double length,bool closed,int parts)
 {ValidateLength(length); if(parts<1||parts>=MaximumStations)throw new ArgumentOutOfRangeException(nameof(parts));
  // A closed curve leaves out the final station because length equals 0. Example: length 10, parts
  // 4 gives 0, 2.5, 5, 7.5, 10 when open, and ends at 7.5 when closed.
  return Enumerable.Range(0,closed?parts:parts+1).Select(i=>i==parts?length:length*(i/(double)parts)).ToList().AsReadOnly();}

 public static ReadOnlyCollection<double> Spacing(double length,bool closed,double spacing,double origin=0)
 {ValidateLength(length);ValidateSpacing(spacing);if(!Finite(origin)||origin<0||origin>length)throw new ArgumentOutOfRangeException(nameof(origin));
  if(closed&&origin==length) origin=0;
  // minimum and last bound the integer step counts i for which origin+i*spacing lies in
  // [0,length]. Example: length 10, spacing 3, origin 4 gives i from -1 to 2, which yields 1, 4,
  // 7, 10.
  var minimum=Math.Ceiling(-origin/spacing-RoundoffFactor*(Math.Abs(origin/spacing)+1));var maximum=(length-origin)/spacing;var last=Math.Floor(maximum+RoundoffFactor*(Math.Abs(maximum)+1));
  if(!Finite(minimum)||!Finite(last)||last-minimum+1>MaximumStations)throw new ArgumentException("布置数量超过十万限制。");
  var values=new List<double>();
  for(double i=minimum;i<=last;i++){
   double k=origin;
   // Values just outside the ends are snapped onto 0 or length. Values further out are skipped.
   if(i!=0){double delta=i*spacing;k+=delta;double tolerance=RoundoffFactor*Math.Abs(origin)+RoundoffFactor*Math.Abs(delta);if(k<-tolerance||k>length+tolerance)continue;k=k<0?0:Math.Abs(k-length)<=tolerance?length:k;}
   if(!closed||k!=length)values.Add(k);
  }
  // Snapping can produce the same value twice, so duplicates are removed.
  return values.Distinct().OrderBy(v=>v).ToList().AsReadOnly();}

 public static ReadOnlyCollection<double> Copy(double length,bool closed,double anchor,double end,double spacing)
 {ValidateLength(length);ValidateSpacing(spacing);if(!Finite(anchor)||!Finite(end)||anchor<0||anchor>length||end<0||end>length)throw new ArgumentOutOfRangeException(nameof(anchor));
  // The anchor itself is not returned, only steps toward end. Example: anchor 2, end 9, spacing 3
  // gives 5 and 8; with end 8, the second step is snapped exactly onto 8.
  var distance=Math.Abs(end-anchor);var count=distance/spacing;var floor=Math.Floor(count+RoundoffFactor*(count+1));if(!Finite(floor)||floor>MaximumStations)throw new ArgumentException("复制数量超过十万限制。");
  var result=new List<double>();var direction=Math.Sign(end-anchor);double previous=anchor;
  for(int i=1;i<=floor;i++){double step=i*spacing;if(!Finite(step))throw new ArgumentException("复制里程超出可计算范围。",nameof(spacing));double tolerance=RoundoffFactor*distance+RoundoffFactor*step;if(step-distance>tolerance)break;
   double value=Math.Abs(step-distance)<=tolerance?end:anchor+direction*step;
   // On a closed curve, the step landing on the anchor's coincident point (0 versus length) is
   // skipped. A value equal to the previous one means spacing is below the floating-point
   // resolution at that distance.
   if(closed&&((anchor==0&&value==length)||(anchor==length&&value==0)))continue;if(value==previous)throw new ArgumentException("复制间距无法区分相邻里程，请增大间距。",nameof(spacing));
   result.Add(value);previous=value;}
  return result.AsReadOnly();}

public static ReadOnlyCollection<CurveDistanceRange> BreakRanges(double length,bool closed,IEnumerable<double> intersections,double opening)
{ValidateLength(length);if(intersections==null)throw new ArgumentNullException(nameof(intersections));if(!Finite(opening)||opening<0)throw new ArgumentOutOfRangeException(nameof(opening));
 var raw=intersections.ToArray();if(raw.Length>MaximumStations||raw.Any(v=>!Finite(v)||v<0||v>length))throw new ArgumentException("交点里程无效或数量超限。");
 // On a closed curve, a cut at length is treated as a cut at 0.
 var cuts=raw.Select(v=>closed&&v==length?0:v).Distinct().OrderBy(v=>v).ToArray();
 if(cuts.Length==0)return new List<CurveDistanceRange>{new(0,length)}.AsReadOnly();
 if(opening==0){
  if(!closed){var points=new[]{0.0}.Concat(cuts.Where(v=>v>0&&v<length)).Concat(new[]{length}).ToArray();return points.Skip(1).Select((v,i)=>new CurveDistanceRange(points[i],v)).ToList().AsReadOnly();}
  // Each range on a closed curve runs to the next cut. The last range wraps past length to the
  // first cut plus length.
  return cuts.Select((v,i)=>new CurveDistanceRange(v,i+1<cuts.Length?cuts[i+1]:cuts[0]+length)).ToList().AsReadOnly();
 }
 if(closed&&opening>=length)return new List<CurveDistanceRange>().AsReadOnly();
 var expanded=new List<CurveDistanceRange>();var half=opening/2;
 foreach(var cut in cuts){var lower=cut-half;var upper=cut+half;double tolerance=RoundoffFactor*length+RoundoffFactor*opening;if(Math.Abs(lower)<=tolerance)lower=0;if(Math.Abs(upper-length)<=tolerance)upper=length;
  // Each cut claims a window of half the opening on either side. On a closed curve, a window that
  // overflows an end also covers the wrapped part at the other end.
  if(closed&&lower<0)expanded.Add(new(lower+length,length));if(closed&&upper>length)expanded.Add(new(0,upper-length));expanded.Add(new(Math.Max(0,lower),Math.Min(length,upper)));}
 var merged=new List<CurveDistanceRange>();foreach(var range in expanded.OrderBy(r=>r.Start)){if(merged.Count==0||range.Start>merged[^1].End)merged.Add(range);else{var last=merged[^1];merged[^1]=new(last.Start,Math.Max(last.End,range.End));}}
 var gaps=new List<CurveDistanceRange>();double cursor=0;foreach(var range in merged){if(range.Start>cursor)gaps.Add(new(cursor,range.Start));cursor=Math.Max(cursor,range.End);}
 if(cursor<length)gaps.Add(new(cursor,length));
 // The gaps touching 0 and length are one piece across the seam. Example: length 10, cut 5,
 // opening 2 gives gaps [0,4] and [6,10], which are joined into [6,14].
 if(closed&&gaps.Count>=2&&gaps[0].Start==0&&gaps[^1].End==length){var joined=new CurveDistanceRange(gaps[^1].Start,gaps[0].End+length);gaps.RemoveAt(gaps.Count-1);gaps.RemoveAt(0);gaps.Add(joined);}
 return gaps.AsReadOnly();}
private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
private static void ValidateLength(double length){if(!Finite(length)||length<=0)throw new ArgumentOutOfRangeException(nameof(length));}
private static void ValidateSpacing(double spacing){if(!Finite(spacing)||spacing<=0)throw new ArgumentOutOfRangeException(nameof(spacing));} }

}
