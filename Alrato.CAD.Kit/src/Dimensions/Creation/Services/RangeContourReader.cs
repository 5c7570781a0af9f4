/*
 * Turns a closed lightweight 2-D polyline into a RangeDimensionContour, reading one segment per
 * vertex in the creation frame and then validating the ring. It throws NotSupportedException
 * instead of closing or repairing the source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Runtime;
using Polyline=Autodesk.AutoCAD.DatabaseServices.Polyline;
namespace Alrato.CAD.Kit.Dimensions.Creation.Services;
/// <summary>Reads the exact supported lightweight 2-D Polyline contour and lifts it to the Creation frame.</summary>
internal static class RangeContourReader {
    internal static RangeDimensionContour Read(Polyline polyline,string key,RangeContourRole role,RangeDimensionCreationOptions options,CancellationToken token) {
        // The exact type comparison rejects derived polyline types. A closed polyline has one
        // segment per vertex, the last wrapping back to vertex 0, which is why the loop below runs
        // over NumberOfVertices.
        if(polyline.GetType()!=typeof(Polyline) || !polyline.Closed || polyline.NumberOfVertices<2) throw new NotSupportedException("需要闭合的原生轻量二维 Polyline，不自动封闭来源。");
        // Copies the frame and tolerances into the curve options that ReadGeometry expects.
        var lifting=new CurveDimensionCreationOptions{Frame=options.Frame,LengthTolerance=options.LengthTolerance,AngularTolerance=options.AngularTolerance};
        var segments=new List<CurveCreationGeometry>(); for(int i=0;i<polyline.NumberOfVertices;i++) { DimensionCreationService.Cancel(token); segments.Add(CurveCreationSourceState.ReadGeometry(polyline,i,lifting)); }
        // Only the problem text from Validate matters here; its out value is discarded.
        var contour=new RangeDimensionContour(key,role,segments); var problem=RangeContourGeometry.Validate(contour,options,out _); if(problem!=null) throw new NotSupportedException(problem); return contour;
    }
}
