/*
 * Holds a restorable view. FromViewTableRecord copies a ViewTableRecord's center, size, twist and
 * camera settings, and ApplyToViewTableRecord writes them back onto a record. Camera data lives in
 * a private record, so only a captured view carries it; an instance built directly has none.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcGeom = Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.Kit.Models;

public class ViewportState
{
    /// <summary>
    /// Each instance gets a new 32-character hex GUID, since the "N" format drops the hyphens.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Built from SnapshotTime, which defaults to local time at creation.
    /// </summary>
    public string DisplayName => SnapshotTime.ToString("yyyy/MM/dd HH:mm:ss");

    public DateTime SnapshotTime { get; set; } = DateTime.Now;

    public Point2d CenterPoint { get; set; }

    public double Height { get; set; }

    public double Width { get; set; }

    public double ViewTwist { get; set; }

    private CameraState? _camera;

    /// <summary>
    /// FromViewTableRecord does not set this, so it stays null unless assigned.
    /// </summary>
    internal ViewportContext? Context { get; set; }

    public static ViewportState FromViewTableRecord(ViewTableRecord view)
    {
        return new ViewportState
        {
            CenterPoint = view.CenterPoint,
            Height = view.Height,
            Width = view.Width,
            ViewTwist = view.ViewTwist,
            _camera = new CameraState(
                view.Target,
                view.ViewDirection,
                view.PerspectiveEnabled,
                view.LensLength,
                view.FrontClipEnabled,
                view.BackClipEnabled,
                view.FrontClipDistance,
                view.BackClipDistance,
                view.FrontClipAtEye)
        };
    }

    public void ApplyToViewTableRecord(ViewTableRecord view)
    {
        // Without a captured camera, only center, size and twist are written, and the record's
        // camera settings stay unchanged.
        if (_camera is { } cam)
        {
            view.PerspectiveEnabled = cam.Perspective;
            view.ViewDirection = cam.Direction;
            view.Target = cam.Target;
            view.LensLength = cam.Lens;
            view.FrontClipEnabled = cam.FrontClip;
            view.BackClipEnabled = cam.BackClip;
            view.FrontClipDistance = cam.FrontDistance;
            view.BackClipDistance = cam.BackDistance;
            view.FrontClipAtEye = cam.FrontAtEye;
        }

        view.CenterPoint = CenterPoint;
        view.Height = Height;
        view.Width = Width;
        view.ViewTwist = ViewTwist;
    }

    private sealed record CameraState(
        AcGeom.Point3d Target,
        AcGeom.Vector3d Direction,
        bool Perspective,
        double Lens,
        bool FrontClip,
        bool BackClip,
        double FrontDistance,
        double BackDistance,
        bool FrontAtEye);
}
