/*
 * Captures the active document, its current space and its UCS once, and exposes that UCS as a
 * creation frame. Editor points are converted from UCS to world coordinates. Verify throws if the
 * active document, the current space or the UCS has changed since the capture.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CreationFrame = Alrato.CAD.Kit.Dimensions.Creation.Models.CreationFrame;
using CreationPoint = Alrato.CAD.Kit.Dimensions.Creation.Models.CreationPoint;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;

internal sealed class CreationInputContext
{
    private readonly Document _document;
    private readonly Matrix3d _ucs;
    private readonly ObjectId _space;

    internal CreationInputContext(Document document)
    {
        _document = document;
        _ucs = document.Editor.CurrentUserCoordinateSystem;
        _space = document.Database.CurrentSpaceId;
        // The frame's origin and axes are the UCS values expressed in world coordinates.
        var coordinates = _ucs.CoordinateSystem3d;
        Frame = new CreationFrame(new CreationPoint(coordinates.Origin.X,
            coordinates.Origin.Y, coordinates.Origin.Z),
            new(coordinates.Xaxis.X, coordinates.Xaxis.Y, coordinates.Xaxis.Z),
            new(coordinates.Yaxis.X, coordinates.Yaxis.Y, coordinates.Yaxis.Z));
    }

    internal CreationFrame Frame { get; }

    internal CreationPoint FromGetPoint(Point3d point)
    {
        // Points from the editor are in UCS coordinates; applying the captured UCS matrix turns
        // them into world coordinates.
        var world = point.TransformBy(_ucs);
        return new(world.X, world.Y, world.Z);
    }

    /// <summary>
    /// Points from entity picks go through the same UCS-to-world conversion.
    /// </summary>
    internal CreationPoint FromEntityPick(Point3d point)
        => FromGetPoint(point);

    internal void Verify()
    {
        // The comparison uses the UCS captured at construction, so points taken before a change
        // cannot be mixed with the new coordinate system.
        if (_document != Application.DocumentManager.MdiActiveDocument
            || _document.Database.CurrentSpaceId != _space
            || !_ucs.Equals(_document.Editor.CurrentUserCoordinateSystem))
            throw new InvalidOperationException("文档、空间或 UCS 已变化，请重新开始取点；本批未创建。");
    }
}
