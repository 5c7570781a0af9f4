/*
 * Runs a modal parameter dialog that either creates floating layout viewports from model-space
 * ranges or adjusts the display of one existing viewport. Run captures the entry host state, fills
 * a ViewportParameters model, and loops over the window. Each closing action either picks input
 * (temporarily switching spaces and restoring afterwards), builds a preview plan through
 * ViewportService, or applies the last plan and returns. The pick helpers convert UCS input to
 * world points and turn any non-OK prompt status into OperationCanceledException. The entry state
 * is restored in a finally block unless a successful apply has already restored it or switched the
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Layouts.Viewports.Calculation;
using Alrato.CAD.Kit.Layouts.Viewports.Models;
using Alrato.CAD.Kit.Layouts.Viewports.Services;
using Alrato.CAD.Kit.Layouts.Viewports.ViewModels;
using Alrato.CAD.Kit.Layouts.Viewports.Views;

namespace Alrato.CAD.Kit.Layouts.Viewports.Interaction;

internal static class ViewportParameterInteraction
{
    /// <summary>
    /// With create true, ranges are collected and laid out as new viewports; with false, one picked
    /// viewport is translated, aligned or rescaled. Errors before a commit are shown in the dialog
    /// and the loop goes on; errors after a commit, and restore failures, leave Run.
    /// </summary>
    internal static void Run(Document document, bool create)
    {
        // Captured first so the outer finally can return the user to the space, layout and
        // viewport they started in.
        ViewportHostState state = ViewportHostState.Capture(document);
        ViewportService service = new ViewportService();
        // Editing needs paper space, because the target viewport is picked from the active layout.
        if (!create && document.Database.TileMode) throw new InvalidOperationException("对齐已有视口请先进入其布局。");
        // In create mode the target stays Null, which skips the layout lookup in the transaction
        // below.
        ObjectId target = create ? ObjectId.Null : PickViewport(document);
        ViewportParameters model = new ViewportParameters(create, service.ReadLayouts(document.Database));
        List<ViewportCreationInput> inputs = new List<ViewportCreationInput>();
        ViewportPoint[] alignment = [];
        // Records which AlignMode the current alignment points were picked under; -1 means no
        // valid pick. Preview compares it with the current mode.
        int pickedMode = -1;
        using (Transaction t = document.Database.TransactionManager.StartTransaction())
        {
            // The output layer defaults to the current layer's name.
            model.LayerName = ((LayerTableRecord)t.GetObject(document.Database.Clayer, OpenMode.ForRead)).Name;
            if (!target.IsNull)
            {
                Viewport current = ViewportCad.RequireViewport(document.Database, t, target);
                BlockTableRecord owner = (BlockTableRecord)t.GetObject(current.OwnerId, OpenMode.ForRead);
                model.LayoutName = ((Layout)t.GetObject(owner.LayoutId, OpenMode.ForRead)).LayoutName;
            }
        }
        // Creating while a paper layout is active makes that layout the default target.
        if (create && !state.TileMode) model.LayoutName = state.Layout;
        // Maps the drawing's INSUNITS to the model's unit index; any other unit, including
        // unitless, gives 0. For example Meters gives 2.
        model.ModelUnitIndex = document.Database.Insunits switch
        {
            UnitsValue.Millimeters => 1,
            UnitsValue.Meters => 2,
            UnitsValue.Centimeters => 3,
            UnitsValue.Inches => 4,
            _ => 0,
        };
        // CANNOSCALE is read once and is only displayed; "未知" is used when the conversion yields
        // null.
        string annotation = Convert.ToString(Application.GetSystemVariable("CANNOSCALE"), System.Globalization.CultureInfo.InvariantCulture) ?? "未知";

        void UpdateContext()
        {
            // In edit mode the point count is shown only if the points were picked under the
            // current AlignMode; otherwise 0 is shown.
            model.SetContext(create
                ? $"范围 {inputs.Count} 项（按添加顺序横排）。图纸声明单位 {document.Database.Insunits}；注释比例 {annotation} 仅参考。"
                : $"目标视口 {target.Handle}；当前模式已拾取 {(pickedMode == model.AlignMode ? alignment.Length : 0)} 个点。注释比例保持。");
        }
        // Changing AlignMode drops picked points, since mode 0 needs 2 points and mode 1 needs 4.
        // Other property changes keep them.
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ViewportParameters.AlignMode)) return;
            alignment = [];
            pickedMode = -1;
            UpdateContext();
        };
        UpdateContext();
        // The plans hold the last preview, and Apply uses them. Every pick action clears them, so
        // Apply cannot use a plan built from older inputs.
        ViewportCreationPreview? createPlan = null;
        ViewportEditPreview? editPlan = null;
        // Once set, exceptions are rethrown instead of shown in the dialog, so the user is not led
        // to repeat a change that is already committed.
        bool mutationCommitted = false;
        // Set when the apply path has restored state or switched the display itself, so the outer
        // finally skips its own restore.
        bool hostStateRestored = false;
        try
        {
            while (true)
            {
                // These checks sit outside the inner try, so if either throws the exception leaves
                // Run and the outer finally restores state.
                ViewportHostState.RequireDocument(document);
                // A new window is built each pass, but the model persists, so typed drafts and
                // picks survive between passes.
                ViewportParametersWindow window = new ViewportParametersWindow(model);
                Application.ShowModalWindow(Application.MainWindow.Handle, window, false);
                ViewportHostState.RequireDocument(document);
                if (window.Action == ViewportWindowAction.Cancel) return;
                try
                {
                    if (window.Action == ViewportWindowAction.Preview)
                    {
                        // The paper unit is re-read from the layout when creating into an existing
                        // layout, or when editing in scale mode (AlignMode 2), which needs it for
                        // CustomScale. A new layout keeps the unit the user entered.
                        if ((create && !model.NewLayout) || !create && model.AlignMode == 2)
                            model.UseLayoutPaperUnit(ReadLayoutPaperUnit(service, document.Database, model.LayoutName));
                        if (create)
                        {
                            createPlan = service.AnalyzeCreate(document.Database, inputs, model.TargetLayout, model.NewLayout, model.Options(), model.WriteOptions());
                            // One numbered line per placement, starting at 1, with paper size,
                            // paper center and whether it is clipped.
                            IEnumerable<string> placements = createPlan.Placements.Select((x, i) => $"{i + 1}. {x.Name}：{x.Projection.PaperWidth:G8} × {x.Projection.PaperHeight:G8}；中心 ({x.Projection.PaperCenter.X:G8}, {x.Projection.PaperCenter.Y:G8})；裁剪 {(x.ClipPoints.Count > 0 ? "是" : "否")}");
                            model.SetPreview(
                                $"将{(model.NewLayout ? "新建" : "使用")}布局「{createPlan.LayoutName}」，生成 {createPlan.Placements.Count} 个视口。\n" +
                                $"物理比例 {model.Numerator}:{model.Denominator}；数值倍率（纸/模）{createPlan.Placements[0].Projection.CustomScale:G10}。\n" +
                                $"输出层「{createPlan.WriteOptions.LayerName}」{(createPlan.WriteOptions.CreateLayer ? "（新建）" : "（已有，属性保持）")}；新视口{(createPlan.WriteOptions.Locked ? "锁定" : "不锁定")}。\n" +
                                string.Join("\n", placements));
                        }
                        else
                        {
                            // The same tolerance is passed to all three analyses.
                            const double tolerance = 0.001;
                            // Translate needs 2 points (model, paper) and align needs 4 (two
                            // model, then two paper), all picked under the current mode. Scale
                            // mode needs no points.
                            if (model.AlignMode != 2 && (pickedMode != model.AlignMode || alignment.Length != (model.AlignMode == 0 ? 2 : 4)))
                                throw new ArgumentException("请按当前模式重新拾取完整点组。");
                            editPlan = model.AlignMode switch
                            {
                                0 => service.AnalyzeTranslate(document.Database, target, alignment[0], alignment[1], tolerance),
                                1 => service.AnalyzeAlign(document.Database, target, alignment[0], alignment[1], alignment[2], alignment[3], tolerance),
                                2 => service.AnalyzeScale(document.Database, target,
                                    ViewportGeometry.CustomScale(model.ModelUnit, model.PaperUnit, ViewportParameters.Parse(model.Numerator, "比例分子"), ViewportParameters.Parse(model.Denominator, "比例分母")),
                                    tolerance),
                                _ => throw new ArgumentException("未知对齐模式。"),
                            };
                            // Twist is negated and converted from radians to degrees for display,
                            // so a twist of -π/2 shows as 90°.
                            model.SetPreview(
                                $"数值倍率（纸/模）：{editPlan.Original.CustomScale:G10} → {editPlan.Proposed.CustomScale:G10}\n" +
                                $"视图方向角：{-editPlan.Original.Twist * 180 / Math.PI:G8}° → {-editPlan.Proposed.Twist * 180 / Math.PI:G8}°\n" +
                                $"视图中心：({editPlan.Original.ViewCenter.X:G8}, {editPlan.Original.ViewCenter.Y:G8}) → ({editPlan.Proposed.ViewCenter.X:G8}, {editPlan.Proposed.ViewCenter.Y:G8})\n" +
                                "纸面框、模型几何、最终锁定、裁剪及注释比例保持。点击应用确认以上变更。");
                        }
                    }
                    else if (window.Action == ViewportWindowAction.Apply)
                    {
                        // Apply is refused unless the model reports CanApply, and the user is
                        // asked to preview again.
                        if (!model.CanApply) throw new InvalidOperationException("输入已变化，请重新预检。");
                        if (create)
                        {
                            // The plan from the last Preview is used. It is null if a pick or
                            // removal happened after that preview.
                            ViewportCreationResult result = service.ApplyCreate(document.Database, createPlan ?? throw new InvalidOperationException("缺少生成计划。"));
                            // Set right after the database change, so the display-switch failure
                            // below is rethrown rather than shown in the dialog.
                            mutationCommitted = true;
                            try
                            {
                                // Switching to the created result counts as the final host state,
                                // so the user stays on the new layout rather than being sent back
                                // to the entry state.
                                ViewportLayoutDisplay.ShowCreated(document, result);
                                hostStateRestored = true;
                            }
                            catch (Exception x)
                            {
                                throw new InvalidOperationException("视口对象已完整创建，但布局显示切换失败；请勿重复生成，可手动切换到「" + createPlan.LayoutName + "」。", x);
                            }
                            document.Editor.WriteMessage("\n已生成 {0} 个布局视口、{1} 个裁剪边界，目标布局：{2}。", result.Viewports.Count, result.ClipEntities.Count, createPlan.LayoutName);
                        }
                        else
                        {
                            service.ApplyEdit(document.Database, editPlan ?? throw new InvalidOperationException("缺少对齐计划。"));
                            mutationCommitted = true;
                            // The entry state is restored directly after an edit. Success marks it
                            // done so the outer finally does not restore a second time.
                            try { state.Restore(document, false); hostStateRestored = true; }
                            catch (Exception x) { throw new InvalidOperationException("视口调整已提交，但入口交互状态恢复失败。", x); }
                            document.Editor.WriteMessage("\n已应用视口显示调整，模型及纸面框保持。");
                        }
                        // Both apply paths end the command here.
                        return;
                    }
                    else
                    {
                        // Any input action invalidates earlier plans, so a new Preview is required
                        // before Apply.
                        createPlan = null;
                        editPlan = null;
                        if (window.Action == ViewportWindowAction.RemoveLast)
                        {
                            // Removing from an empty list does nothing. This path changes no host
                            // state, so no temporary capture is taken.
                            if (inputs.Count > 0) inputs.RemoveAt(inputs.Count - 1);
                            UpdateContext();
                            continue;
                        }
                        // Taken before the picks switch tabs, layouts or viewports, so the state
                        // can be restored after each pick, including a cancelled one.
                        ViewportHostState temporaryCapture = ViewportHostState.Capture(document);
                        try
                        {
                            switch (window.Action)
                            {
                                case ViewportWindowAction.PickRectangle:
                                    // Setting TileMode to true moves to the Model tab, where
                                    // ranges and directions are picked.
                                    document.Database.TileMode = true;
                                    RequirePlanView(document);
                                    // The index names the range; with two ranges already added,
                                    // the new one is named "矩形范围 3".
                                    inputs.Add(ViewportCreationInput.FromRange(PickRectangle(document, inputs.Count + 1)));
                                    break;
                                case ViewportWindowAction.PickBoundaries:
                                    document.Database.TileMode = true;
                                    RequirePlanView(document);
                                    // The filter admits only LWPOLYLINE entities. Closedness is
                                    // not checked here.
                                    PromptSelectionResult picked = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择闭合直线多段线范围：" }, new SelectionFilter([new TypedValue((int)DxfCode.Start, "LWPOLYLINE")]));
                                    Require(picked.Status);
                                    using (SelectionSet result = picked.Value)
                                    {
                                        ViewportHostState.RequireDocument(document);
                                        foreach (ObjectId id in result.GetObjectIds())
                                            if (inputs.All(x => x.BoundaryId != id)) inputs.Add(ViewportCreationInput.FromBoundary(id));
                                    }
                                    break;
                                case ViewportWindowAction.PickDirection:
                                    document.Database.TileMode = true;
                                    RequirePlanView(document);
                                    ViewportPoint p1 = PickPoint(document, "视图水平向右的起点");
                                    ViewportPoint p2 = PickPoint(document, "视图水平向右的终点");
                                    // Uses exact equality, because two coincident points give no
                                    // direction.
                                    if (p1.X == p2.X && p1.Y == p2.Y) throw new ArgumentException("方向点不能重合。");
                                    // Stores the angle from p1 to p2 in degrees, counterclockwise
                                    // from world X, written with G17 so it round-trips. For
                                    // example (0,0)→(0,5) gives 90.
                                    model.Direction = (Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / Math.PI).ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                                case ViewportWindowAction.PickPlacement:
                                    {
                                        string paperLayout = model.LayoutName;
                                        // Throws if the named layout is missing or its unit is not
                                        // mm or inch. The catch below shows that in the dialog.
                                        double sourceUnit = ReadLayoutPaperUnit(service, document.Database, paperLayout);
                                        // For an existing layout the source and target units
                                        // become equal, so the conversion below leaves the point
                                        // unchanged. For a new layout the point is picked on the
                                        // reference layout and then rescaled to the new unit.
                                        if (!model.NewLayout) model.UseLayoutPaperUnit(sourceUnit);
                                        double targetUnit = model.PaperUnit;
                                        ViewportHostState.Paper(document, paperLayout);
                                        ViewportPoint converted = PickPoint(
                                            document,
                                            model.NewLayout ? "在参考布局拾取纸面左下点（将换算到新布局单位）" : "视口/批量排布纸面左下点",
                                            () => ViewportHostState.RequirePaperLayout(document, paperLayout));
                                        ViewportPoint point = ViewportGeometry.ConvertPaperPoint(converted, sourceUnit, targetUnit);
                                        model.Left = point.X.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                                        model.Bottom = point.Y.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    break;
                                case ViewportWindowAction.PickAlignment:
                                    // PickAlignment throws for mode 2, and that error is shown in
                                    // the dialog.
                                    alignment = PickAlignment(document, target, model.AlignMode);
                                    pickedMode = model.AlignMode;
                                    break;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            document.Editor.WriteMessage("\n拾取已取消，返回参数草稿。");
                        }
                        finally
                        {
                            try
                            {
                                // The flag is true when the pick began on the Model tab or in the
                                // layout's paper-space viewport (number 1), rather than inside a
                                // floating viewport.
                                temporaryCapture.Restore(document, temporaryCapture.TileMode || temporaryCapture.ViewportNumber == 1);
                            }
                            catch (Exception x)
                            {
                                // Wrapped in its own type so the outer catch rethrows it and ends
                                // the command instead of reopening the dialog from an unknown host
                                // state.
                                throw new RestoreFailureException(x);
                            }
                        }
                        UpdateContext();
                    }
                }
                catch (Exception ex)
                {
                    // Committed changes and restore failures must not be turned into a dialog
                    // message and retried.
                    if (mutationCommitted || ex is RestoreFailureException) throw;
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Viewports][Parameters] " + ex);
                    model.Error(ex.Message);
                }
            }
        }
        finally
        {
            // Runs on every exit, including Cancel and thrown exceptions.
            if (!hostStateRestored)
            {
                try
                {
                    state.Restore(document, state.TileMode || state.ViewportNumber == 1);
                }
                catch (Exception ex)
                {
                    // Reported on the command line instead of thrown, so it does not replace an
                    // exception already leaving Run. The message says whether objects were
                    // committed.
                    document.Editor.WriteMessage("\n{0}；入口状态恢复失败：{1}", mutationCommitted ? "对象已完整提交" : "本次没有提交对象", ex.Message);
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Viewports][Restore] " + ex);
                }
            }
        }
    }

    private static double ReadLayoutPaperUnit(ViewportService service, Database database, string name)
    {
        // Layout names are matched case-insensitively. A null PaperMillimetersPerUnit gives the
        // same error as a missing layout.
        ViewportLayoutInfo? info = service.ReadLayouts(database).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        return info?.PaperMillimetersPerUnit ?? throw new InvalidOperationException("所选布局不存在，或纸面单位不是毫米/英寸；请选择其他布局，或为新布局直接输入纸面落点。");
    }
    /// <summary>
    /// Tries, in order: a single pickfirst selection that is a Viewport other than number 1 (the
    /// paper-space viewport); then the active floating viewport when in a layout with CVPORT above
    /// 1; and otherwise a prompt.
    /// </summary>
    internal static ObjectId PickViewport(Document document)
    {
        Editor editor = document.Editor;
        PromptSelectionResult implied = editor.SelectImplied();
        if (implied.Status == PromptStatus.OK)
        {
            using SelectionSet selected = implied.Value;
            if (selected is not null && selected.Count == 1)
            {
                ObjectId id = selected.GetObjectIds()[0];
                using Transaction t = document.Database.TransactionManager.StartTransaction();
                if (t.GetObject(id, OpenMode.ForRead) is Viewport v && v.Number != 1) return id;
            }
        }
        if (!document.Database.TileMode && Convert.ToInt32(Application.GetSystemVariable("CVPORT")) > 1) return editor.CurrentViewportObjectId;
        PromptEntityOptions options = new PromptEntityOptions("\n选择当前布局的浮动视口：");
        options.SetRejectMessage("\n请选择浮动视口。");
        options.AddAllowedClass(typeof(Viewport), true);
        PromptEntityResult entity = editor.GetEntity(options);
        // Any non-OK status, including an empty response, becomes OperationCanceledException.
        Require(entity.Status);
        return entity.ObjectId;
    }

    /// <summary>
    /// Mode 0 picks one model point inside the viewport and one paper point; mode 1 picks two of
    /// each. The result lists model points first, then paper points, in the index order the Analyze
    /// calls expect.
    /// </summary>
    private static ViewportPoint[] PickAlignment(Document document, ObjectId id, int mode)
    {
        if (mode == 2) throw new ArgumentException("指定比例模式无需拾取点。");
        string layoutName;
        using (Transaction t = document.Database.TransactionManager.StartTransaction())
        {
            Viewport current = ViewportCad.RequireViewport(document.Database, t, id);
            BlockTableRecord owner = (BlockTableRecord)t.GetObject(current.OwnerId, OpenMode.ForRead);
            layoutName = ((Layout)t.GetObject(owner.LayoutId, OpenMode.ForRead)).LayoutName;
        }
        ViewportHostState.Paper(document, layoutName);
        // Model points are picked through the activated floating viewport. Each pick re-checks
        // that this viewport is still active.
        ViewportHostState.ActivateFloatingViewport(document, id);
        ViewportPoint m1 = PickPoint(document, "模型第一点", () => ViewportHostState.RequireFloatingViewport(document, id));
        // In mode 0 the second points stay default and are not returned.
        ViewportPoint m2 = mode == 1 ? PickPoint(document, "模型第二点", () => ViewportHostState.RequireFloatingViewport(document, id)) : default;
        // Paper points are picked only after leaving the viewport, so they are in layout
        // coordinates.
        document.Editor.SwitchToPaperSpace();
        ViewportPoint p1 = PickPoint(document, "纸面第一点", () => ViewportHostState.RequirePaperLayout(document, layoutName));
        ViewportPoint p2 = mode == 1 ? PickPoint(document, "纸面第二点", () => ViewportHostState.RequirePaperLayout(document, layoutName)) : default;
        return mode == 1 ? [m1, m2, p1, p2] : [m1, p1];
    }

    /// <summary>
    /// Builds an axis-aligned rectangle in the current UCS at the first point's elevation. The
    /// corners run counterclockwise from the minimum corner and are transformed to world
    /// coordinates.
    /// </summary>
    private static ViewportRange PickRectangle(Document document, int index)
    {
        Matrix3d ucs = document.Editor.CurrentUserCoordinateSystem;
        PromptPointResult first = document.Editor.GetPoint("\n范围为当前 UCS 二维矩形，高程取首点。指定第一角点：");
        Require(first.Status);
        PromptPointResult second = document.Editor.GetCorner(new PromptCornerOptions("\n指定另一角点：", first.Value));
        Require(second.Status);
        // The points are in UCS and are transformed by the matrix captured before prompting, so a
        // UCS change during the pick would make them inconsistent.
        if (!ucs.Equals(document.Editor.CurrentUserCoordinateSystem)) throw new InvalidOperationException("拾取期间 UCS 已变化，请重新拾取。");
        double xmin = Math.Min(first.Value.X, second.Value.X), xmax = Math.Max(first.Value.X, second.Value.X);
        double ymin = Math.Min(first.Value.Y, second.Value.Y), ymax = Math.Max(first.Value.Y, second.Value.Y), z = first.Value.Z;
        Point3d[] points =
        [
            new Point3d(xmin, ymin, z), new Point3d(xmax, ymin, z), new Point3d(xmax, ymax, z), new Point3d(xmin, ymax, z)
        ];
        return new ViewportRange("矩形范围 " + index, points.Select(p => ViewportCad.Point(p.TransformBy(ucs))), false);
    }

    /// <summary>
    /// Calls verifyContext before and after the prompt, so a pick made after the layout or viewport
    /// changed is rejected. The point is returned in world coordinates.
    /// </summary>
    private static ViewportPoint PickPoint(Document document, string prompt, Action? verifyContext = null)
    {
        ViewportHostState.RequireDocument(document);
        verifyContext?.Invoke();
        Matrix3d ucs = document.Editor.CurrentUserCoordinateSystem;
        PromptPointResult point = document.Editor.GetPoint("\n" + prompt + "：");
        Require(point.Status);
        ViewportHostState.RequireDocument(document);
        verifyContext?.Invoke();
        if (!ucs.Equals(document.Editor.CurrentUserCoordinateSystem)) throw new InvalidOperationException("拾点时 UCS 已变化。");
        return ViewportCad.Point(point.Value.TransformBy(ucs));
    }

    private static void RequirePlanView(Document document)
    {
        using ViewTableRecord view = document.Editor.GetCurrentView();
        Vector3d direction = view.ViewDirection.GetNormal();
        Vector3d extrusion = document.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis.GetNormal();
        // Accepts only a non-perspective view looking along +Z, with a UCS whose Z axis is +Z,
        // each within 1e-10 per component. That allows a UCS rotated only about Z.
        if (view.PerspectiveEnabled || Math.Abs(direction.X) > 1e-10 || Math.Abs(direction.Y) > 1e-10 || direction.Z <= 0 || Math.Abs(extrusion.X) > 1e-10 || Math.Abs(extrusion.Y) > 1e-10 || extrusion.Z <= 0)
            throw new InvalidOperationException("首期范围拾取需要朝正 Z 的二维正交视图和绕 Z 旋转的 UCS。");
    }

    private static void Require(PromptStatus status)
    {
        // The pick handler in Run treats this as a user cancel and returns to the draft.
        if (status != PromptStatus.OK) throw new OperationCanceledException();
    }

    /// <summary>
    /// A distinct type lets the catch in Run tell restore failures apart from ordinary input
    /// errors.
    /// </summary>
    private sealed class RestoreFailureException : InvalidOperationException
    {
        internal RestoreFailureException(Exception inner)
            : base("临时拾取的交互状态恢复失败，本次操作结束。", inner)
        {
        }
    }
}
