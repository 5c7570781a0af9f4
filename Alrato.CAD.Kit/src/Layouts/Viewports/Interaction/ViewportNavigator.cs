/*
 * Moves a document from a paper-space layout into tiled model space and frames the model view on a
 * verified plan's target, twist, center and extents. Locate saves a return ticket in the
 * document's user data, and Return reads that ticket to restore the captured layout state. Both
 * methods verify their plans before changing anything. On failure, each restores a state captured
 * earlier and wraps both errors if that restore also fails.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Layouts.Viewports.Services;

namespace Alrato.CAD.Kit.Layouts.Viewports.Interaction;

/// <summary>
/// 从来源布局进入平铺模型，定位到目标视口的模型范围，并可返回来源布局。
/// </summary>
/// <remarks>
/// 源布局、视口和活动 UCS 由 <see cref="ViewportHostState"/> 捕获并在失败或返回时恢复。
/// 纸空间窗口缩放状态不会由定位器手工保存和写回。
/// </remarks>
public sealed class ViewportNavigator
{
    /// <summary>
    /// Each document holds one ticket under this key, so a later successful Locate overwrites the
    /// earlier one.
    /// </summary>
    private const string TicketKey = "Alrato.CAD.Kit.Layouts.Viewports.ReturnTicket";

    /// <summary>
    /// 进入目标视口批准的模型范围和构图。
    /// </summary>
    public void Locate(Document document, ViewportNavigationPlan plan)
    {
        ViewportHostState.RequireDocument(document);
        new ViewportNavigationReader().Verify(document.Database, plan);
        var source = ViewportHostState.Capture(document);
        if (source.TileMode)
            throw new InvalidOperationException("请从来源布局中定位模型，以便提供明确返回位置。");
        // The source layout's own viewport is analyzed only when it exists and differs from the
        // target, so Return can re-verify it.
        ViewportNavigationPlan? entry = source.ViewportId.IsNull == false && source.ViewportId != plan.ViewportId
            ? new ViewportNavigationReader().Analyze(document.Database, source.ViewportId)
            : null;

        try
        {
            // 切换前源状态已被捕获，失败由还原路径负责。
            document.Database.TileMode = true;
            var editor = document.Editor;
            var coordinateSystem = editor.CurrentUserCoordinateSystem;
            using var view = editor.GetCurrentView();
            // The aspect ratio of the current model view, for example width 20 and height 10,
            // gives 2.
            var displayAspect = view.Width / view.Height;
            if (double.IsNaN(displayAspect) || double.IsInfinity(displayAspect) || displayAspect <= 0)
                throw new InvalidOperationException("模型窗口长宽比无效。");
            // 锁定视口可以具有自己的长宽比；保留完整模型范围时取较大的本地视高。
            var viewHeight = Math.Max(plan.ModelHeight, plan.ModelWidth / displayAspect);
            view.PerspectiveEnabled = false;
            view.FrontClipEnabled = false;
            view.BackClipEnabled = false;
            view.ViewDirection = Vector3d.ZAxis;
            view.Target = ViewportCad.Point(plan.Projection.Target);
            view.ViewTwist = plan.Projection.Twist;
            view.CenterPoint = new Point2d(plan.DisplayCenter.X, plan.DisplayCenter.Y);
            view.Height = viewHeight;
            view.Width = viewHeight * displayAspect;
            editor.SetCurrentView(view);
            // The UCS is compared after the view change, and any shift cancels the locate through
            // the restore path below.
            if (editor.CurrentUserCoordinateSystem.Equals(coordinateSystem) == false)
                throw new InvalidOperationException("宿主改变了模型 UCS，定位已取消。");
            // The ticket is written only after the view is applied, so a failed Locate leaves any
            // earlier ticket unchanged.
            document.UserData[TicketKey] = new ReturnTicket(source, plan, entry);
            Debug.WriteLine(
                $"[Alrato.CAD.Kit.Viewports][Locate] viewport={plan.ViewportId.Handle},width={plan.ModelWidth:R},height={plan.ModelHeight:R}");
        }
        catch (Exception error)
        {
            try
            {
                // The source state captured before TileMode was switched is restored here.
                source.Restore(document, source.ViewportNumber == 1);
            }
            catch (Exception restoreError)
            {
                throw new AggregateException("定位失败，且入口状态恢复失败。", error, restoreError);
            }
            // A bare throw rethrows the original error with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// 仅恢复同一图纸中上一次定位捕获的视口和状态。
    /// </summary>
    public void Return(Document document)
    {
        ViewportHostState.RequireDocument(document);
        if (document.UserData[TicketKey] is not ReturnTicket ticket)
            throw new InvalidOperationException("当前图纸没有可用的布局返回票据。");
        new ViewportNavigationReader().Verify(document.Database, ticket.Plan);
        if (ticket.EntryPlan is not null)
            new ViewportNavigationReader().Verify(document.Database, ticket.EntryPlan);
        // The current state is captured so that a failed restore can roll back to it.
        var before = ViewportHostState.Capture(document);
        try
        {
            ticket.Source.Restore(document, ticket.Source.ViewportNumber == 1);
            // The ticket is removed only after a successful restore, so a failed Return can be
            // tried again.
            document.UserData.Remove(TicketKey);
        }
        catch (Exception error)
        {
            try
            {
                before.Restore(document, true);
            }
            catch (Exception restoreError)
            {
                throw new AggregateException("返回失败，且当前状态恢复失败。", error, restoreError);
            }
            throw;
        }
    }

    private sealed record ReturnTicket(
        ViewportHostState Source,
        ViewportNavigationPlan Plan,
        ViewportNavigationPlan? EntryPlan);
}
