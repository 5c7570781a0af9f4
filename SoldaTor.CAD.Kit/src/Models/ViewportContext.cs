/*
 * Captures the active layout, space and viewport of a document as one immutable value.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LayoutMgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager;

namespace SoldaTor.CAD.Kit.Models;

readonly record struct ViewportContext(
    ObjectId LayoutId,
    ObjectId SpaceId,
    int Number,
    ObjectId FloatingViewportId)
{
    internal static ViewportContext Capture(Document document)
    {
        var number = Convert.ToInt32(AcApp.GetSystemVariable("CVPORT"));
        // CVPORT 1 is the paper-space viewport itself. A floating viewport id is therefore kept
        // only in a layout (TileMode false) with a viewport above 1 active; otherwise it is Null.
        var floatingId = !document.Database.TileMode && number > 1
            ? document.Editor.CurrentViewportObjectId
            : ObjectId.Null;

        var layoutMgr = LayoutMgr.Current;
        return new ViewportContext(
            layoutMgr.GetLayoutId(layoutMgr.CurrentLayout),
            document.Database.CurrentSpaceId,
            number,
            floatingId);
    }
}
