/*
 * Records which space the editor is in (model space, a layout's paper space, or a floating
 * viewport), together with the UCS and the full current view, and later puts them back. Capture
 * reads TileMode, CVPORT, the current layout and a copy of the current view record. Restore first
 * re-enters the same space through Paper and ActivateFloatingViewport, then sets the UCS, then
 * optionally writes the saved view. Almost every host change is followed by a Require or Recheck
 * call that throws InvalidOperationException if the active document changed or the host is in
 * another layout or viewport, so nothing is applied to a different drawing.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Layouts.Viewports.Interaction;

/// <summary>
/// Captures and restores the host view context.
/// </summary>
internal sealed record ViewportHostState(
    bool TileMode,
    string Layout,
    int ViewportNumber,
    ObjectId ViewportId,
    Matrix3d Ucs,
    Point3d Target,
    Vector3d Direction,
    Point2d Center,
    double Width,
    double Height,
    double Twist,
    bool Perspective,
    double Lens,
    bool FrontClip,
    bool BackClip,
    double FrontDistance,
    double BackDistance,
    bool FrontAtEye)
{
    /// <summary>
    /// CVPORT value of the paper space viewport itself; any larger number identifies a floating
    /// viewport.
    /// </summary>
    private const int PaperViewportNumber = 1;

    internal static ViewportHostState Capture(Document document)
    {
        RequireDocument(document);
        using ViewTableRecord view = document.Editor.GetCurrentView();
        int number = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
        // Only a floating viewport keeps its id: in model space, or in a layout with CVPORT 1,
        // Null is stored, while CVPORT 3 inside a layout stores CurrentViewportObjectId.
        ObjectId id = document.Database.TileMode || number <= PaperViewportNumber
            ? ObjectId.Null
            : document.Editor.CurrentViewportObjectId;
        return new(
            document.Database.TileMode,
            LayoutManager.Current.CurrentLayout,
            number,
            id,
            document.Editor.CurrentUserCoordinateSystem,
            view.Target,
            view.ViewDirection,
            view.CenterPoint,
            view.Width,
            view.Height,
            view.ViewTwist,
            view.PerspectiveEnabled,
            view.LensLength,
            view.FrontClipEnabled,
            view.BackClipEnabled,
            view.FrontClipDistance,
            view.BackClipDistance,
            view.FrontClipAtEye);
    }

    /// <summary>
    /// With restoreView false, the space and UCS are still restored and the current view is left as
    /// the host has it.
    /// </summary>
    internal void Restore(Document document, bool restoreView = true)
    {
        RequireDocument(document);
        Editor editor = document.Editor;
        if (TileMode)
        {
            document.Database.TileMode = true;
        }
        else
        {
            Paper(document, Layout);
            // A layout capture with CVPORT 1 stays in paper space; only larger numbers re-activate
            // the saved viewport id.
            if (ViewportNumber > PaperViewportNumber)
            {
                ActivateFloatingViewport(document, ViewportId);
            }
        }

        // Checking both before and after the UCS change ensures the UCS lands in the captured
        // space and that setting it did not move the host elsewhere.
        Recheck(document);
        editor.CurrentUserCoordinateSystem = Ucs;
        Recheck(document);
        if (!restoreView)
        {
            return;
        }

        using ViewTableRecord view = editor.GetCurrentView();
        // The captured values are written onto the host's own current view record, so properties
        // that Capture never read keep their present values.
        view.PerspectiveEnabled = Perspective;
        view.ViewDirection = Direction;
        view.Target = Target;
        view.ViewTwist = Twist;
        view.CenterPoint = Center;
        view.Width = Width;
        view.Height = Height;
        view.LensLength = Lens;
        view.FrontClipEnabled = FrontClip;
        view.BackClipEnabled = BackClip;
        view.FrontClipDistance = FrontDistance;
        view.BackClipDistance = BackDistance;
        view.FrontClipAtEye = FrontAtEye;
        Recheck(document);
        editor.SetCurrentView(view);
        Recheck(document);
    }

    /// <summary>
    /// Model space captures only need TileMode still on; layout captures need either the captured
    /// floating viewport active or the captured layout in paper space.
    /// </summary>
    private void Recheck(Document document)
    {
        if (TileMode)
        {
            RequireDocument(document);
            if (!document.Database.TileMode)
            {
                throw new InvalidOperationException("宿主未返回入口模型空间。");
            }
            return;
        }

        if (ViewportNumber > PaperViewportNumber)
        {
            RequireFloatingViewport(document, ViewportId);
        }
        else
        {
            RequirePaperLayout(document, Layout);
        }
    }

    internal static void RequireDocument(Document document)
    {
        // Compared by reference, so a closed or switched drawing fails even if another document is
        // active.
        if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document))
        {
            throw new InvalidOperationException("操作所属图纸已关闭或切换，未向其他图纸应用。");
        }
    }

    internal static void ActivateFloatingViewport(Document document, ObjectId id)
    {
        RequireDocument(document);
        Database database = document.Database;
        // Layout name is taken before SwitchToModelSpace and checked after it, so a switch that
        // changed the layout aborts.
        string layout = LayoutManager.Current.CurrentLayout;
        if (database.TileMode || !Services.ViewportCad.Live(database, id))
        {
            throw new InvalidOperationException("目标浮动视口已失效，请在当前布局重新选择。");
        }

        int number;
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            // The viewport must belong to the current space's block and have a number above 1,
            // because 1 is the paper space viewport and cannot be made current as a floating one.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Viewport viewport
                || viewport.OwnerId != database.CurrentSpaceId || viewport.Number <= 1)
            {
                throw new InvalidOperationException("目标视口已移动或未启用。");
            }
            number = viewport.Number;
        }

        document.Editor.SwitchToModelSpace();
        RequireLayout(document, layout);
        // Setting CVPORT to the viewport's number makes it current; the following check compares
        // ids rather than numbers.
        Application.SetSystemVariable("CVPORT", number);
        RequireFloatingViewport(document, id);
    }

    internal static void RequireFloatingViewport(Document document, ObjectId expected)
    {
        RequireDocument(document);
        if (document.Database.TileMode || document.Editor.CurrentViewportObjectId != expected)
        {
            throw new InvalidOperationException("目标浮动视口未处于活动状态，请重试。");
        }
    }

    /// <summary>
    /// Order matters: choose the layout, confirm the document, turn TileMode off, confirm the
    /// layout, then enter paper space and confirm CVPORT is 1.
    /// </summary>
    internal static void Paper(Document document, string layout)
    {
        RequireDocument(document);
        LayoutManager.Current.CurrentLayout = layout;
        RequireDocument(document);
        document.Database.TileMode = false;
        RequireLayout(document, layout);
        document.Editor.SwitchToPaperSpace();
        RequirePaperLayout(document, layout);
    }

    internal static void RequirePaperLayout(Document document, string layout)
    {
        RequireLayout(document, layout);
        if (Convert.ToInt32(Application.GetSystemVariable("CVPORT")) != PaperViewportNumber)
        {
            throw new InvalidOperationException("宿主未处于目标布局的纸空间。");
        }
    }

    private static void RequireLayout(Document document, string layout)
    {
        RequireDocument(document);
        // Layout names match ignoring case; TileMode on fails because no layout is then active.
        if (document.Database.TileMode || !string.Equals(
            LayoutManager.Current.CurrentLayout, layout, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("活动布局已变化，请重试。");
        }
    }
}
