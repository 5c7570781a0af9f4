/*
 * Audits a polyline whose segments may carry bulges (arcs) and returns a report of findings and
 * centerline metrics. Bad widths, bulges or coordinates end the audit at once with no metrics. If
 * no real edge has a bulge, the work goes to PolylineAuditCalculator. Otherwise each edge gets an
 * arc geometry, and the loop sums perimeter and signed area as it goes. Each pair of built edges
 * is then checked for overlap or crossing, and any UnrepresentableMetric finding withholds
 * perimeter and area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using System.Threading;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;

internal static class PolylineArcAudit
{
    internal static PolylineAuditReport Analyze(PolylineSnapshot input,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var findings=new List<PolylineFinding>();var v=input.Vertices;
        for(int i=0;i<v.Count;i++){var s=input.Segments[i];
            if(!PolylineGeometry.IsFinite(s.Bulge)||!PolylineGeometry.IsFinite(s.StartWidth)||!PolylineGeometry.IsFinite(s.EndWidth)||s.StartWidth<0||s.EndWidth<0)findings.Add(new(PolylineFindingKind.InvalidEntityData,"bulge 或宽度非法；宽度必须是有限非负数。",EdgeIndex:i));
            if(!PolylineGeometry.IsFinite(v[i].X)||!PolylineGeometry.IsFinite(v[i].Y))findings.Add(new(PolylineFindingKind.NonFiniteCoordinate,"顶点坐标包含非有限数值。",i));
        }
        // Geometry built from non-finite or negative data would be meaningless, so only these
        // findings are returned.
        if(findings.Count>0)return new(input,findings,null,null,null);
        // Number of real edges: with 4 vertices, an open path has 3 and a closed one has 4.
        int physical=input.Closed?v.Count:Math.Max(0,v.Count-1);
        // Only real edges count, so a bulge on the last segment of an open path does not send it
        // down the arc path.
        if(!input.Segments.Take(physical).Any(s=>s.Bulge!=0))
        {
            var polyline=PolylineAuditCalculator.Analyze(new PolylineSnapshot(v,input.Closed),cancellationToken);
            return new(input,polyline.Findings,polyline.EndpointDistance,polyline.Perimeter,polyline.SignedArea,polyline.ClosingEdgeLength);
        }
        if(v.Count<2)return new(input,new[]{new PolylineFinding(PolylineFindingKind.DegenerateEntity,"圆弧路径至少需要两个不同顶点。")},null,null,null);
        Dictionary<PolylinePoint,int>seen=new();PolylineArcGeometry?[]arcs=new PolylineArcGeometry?[physical];
        double perim=0,area=0,absArea=0;var origin=v[0];
        for(int i=0;i<v.Count;i++){cancellationToken.ThrowIfCancellationRequested();if(seen.TryGetValue(v[i],out int prior))findings.Add(new(PolylineFindingKind.DuplicateVertex,"原始顶点坐标重复。",prior,i));else seen.Add(v[i],i);
            if(i>=physical)continue;
            // Points are shifted by the first vertex, so the cross products below work on offsets
            // rather than on absolute coordinates.
            var a=new PolylinePoint(v[i].X-origin.X,v[i].Y-origin.Y);var b=new PolylinePoint(v[(i+1)%v.Count].X-origin.X,v[(i+1)%v.Count].Y-origin.Y);
            // The slot in arcs stays null here, so the pair checks skip this edge.
            if(a==b){findings.Add(new(PolylineFindingKind.ZeroLengthEdge,"实际边端点重合。",EdgeIndex:i));continue;}
            // Each term is the shoelace chord term plus the arc's area correction. absArea adds up
            // their magnitudes to measure cancellation later.
            try{var g=new PolylineArcGeometry(a,b,input.Segments[i].Bulge);arcs[i]=g;perim+=g.Length;double term=(a.X*b.Y-a.Y*b.X)/2+g.AreaCorrection;area+=term;absArea+=Math.Abs(term);}
            catch(ArithmeticException ex){findings.Add(new(PolylineFindingKind.UnrepresentableMetric,ex.Message,EdgeIndex:i));}
        }
        // Bounding boxes, widened by a tolerance scaled by the longer edge (at least 1), rule out
        // pairs that cannot meet.
        for(int i=0;i<physical;i++){cancellationToken.ThrowIfCancellationRequested();var a=arcs[i];if(a is null)continue;for(int j=i+1;j<physical;j++){cancellationToken.ThrowIfCancellationRequested();var b=arcs[j];if(b is null)continue;double eps=2.842170943040401E-14*Math.Max(1,Math.Max(a.Length,b.Length));if(a.MaximumX+eps<b.MinimumX||b.MaximumX+eps<a.MinimumX||a.MaximumY+eps<b.MinimumY||b.MaximumY+eps<a.MinimumY)continue;
                // Neighbouring edges, including first and last on a closed path, may touch only at
                // a shared endpoint. Any other contact is flagged.
                var(ov,pts)=PolylineArcGeometry.Intersections(a,b);if(ov)findings.Add(new(a.IsArc||b.IsArc?PolylineFindingKind.NumericallyUnrepresentable:PolylineFindingKind.OverlappingEdges,"实际边存在重叠或数值上不可区分的重合。",EdgeIndex:i,OtherEdgeIndex:j));else{bool adjacent=j==i+1||(input.Closed&&i==0&&j==physical-1);var bad=pts.Where(p=>!adjacent||!IsSharedEndpoint(p,a,b)).ToArray();if(bad.Length>0)findings.Add(new(PolylineFindingKind.EdgeSelfIntersection,"实际直线/圆弧边交叉或接触。",EdgeIndex:i,OtherEdgeIndex:j));}}}
        if(input.Closed&&area==0)findings.Add(new(PolylineFindingKind.DegenerateArea,"闭合中心线面积退化。"));
        else if(input.Closed&&Math.Abs(area)<=2.842170943040401E-14*absArea)findings.Add(new(PolylineFindingKind.UnrepresentableMetric,"圆弧环面积接近数值抵消界限，不能证明方向和非退化。"));
        double closing=PolylineGeometry.Distance(v[0],v[^1]);if(!PolylineGeometry.IsFinite(perim)||!PolylineGeometry.IsFinite(area)||!PolylineGeometry.IsFinite(closing))findings.Add(new(PolylineFindingKind.UnrepresentableMetric,"中心线指标无法可靠表达。"));
        bool valid=!findings.Any(f=>f.Kind==PolylineFindingKind.UnrepresentableMetric);
        // The closing-edge length comes from the last arc and is null when that edge was never
        // built.
        return new(input,findings.OrderBy(f=>f.Kind).ThenBy(f=>f.EdgeIndex).ThenBy(f=>f.OtherEdgeIndex),PolylineGeometry.IsFinite(closing)?closing:null,valid?PolylineGeometry.IsFinite(perim)?perim:null:null,valid&&input.Closed?PolylineGeometry.IsFinite(area)?area:null:null,input.Closed?arcs[physical-1]?.Length:null);
    }
    /// <summary>
    /// A point counts as shared only when a and b really share that endpoint and the point lies
    /// within tolerance of it.
    /// </summary>
    static bool IsSharedEndpoint(PolylinePoint p,PolylineArcGeometry a,PolylineArcGeometry b)=>new[]{a.A,a.B}.Any(q=>(q==b.A||q==b.B)&&PolylineGeometry.Distance(p,q)<=2.842170943040401E-14*Math.Max(1,Math.Max(a.Length,b.Length)));
}
