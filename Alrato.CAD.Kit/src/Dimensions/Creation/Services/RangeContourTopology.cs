/*
 * Rejects contours that overlap, self-intersect, self-touch or cross each other. Each segment of
 * each ring first becomes a temporary AutoCAD Line or Arc. Every pair of segments whose bounding
 * boxes touch is tested: continuous line or arc overlap throws at once. Otherwise native
 * intersections plus endpoints lying on both segments form the contact set, and any contact away
 * from a permitted shared vertex throws. The temporary entities are disposed in finally on every
 * exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
namespace Alrato.CAD.Kit.Dimensions.Creation.Services;
/// <summary>Native topology checks across rings and inside each ring, carrier-free.</summary>
internal static class RangeContourTopology {
    internal static void Verify(IReadOnlyList<RangeDimensionContour> contours,RangeDimensionCreationOptions options,CancellationToken token) {
        // Holds each segment with its ring index, segment index and the temporary entity that this
        // method owns and disposes.
        var natives=new List<(int Contour,int Segment,CurveCreationGeometry Geometry,Autodesk.AutoCAD.DatabaseServices.Entity Entity)>();
        try {
            for(int c=0;c<contours.Count;c++) {
                if(RangeContourGeometry.Validate(contours[c],options,out _) is {} problem) throw new NotSupportedException(problem);
                for(int s=0;s<contours[c].Segments.Count;s++) {
                    DimensionCreationService.Cancel(token);
                    var geometry=contours[c].Segments[s];
                    natives.Add((c,s,geometry,Create(geometry,options)));
                }
            }
            string Location(int contour,int segment)=>contours[contour].Key+"/segment:"+segment;
            // Every pair across all rings is visited once, so n segments give n(n-1)/2 pairs; 10
            // segments give 45.
            for(int a=0;a<natives.Count;a++) for(int b=a+1;b<natives.Count;b++) {
                DimensionCreationService.Cancel(token);
                var left=natives[a]; var right=natives[b];
                if(!BoundsTouch(left.Geometry,right.Geometry,options)) continue;
                var allowed=new List<CreationPoint>();
                // Only neighbouring segments in the same ring may meet. Consecutive segments may
                // share the earlier segment's end, and the first and last segments may share the
                // first segment's start. In a 4-segment ring, pair (0,1) allows segment 0's end
                // and pair (0,3) allows its start. A 2-segment ring gets both points.
                if(left.Contour==right.Contour) {
                    if(right.Segment==left.Segment+1) allowed.Add(left.Geometry.Second);
                    if(left.Segment==0 && right.Segment==contours[left.Contour].Segments.Count-1) allowed.Add(left.Geometry.First);
                }
                if(left.Geometry.Kind==CurveCreationGeometryKind.Line && right.Geometry.Kind==CurveCreationGeometryKind.Line &&
                    CrossingDimensionCreationPlanner.HasContinuousOverlap(right.Geometry.First,right.Geometry.Second,new CrossingDimensionCreationOptions{Frame=options.Frame,Start=left.Geometry.First,End=left.Geometry.Second,LengthTolerance=options.LengthTolerance,AngularTolerance=options.AngularTolerance}))
                    throw new NotSupportedException("轮廓存在连续重合原始段："+Location(left.Contour,left.Segment)+" / "+Location(right.Contour,right.Segment));
                if(RangeContourGeometry.CoincidentArcOverlap(left.Geometry,right.Geometry,options)) throw new NotSupportedException("轮廓存在连续重合原始段："+Location(left.Contour,left.Segment)+" / "+Location(right.Contour,right.Segment));
                // OnBothOperands limits results to points lying on both finite entities, not on
                // their extensions.
                using var points=new Autodesk.AutoCAD.Geometry.Point3dCollection();
                left.Entity.IntersectWith(right.Entity,Autodesk.AutoCAD.DatabaseServices.Intersect.OnBothOperands,points,IntPtr.Zero,IntPtr.Zero);
                var actual=points.Cast<Autodesk.AutoCAD.Geometry.Point3d>().Select(point => new CreationPoint(point.X,point.Y,point.Z)).ToList();
                // Endpoints of either segment that lie on both segments also count as contacts, so
                // endpoint touching is checked alongside native intersections.
                foreach(var shared in new[]{left.Geometry.First,left.Geometry.Second,right.Geometry.First,right.Geometry.Second})
                    if(CreationSegmentGeometry.Contains(left.Geometry,shared,options.Frame,options.LengthTolerance,options.AngularTolerance) && CreationSegmentGeometry.Contains(right.Geometry,shared,options.Frame,options.LengthTolerance,options.AngularTolerance)) actual.Add(shared);
                // A contact is illegal unless it is within LengthTolerance of an allowed vertex.
                // Segments from different rings have no allowed points, so any contact between
                // rings throws.
                bool Illegal(CreationPoint point)=>!allowed.Any(shared => point.DistanceTo(shared)<=options.LengthTolerance);
                if(actual.Any(Illegal)) throw new NotSupportedException("轮廓自交、自接触或环间相交："+Location(left.Contour,left.Segment)+" / "+Location(right.Contour,right.Segment));
            }
        } finally { foreach(var item in natives) item.Entity.Dispose(); }
    }
    /// <summary>
    /// Lines map directly. Arcs use the frame normal flipped by the sign of the sweep, so a
    /// clockwise sweep becomes counter-clockwise around the reversed normal. The start angle is
    /// measured in that plane, and the end angle is start plus |sweep|.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Entity Create(CurveCreationGeometry value,RangeDimensionCreationOptions options) {
        if(value.Kind==CurveCreationGeometryKind.Line) return new Autodesk.AutoCAD.DatabaseServices.Line(Native(value.First),Native(value.Second));
        var normal=new Autodesk.AutoCAD.Geometry.Vector3d(options.Frame.Normal.X,options.Frame.Normal.Y,options.Frame.Normal.Z)*Math.Sign(value.SweepRadians);
        var worldToPlane=Autodesk.AutoCAD.Geometry.Matrix3d.WorldToPlane(normal);
        var localStart=Native(value.First).TransformBy(worldToPlane); var localCenter=Native(value.Center).TransformBy(worldToPlane);
        double start=Math.Atan2(localStart.Y-localCenter.Y,localStart.X-localCenter.X);
        var arc=new Autodesk.AutoCAD.DatabaseServices.Arc(Native(value.Center),normal,value.Radius,start,start+Math.Abs(value.SweepRadians));
        // The arc is kept only if both rebuilt endpoints match the source within tolerance.
        // Otherwise it is disposed before throwing, so no chord approximation is used.
        if(arc.StartPoint.DistanceTo(Native(value.First))<=options.LengthTolerance && arc.EndPoint.DistanceTo(Native(value.Second))<=options.LengthTolerance) return arc;
        arc.Dispose(); throw new NotSupportedException("原始弧段不能可靠构造为临时原生弧；不使用弦近似。");
    }
    /// <summary>
    /// Compares axis-aligned boxes in frame-local XY, widened by LengthTolerance. Arcs use their
    /// full circle's box, which can let extra pairs through but never drops a touching pair. For
    /// example, x-ranges [0,1] and [1.0005,2] touch at a tolerance of 0.001.
    /// </summary>
    private static bool BoundsTouch(CurveCreationGeometry a,CurveCreationGeometry b,RangeDimensionCreationOptions options){
        (double,double,double,double) Bounds(CurveCreationGeometry value){
            if(value.Kind==CurveCreationGeometryKind.Arc){var center=options.Frame.ToLocal(value.Center); return (center.X-value.Radius,center.Y-value.Radius,center.X+value.Radius,center.Y+value.Radius);}
            var p=options.Frame.ToLocal(value.First); var q=options.Frame.ToLocal(value.Second);
            return (Math.Min(p.X,q.X),Math.Min(p.Y,q.Y),Math.Max(p.X,q.X),Math.Max(p.Y,q.Y));
        }
        var (left,lowY,right,highY)=Bounds(a); var (otherLeft,otherLowY,otherRight,otherHighY)=Bounds(b);
        double tolerance=options.LengthTolerance;
        return left<=otherRight+tolerance && otherLeft<=right+tolerance && lowY<=otherHighY+tolerance && otherLowY<=highY+tolerance;
    }
    private static Autodesk.AutoCAD.Geometry.Point3d Native(CreationPoint point)=>new(point.X,point.Y,point.Z);
}
