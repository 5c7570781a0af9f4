/*
 * Registers AutoCAD commands that create, edit, reshape and export hatches. Most follow the same
 * path: pick objects, gather choices on the command line or in a modal WPF window, ask
 * HatchToolsService for a preview, show it, ask for confirmation, then let the service write and
 * regenerate the view. The prompt helpers turn a cancelled or failed prompt into
 * OperationCanceledException, so each command's outer catch reports a cancel without writing
 * anything, while other exceptions are reported through Failure. Where a preview is drawn, a
 * disposable scope class draws it as transient graphics, and its using block ends before the
 * service writes. Window-based commands capture the document, working database and current space
 * at the start and check them again after modal dialogs and picks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Hatches.Tools.Interaction;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.CAD.Kit.Hatches.Tools.Services;
using Alrato.CAD.Kit.Hatches.Tools.Views;
using Alrato.UI.CAD.Layers;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Windows;
using Alrato.UI.Wpf.Theming;
using Exception = System.Exception;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Hatches.Tools.Commands;

/// <summary>
/// In-place HATCH editing commands.
/// </summary>
public static class HatchCommands
{
    /// <summary>
    /// Converts degrees to radians: an entered 90 becomes 90 × π/180 ≈ 1.5708, and dividing by this
    /// constant turns stored radians back into degrees for messages.
    /// </summary>
    private const double RadiansPerDegree = Math.PI / 180d;

    /// <summary>
    /// Draws the resulting boundaries as transient outlines until disposed.
    /// </summary>
    private sealed class BoundaryOutlines : IDisposable
    {
        private const short PreviewColorIndex = 3;
        private const int PreviewSubmode = 129;

        private readonly TransientManager _manager;
        /// <summary>
        /// Holds only the outlines the host accepted; these are the ones erased and disposed later,
        /// so a curve that failed to add never enters this list.
        /// </summary>
        private readonly List<Polyline> _curves = new();
        private readonly IntegerCollection _viewports = new();
        /// <summary>
        /// Makes Dispose idempotent, since the constructor's failure path may already have called
        /// it before any caller could.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Builds one transient polyline for each ring of each part of each plan item, placed on
        /// that item's original hatch plane through its normal and elevation.
        /// </summary>
        internal BoundaryOutlines(HatchBoundaryPreview plan)
        {
            _manager = TransientManager.CurrentTransientManager
                ?? throw new NotSupportedException("宿主没有临时轮廓管理器。");
            try
            {
                // Rings nest as item → part → ring, and each ring becomes its own curve, so a plan
                // of two items with one part of three rings each yields six outlines.
                foreach (var item in plan.Items)
                    foreach (var part in item.Parts)
                        foreach (var ring in part)
                        {
                            var normal = item.Original.Normal;
                            var curve = HatchBoundaryAccess.Polyline(
                                ring,
                                new Vector3d(normal.X, normal.Y, normal.Z),
                                item.Original.Elevation);
                            // Until the curve is stored in _curves, this block owns it: a refused
                            // or failed add disposes it here, because Dispose would never see it.
                            try
                            {
                                curve.ColorIndex = PreviewColorIndex;
                                // A false result from AddTransient is turned into an exception so
                                // that it reaches the same cleanup path as a thrown error.
                                if (!_manager.AddTransient(
                                    curve,
                                    TransientDrawingMode.DirectShortTerm,
                                    PreviewSubmode,
                                    _viewports))
                                    throw new NotSupportedException("宿主未接受边界轮廓预览。");
                            }
                            catch
                            {
                                curve.Dispose();
                                throw;
                            }
                            _curves.Add(curve);
                        }
            }
            catch (Exception preview)
            {
                // Outlines already shown are erased before the exception leaves the constructor,
                // because no caller will hold the object to dispose it. If that cleanup fails too,
                // both errors travel together in an AggregateException; otherwise the original
                // preview error is rethrown unchanged.
                try { Dispose(); }
                catch (Exception cleanup) { throw new AggregateException("边界预览失败且清理未完成。", preview, cleanup); }
                throw;
            }
        }

        /// <summary>
        /// Erases and disposes each outline, carrying on past failures so every stored curve is
        /// released; errors are gathered instead of stopping the loop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Keeps the first cleanup error; each later one wraps it, so two failures give
            // AggregateException(first, second), and a third wraps that result again.
            Exception? first = null;
            foreach (var curve in _curves)
            {
                try
                {
                    // A false result means the host kept the outline on screen, which is recorded
                    // as an error for that curve; the finally still disposes the curve.
                    if (!_manager.EraseTransient(curve, _viewports))
                        throw new InvalidOperationException("宿主未清除边界轮廓，请刷新视图。");
                }
                catch (Exception cleanup) { first = first is null ? cleanup : new AggregateException(first, cleanup); }
                finally { curve.Dispose(); }
            }
            _curves.Clear();
            _viewports.Clear();
            // The gathered error is thrown only after every curve has been tried and both
            // collections are emptied, so a repeated Dispose finds nothing left to release.
            if (first is not null) throw first;
        }
    }

    /// <summary>
    /// Runs Dig, Fill or Separate: prepares a boundary plan, reports its areas and counts, shows
    /// outlines while asking for confirmation, then applies it. Any operation value other than
    /// Separate or Fill is handled as Dig.
    /// </summary>
    private static void ChangeBoundary(Editor editor, Database database,
        HatchToolsService service, ObjectId[] ids, string operation)
    {
        HatchBoundaryPreview plan;
        // Separate is the only operation here that takes several hatches into one plan.
        if (operation == "Separate") plan = service.PrepareSeparate(database, ids);
        else
        {
            if (ids.Length != 1)
                throw new ArgumentException("开洞或补洞一次选择一个填充；分离可多选。");
            // The original is inspected first because DigRing needs its normal and elevation to
            // map picked points into the hatch's OCS.
            var original = service.Inspect(database, ids[0]);
            if (operation == "Fill")
                plan = service.PrepareFill(database, ids[0], WorldPoint(editor));
            else
            {
                // Rectangle, Circle and Polygon build a single ring from picks, while Select uses
                // existing closed curves as hole boundaries; Enter alone chooses Rectangle.
                var mode = Choice(editor, "\n开洞边界", "Rectangle",
                    ("Rectangle", "矩形(Rectangle)"), ("Circle", "圆(Circle)"),
                    ("Polygon", "多边形(Polygon)"), ("Select", "选择闭合边界(Select)"));
                plan = mode == "Select"
                    ? service.PrepareDig(database, ids[0], SelectCreateBoundaries(editor))
                    : service.PrepareDig(database, ids[0], [DigRing(editor, original, mode)]);
            }
        }
        editor.WriteMessage("\n{0}：原填充 {1} 个，面积 {2:G12} → {3:G12}；新增 Hatch {4} 个、保留生成边界 {5} 个。",
            operation == "Dig" ? "开洞" : operation == "Fill" ? "补洞" : "分离",
            plan.Items.Count, plan.BeforeArea, plan.AfterArea,
            plan.NewHatchCount, plan.GeneratedBoundaryCount);
        editor.WriteMessage("\n保留原 Hatch 身份、图案、平面和用户边界；分离后续部分原生复制属性及附加数据。轮廓预览不隐藏原填充。");
        // When the plan changes no hatch, nothing is written, and neither outlines nor the
        // confirmation prompt are shown.
        if (plan.ChangedCount == 0)
        {
            editor.WriteMessage("\n各填充已经是独立区域，未写入图纸。\n");
            return;
        }
        // The outlines exist only while Confirm waits. They are erased when the using block ends,
        // before ApplyBoundary writes, and a cancel in Confirm erases them as the exception leaves
        // the block.
        using (new BoundaryOutlines(plan))
            Confirm(editor);
        // ApplyBoundary receives the same plan the user just saw; nothing is prepared again
        // between confirmation and writing.
        var result = service.ApplyBoundary(database, plan);
        editor.WriteMessage("\n已修改 {0} 个填充，新增 {1} 个填充和 {2} 条边界；本次可一次撤销。\n",
            result.ModifiedHatches.Count, result.NewHatches.Count,
            result.GeneratedBoundaries.Count);
        Refresh(editor);
    }

    /// <summary>
    /// Builds the hole ring in the original hatch's OCS from the user's picks for the chosen shape;
    /// each picked point must lie on the hatch plane.
    /// </summary>
    private static HatchRing DigRing(Editor editor, HatchInspection original, string mode)
    {
        // Takes a UCS pick, moves it to world coordinates with the current UCS matrix, then into
        // the hatch OCS through WorldToPlane of the hatch normal. The resulting Z must match the
        // hatch elevation within 1e-8, otherwise the pick is refused.
        HatchPoint P(string message)
        {
            var result = editor.GetPoint(message);
            Require(result.Status);
            var value = result.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            var ocs = value.TransformBy(
                Matrix3d.WorldToPlane(new Vector3d(original.Normal.X, original.Normal.Y, original.Normal.Z)));
            if (Math.Abs(ocs.Z - original.Elevation) > 1e-8)
                throw new ArgumentException("开洞点不在原填充平面上，请使用共面 UCS 或捕捉平面内点。");
            return new HatchPoint(ocs.X, ocs.Y);
        }
        if (mode == "Rectangle")
        {
            var first = P("\n指定矩形第一角点（沿填充 OCS 轴线）: ");
            var opposite = P("\n指定矩形另一角点: ");
            // Corners run along the OCS axes: picks (0,0) and (4,3) give (0,0), (4,0), (4,3),
            // (0,3), so the rectangle is never rotated against the hatch OCS.
            return new HatchRing(new[]
            {
                new HatchVertex(first.X, first.Y), new HatchVertex(opposite.X, first.Y),
                new HatchVertex(opposite.X, opposite.Y), new HatchVertex(first.X, opposite.Y)
            });
        }
        if (mode == "Circle")
        {
            var center = P("\n指定开洞圆心: ");
            // The radius prompt refuses zero and negative values, so the radius is always greater
            // than 0.
            double radius = Number(editor, "\n输入开洞半径（图纸单位）: ", true);
            // The circle is stored as two vertices at the ends of its horizontal diameter, each
            // with 1 as the third argument: center (5,5) and radius 2 give (3,5) and (7,5).
            return new HatchRing(new[] { new HatchVertex(center.X - radius, center.Y, 1),
                new HatchVertex(center.X + radius, center.Y, 1) });
        }
        var vertices = new List<HatchVertex>();
        // Polygon loop: Enter with no point ends it, the Undo keyword drops the last vertex (or
        // does nothing when there are none), and any other non-OK status cancels.
        while (true)
        {
            var options = new PromptPointOptions("\n指定多边形顶点，完成回车 [撤回(Undo)]: ")
            { AllowNone = true };
            options.Keywords.Add("Undo");
            var point = editor.GetPoint(options);
            if (point.Status == PromptStatus.None) break;
            if (point.Status == PromptStatus.Keyword)
            {
                if (vertices.Count > 0) vertices.RemoveAt(vertices.Count - 1);
                continue;
            }
            Require(point.Status);
            // Repeats the UCS → world → OCS conversion and plane check of P, because this prompt
            // also has to accept None and keywords.
            var value = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            var ocs = value.TransformBy(
                Matrix3d.WorldToPlane(new Vector3d(original.Normal.X, original.Normal.Y, original.Normal.Z)));
            if (Math.Abs(ocs.Z - original.Elevation) > 1e-8)
                throw new ArgumentException("多边形顶点不在填充平面上。");
            vertices.Add(new HatchVertex(ocs.X, ocs.Y));
        }
        // Only the vertex count is checked here; having fewer than three after undos is an error,
        // not a cancel.
        if (vertices.Count < 3) throw new ArgumentException("多边形至少需要三个不重复顶点。");
        return new HatchRing(vertices);
    }
    /// <summary>
    /// Command-line hatch editing entry point.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadHatchEdit", CommandFlags.UsePickSet)]
    public static void Edit()
    {
        var document = CadApplication.DocumentManager.MdiActiveDocument;
        // With no active document the command returns without a message.
        if (document == null) return;
        var editor = document.Editor;
        try
        {

        // The hatch ids are read once, and both PrepareEdit calls and ApplyEdit use this same
        // array.
        var selected = Select(editor);
        var service = new HatchToolsService();
        // An empty patch only loads the selection, so the number of readable hatches can be
        // reported before any field is chosen.
        var preview = service.PrepareEdit(document.Database, selected, new HatchEditPatch());
        editor.WriteMessage("\n已读取 {0} 个填充；未选择的字段保持原值。角度相对于每个填充的 OCS。", preview.Items.Count);
        // Each option replaces the patch with a copy that sets one more field. Fields never chosen
        // stay null, and choosing a field twice keeps the later value.
        var patch = new HatchEditPatch();
        while (true)
        {
            // Pressing Enter chooses Review, which ends the loop.
            string option = Choice(editor, "\n设置要修改的字段", "Review",
                ("Pattern", "图案(Pattern)"), ("Scale", "比例(Scale)"),
                ("Angle", "角度(Angle)"), ("Origin", "原点(Origin)"),
                ("Layer", "图层(Layer)"), ("Order", "绘制次序(Order)"),
                ("Match", "提取参数(Match)"), ("Review", "查看并确认(Review)"));
            if (option == "Review") break;
            patch = option switch
            {
                "Pattern" => Pattern(editor, patch),
                "Scale" => patch with { Scale = Number(editor, "\n输入图案比例（不换算图纸或注释单位）: ", true) },
                "Angle" => patch with { AngleRadians = Number(editor, "\n输入相对于填充 OCS 的角度（度）: ", false) * RadiansPerDegree },
                "Origin" => patch with { Origin = WorldPoint(editor) },
                "Layer" => patch with { LayerName = Text(editor, "\n输入已存在的目标图层名称: ") },
                "Order" => patch with { DrawOrder = Choice(editor, "\n所选填充绘制次序", "Back",
                    ("Back", "置底(Back)"), ("Front", "置顶(Front)")) == "Back"
                    ? HatchDrawOrder.Back : HatchDrawOrder.Front },
                "Match" => Match(editor, document.Database, service, patch),
                _ => throw new InvalidOperationException("未知参数字段。")
            };
        }
        // The real preview is built from the finished patch, and its ChangedCount decides whether
        // anything would be written.
        var confirmed = service.PrepareEdit(document.Database, selected, patch);
        // The summary lists only the fields set in the patch, in a fixed order; the origin is
        // named without its coordinates.
        var fields = new List<string>();
        if (patch.PatternName is not null) fields.Add("图案=" + patch.PatternName);
        if (patch.Scale is not null) fields.Add("比例=" + patch.Scale.Value.ToString("G9"));
        if (patch.AngleRadians is not null)
            fields.Add("OCS 角度=" + (patch.AngleRadians.Value / RadiansPerDegree).ToString("G9") + "°");
        if (patch.Origin is not null) fields.Add("原点=本次指定的世界坐标点");
        if (patch.LayerName is not null) fields.Add("图层=" + patch.LayerName);
        if (patch.DrawOrder is not null)
            fields.Add("绘制次序=" + (patch.DrawOrder == HatchDrawOrder.Back ? "置底" : "置顶"));
        editor.WriteMessage("\n授权字段：{0}。预计修改 {1} 个，未变化 {2} 个。",
            fields.Count == 0 ? "无" : string.Join("；", fields),
            confirmed.ChangedCount, confirmed.Items.Count - confirmed.ChangedCount);
        if (confirmed.ChangedCount == 0)
        {
            editor.WriteMessage("\n没有实际变化，未写入图纸。\n");
            return;
        }
        // Confirm throws OperationCanceledException unless Apply is chosen, so ApplyEdit is
        // reached only after an explicit Apply.
        Confirm(editor);
        var changed = service.ApplyEdit(document.Database, confirmed);
        editor.WriteMessage("\n已修改 {0} 个填充；本次操作可一次撤销。\n", changed);
        Refresh(editor);
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n已取消，本次未提交修改。\n");
        }
        catch (NotSupportedException exception)
        {
            // NotSupportedException is caught ahead of the general case to give its own message;
            // neither path rethrows.
            Failure(editor, "当前对象不支持本操作", exception);
        }
        catch (Exception exception)
        {
            Failure(editor, "填充编辑未完成，本次未提交修改", exception);
        }
    }

    /// <summary>
    /// Inspects, extracts, digs, fills, separates or exports the pattern of the selected hatches,
    /// depending on one keyword; Enter means Inspect.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadHatchBoundary", CommandFlags.UsePickSet)]
    public static void Boundary()
    {
        var document = CadApplication.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;
        try
        {
            var selected = Select(editor);
            var service = new HatchToolsService();
            string option = Choice(editor, "\n边界/图案操作", "Inspect",
                ("Inspect", "只读检查(Inspect)"), ("Extract", "提取边界(Extract)"),
                ("Dig", "开洞(Dig)"), ("Fill", "补洞(Fill)"),
                ("Separate", "分离(Separate)"), ("Pat", "导出图案(Pat)"));
            // Pat export runs before the single-hatch inspection because ExportPattern makes its
            // own one-hatch check.
            if (option == "Pat")
            {
                ExportPattern(editor, document.Database, service, selected);
                return;
            }
            // Only a single selection is inspected; with several hatches original stays null, and
            // only Separate can go on.
            var original = selected.Length == 1
                ? service.Inspect(document.Database, selected[0]) : null;
            if (original is not null)
                editor.WriteMessage("\n填充 {0}：{1}，边界 {2} 个，填充面积 {3:G12} 平方图纸单位，孤岛样式 {4}，{5}。",
                    original.Handle, original.PatternName, original.Rings.Count, original.Area,
                    original.IslandStyle, original.Associative ? "关联填充" : "非关联填充");
            // A multi-selection still reaches ChangeBoundary, which accepts it for Separate and
            // rejects it for Dig and Fill.
            if (option is "Dig" or "Fill" or "Separate")
            {
                ChangeBoundary(editor, document.Database, service, selected, option);
                return;
            }
            if (original is null)
                throw new ArgumentException("检查或提取一次选择一个填充；分离可多选。");
            if (option == "Inspect")
            {
                editor.WriteMessage("\n检查完成，未写入图纸。\n");
                return;
            }
            // Extract creates one closed polyline for each ring the inspection reported.
            editor.WriteMessage("\n将在原填充图层新建 {0} 个闭合 Polyline；保留原填充和既有边界。",
                original.Rings.Count);
            Confirm(editor);
            var result = service.ExtractBoundaries(document.Database, original);
            editor.WriteMessage("\n已提取 {0} 个边界；原填充及其关联保持。\n", result.Count);
            Refresh(editor);
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n已取消，本次未提交修改。\n");
        }
        catch (NotSupportedException exception)
        {
            Failure(editor, "当前边界不支持本操作", exception);
        }
        catch (Exception exception)
        {
            Failure(editor, "边界操作未完成，本次未提交修改", exception);
        }
    }

    /// <summary>
    /// Sets the pattern name and whether it is custom together; the name is not checked here.
    /// </summary>
    private static HatchEditPatch Pattern(Editor editor, HatchEditPatch patch)
    {
        // Enter chooses Predefined.
        bool custom = Choice(editor, "\n图案来源", "Predefined",
            ("Predefined", "内置图案(Predefined)"),
            ("Custom", "已安装的自定义 PAT(Custom)")) == "Custom";
        return patch with
        {
            PatternName = Text(editor, "\n输入可解析的本机图案名称（实心填充输入 SOLID）: "),
            CustomPattern = custom
        };
    }

    /// <summary>
    /// Copies one field from a picked source hatch into the patch; copying several fields takes one
    /// Match pass for each.
    /// </summary>
    private static HatchEditPatch Match(Editor editor, Database database,
        HatchToolsService service, HatchEditPatch patch)
    {
        var source = service.Inspect(database, PickHatchForMatch(editor));
        string choice = Choice(editor, "\n选择明确复制的字段", "Scale",
            ("Pattern", "图案(Pattern)"), ("Scale", "比例(Scale)"), ("Angle", "局部角度(Angle)"),
            ("Origin", "世界原点(Origin)"), ("Layer", "图层(Layer)"));
        // User-defined patterns are refused only for the Pattern field; the other fields can still
        // be copied from such a source.
        if (choice == "Pattern" && source.PatternType == "UserDefined")
            throw new NotSupportedException("用户定义间距/双向图案尚未纳入图案替换；其他字段可分别提取。");
        return choice switch
        {
            "Pattern" => patch with
            {
                PatternName = source.PatternName,
                CustomPattern = source.PatternType == "CustomDefined"
            },
            "Scale" => patch with { Scale = source.Scale },
            "Angle" => patch with { AngleRadians = source.AngleRadians },
            "Origin" => patch with { Origin = MatchWorldOrigin(source) },
            "Layer" => patch with { LayerName = source.LayerName },
            _ => throw new InvalidOperationException("未知复制字段。")
        };
    }

    private static ObjectId PickHatchForMatch(Editor editor)
    {
        var options = new PromptEntityOptions("\n选择参数来源 Hatch: ");
        options.SetRejectMessage("\n请选择普通填充。");
        // The second argument asks for an exact class match, so only Hatch entities themselves can
        // be picked; other picks get the reject message.
        options.AddAllowedClass(typeof(Hatch), true);
        var result = editor.GetEntity(options);
        Require(result.Status);
        return result.ObjectId;
    }

    /// <summary>
    /// Lifts the source's 2D OCS origin to 3D, using the elevation as Z, then maps it to world with
    /// PlaneToWorld of the source normal. This reverses the WorldToPlane step used for picked
    /// points.
    /// </summary>
    private static HatchWorldPoint MatchWorldOrigin(HatchInspection source)
    {
        var normal = new Vector3d(source.Normal.X, source.Normal.Y, source.Normal.Z);
        var origin = new Point3d(source.Origin.X, source.Origin.Y, source.Elevation)
            .TransformBy(Matrix3d.PlaneToWorld(normal));
        return new HatchWorldPoint(origin.X, origin.Y, origin.Z);
    }

    /// <summary>
    /// Returns the implied HATCH selection or prompts for hatches.
    /// </summary>
    private static ObjectId[] Select(Editor editor)
    {
        // A pickfirst set is used when there is one; the HATCH type filter applies only to the
        // prompted selection.
        var implied = editor.SelectImplied();
        if (implied.Status != PromptStatus.OK)
        {
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择普通 Hatch: ",
                RejectObjectsFromNonCurrentSpace = true
            };
            implied = editor.GetSelection(options, new SelectionFilter(
                new[] { new TypedValue((int)DxfCode.Start, "HATCH") }));
        }
        // A cancelled or empty selection prompt becomes OperationCanceledException here.
        Require(implied.Status);
        using (var selection = implied.Value)
        {
            var ids = selection.GetObjectIds();
            // The pickfirst set is cleared once read, so later prompts in the same command do not
            // pick it up again.
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
            return ids;
        }
    }

    /// <summary>
    /// Shows a keyword prompt and returns the chosen keyword, or defaultValue when Enter is pressed
    /// with no input. Each keyword serves as both its global and local name, with the label as the
    /// shown text.
    /// </summary>
    private static string Choice(Editor editor, string message, string defaultValue,
        params (string keyword, string label)[] choices)
    {
        var options = new PromptKeywordOptions(message) { AllowNone = true };
        foreach (var choice in choices) options.Keywords.Add(choice.keyword, choice.keyword, choice.label);
        options.Keywords.Default = defaultValue;
        var result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return defaultValue;
        // Escape or any other non-OK status becomes a cancel through Require.
        Require(result.Status);
        return result.StringResult;
    }

    /// <summary>
    /// Reads a double; with positive set, the prompt itself refuses zero and negatives, so callers
    /// get values above 0. Empty input is never accepted.
    /// </summary>
    private static double Number(Editor editor, string message, bool positive)
    {
        var options = new PromptDoubleOptions(message)
        {
            AllowNone = false,
            AllowZero = !positive,
            AllowNegative = !positive
        };
        var result = editor.GetDouble(options);
        Require(result.Status);
        return result.Value;
    }

    /// <summary>
    /// Reads a line that may contain spaces; a blank or whitespace-only answer counts as a cancel,
    /// and surrounding whitespace is trimmed off the result.
    /// </summary>
    private static string Text(Editor editor, string message)
    {
        var result = editor.GetString(new PromptStringOptions(message) { AllowSpaces = true });
        Require(result.Status);
        if (string.IsNullOrWhiteSpace(result.StringResult)) throw new OperationCanceledException();
        return result.StringResult.Trim();
    }

    private static HatchWorldPoint WorldPoint(Editor editor)
    {
        var result = editor.GetPoint("\n指定填充平面上的新原点: ");
        Require(result.Status);
        // The pick arrives in UCS; applying the current UCS matrix gives world coordinates, which
        // is the form the services and patches receive.
        var value = result.Value.TransformBy(editor.CurrentUserCoordinateSystem);
        return new HatchWorldPoint(value.X, value.Y, value.Z);
    }

    private static void Confirm(Editor editor)
    {
        // Cancel is the default, so pressing Enter alone never applies.
        if (Choice(editor, "\n确认执行", "Cancel",
                ("Apply", "应用(Apply)"), ("Cancel", "取消(Cancel)")) != "Apply")
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Logs the status, then turns anything but OK (Cancel, None, Keyword or Error) into
    /// OperationCanceledException, which the commands report as a cancel.
    /// </summary>
    private static void Require(PromptStatus status)
    {
        Debug.WriteLine($"[FsCadHatch] prompt status={status}");
        if (status != PromptStatus.OK) throw new OperationCanceledException();
    }

    /// <summary>
    /// Runs only after a write. A regeneration failure is reported but not rethrown, because the
    /// drawing change is already committed and must not be shown as failed.
    /// </summary>
    private static void Refresh(Editor editor)
    {
        try
        {
            editor.Regen();
        }
        catch (Exception exception)
        {
            Failure(editor, "修改已经提交，图形刷新失败，请执行 REGEN", exception);
        }
    }

    /// <summary>
    /// Writes the full exception to the debug log but shows only its Message on the command line.
    /// </summary>
    private static void Failure(Editor editor, string message, Exception exception)
    {
        Debug.WriteLine("[FsCadHatch] " + exception);
        editor.WriteMessage("\n{0}：{1}\n", message, exception.Message);
    }

    /// <summary>
    /// Command-line creation; the next command runs the same flow through the modal creation
    /// window.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadHatchCreate", CommandFlags.UsePickSet)]
    public static void Create() => RunCreate(false);

    [CommandMethod("FsCadKit", "FsCadHatchCreateUi", CommandFlags.UsePickSet)]
    public static void CreateWithWindow() => RunCreate(true);

    /// <summary>
    /// Creates one hatch from selected closed curves or a traced region. Options start from
    /// defaults and change in a loop, on the command line or in HatchCreateWindow. Each pass
    /// prepares a fresh preview, shows it as a transient hatch and asks Apply, Edit or Cancel, and
    /// only Apply writes, after a final verification.
    /// </summary>
    private static void RunCreate(bool useWindow)
    {
        var document = CadApplication.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var database = document.Database;
        var editor = document.Editor;
        // Captured once: EnsureDialogSafeTarget compares against these to detect a switch of
        // drawing, working database or space while a dialog or prompt was open.
        var space = database.CurrentSpaceId;
        void EnsureDialogSafeTarget()
        {
            var active = CadApplication.DocumentManager.MdiActiveDocument;
            if (!ReferenceEquals(active, document) || !ReferenceEquals(HostApplicationServices.WorkingDatabase, database) ||
                database.CurrentSpaceId != space)
                throw new InvalidOperationException("当前图纸、工作数据库或空间已切换，请重新运行填充创建。");
        }
        try
        {
            var service = new HatchToolsService();
            string source = Choice(editor, "\n创建边界来源", "Select",
                ("Select", "选择闭合边界(Select)"), ("Point", "点取封闭区域(Point)"));
            // The window variant checks the target around each interactive step; the command-line
            // variant skips these checks.
            if (useWindow) EnsureDialogSafeTarget();
            var selected = source == "Select" ? SelectCreateBoundaries(editor) : Array.Empty<ObjectId>();
            // Point mode traces rings in the database; in window mode the check is passed in as a
            // callback so tracing can verify the target too.
            var pointSource = source == "Point"
                ? HatchPointSource.Trace(
                    database,
                    editor,
                    useWindow ? new Action(EnsureDialogSafeTarget) : null)
                : null;
            if (useWindow) EnsureDialogSafeTarget();
            var options = new HatchCreateOptions();
            // Prepares from whichever source exists, with the options current at the time of the
            // call. A traced source is then attached to each new result.
            HatchCreatePreview Prepare()
            {
                var result = pointSource is null
                    ? service.PrepareCreate(database, selected, options)
                    : service.PrepareCreate(database, pointSource.Rings, pointSource.Plane, options);
                pointSource?.Attach(database, editor, result);
                return result;
            }
            // The command-line path needs a preview at once for its plane; the window path builds
            // previews only when asked.
            var preview = useWindow ? null : Prepare();
            // The hatch catalog is read once for the window; the command line does not use it.
            var originals = useWindow ? HatchEditCatalog.Read(database) : null;
            // error and originDraft carry state from one window pass to the next: a message shown
            // in the reopened window, and an origin draft taken from the window.
            string? error = null;
            HatchCreateOriginDraft? originDraft = null;
            if (!useWindow)
                editor.WriteMessage("\n图案 SOLID，比例 1，OCS 角度 0°，非注释、非关联；不换算图纸或注释单位。目标为当前图层。\n");
            while (true)
            {
                if (useWindow)
                {
                    EnsureDialogSafeTarget();
                    // Layers are snapshotted on each pass, so a reopened window sees the current
                    // layer list.
                    var layers = new HatchEditLayerSnapshot(
                        CadLayerSnapshotProvider.Default.GetLayersSnapshot(document.UnmanagedObject));
                    var window = new HatchCreateWindow(
                        options,
                        pointSource is not null,
                        originals!,
                        layers,
                        CadThemeBridge.ReadCurrentVariant(),
                        ReadPatternFile,
                        error,
                        originDraft);
                    // Blocks until the window closes; the target is checked again because the user
                    // may have switched documents in the meantime.
                    CadModalWindow.Show(window);
                    EnsureDialogSafeTarget();
                    // Cancel ends the command. Otherwise the window's options replace the current
                    // ones, and the previous error is cleared.
                    if (window.Action == HatchCreateWindowAction.Cancel) throw new OperationCanceledException();
                    options = window.Options;
                    error = null;
                    originDraft = window.OriginDraft;
                    // PickOrigin picks a point on the creation plane and reopens the window
                    // without previewing; the plane comes from the traced source or, for selected
                    // curves, from a fresh preparation.
                    if (window.Action == HatchCreateWindowAction.PickOrigin)
                    {
                        try
                        {
                            var pickPlane = pointSource?.Plane ?? Prepare().Plane;
                            var origin = CreateOrigin(editor, pickPlane);
                            EnsureDialogSafeTarget();
                            options = options with { Origin = origin };
                            originDraft = null;
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled pick keeps the old origin and reports it in the next
                            // window instead of ending the command.
                            error = "已取消原点拾取，保留原值。";
                        }
                        catch (Exception exception) when (IsEditablePreviewError(exception))
                        {
                            // Expected validation errors are shown in the window too; other
                            // exceptions end the command through the outer catches.
                            error = exception.Message;
                        }
                        continue;
                    }
                }
                else if (!ReadCreateParameters(editor, preview!.Plane, ref options))
                {
                    continue;
                }
                HatchGraphicPreview graphic;
                try
                {
                    // Each pass prepares again with the current options and replaces the earlier
                    // preview.
                    preview = Prepare();
                    graphic = service.CreateGraphicPreview(database, preview);
                }
                catch (Exception exception) when (useWindow && IsEditablePreviewError(exception))
                {
                    // In window mode an invalid combination reopens the window with the message;
                    // on the command line the same error ends the command.
                    error = "无法预览：" + exception.Message;
                    continue;
                }
                string review;
                // The transient hatch lives only while the summary is shown and the review keyword
                // is read; it is erased when the block exits, including on a cancel.
                using (new HatchTransient(graphic))
                {
                    editor.WriteMessage(
                        "\n预览：{0}，比例 {1:G9}，OCS 角度 {2:G9}°，{3}；{4} 个环，填充面积 {5:G12} 平方图纸单位，{6}。\n将创建 1 个 Hatch、{7} 个独立边界；保留用户既有对象。",
                        options.PatternName, options.Scale, options.AngleRadians / RadiansPerDegree,
                        options.IslandStyle, preview.Rings.Count, preview.Area,
                        options.Associative ? "关联填充" : "非关联填充", preview.GeneratedBoundaryCount);
                    // With no explicit origin the summary shows (0,0).
                    var previewOrigin = options.Origin ?? new HatchPoint(0, 0);
                    editor.WriteMessage("\n目标图层：{0}；OCS 原点 ({1:G9}, {2:G9})，高程 {3:G9}。",
                        preview.LayerName, previewOrigin.X, previewOrigin.Y, preview.Plane.Elevation);
                    if (options.PatternFile is not null)
                        editor.WriteMessage("\nPAT 文件：{0}；图内图案名：{1}。",
                            options.PatternFile.Path, preview.ResolvedPatternName);
                    // Enter means Cancel; Edit loops back to the window or parameter menu with the
                    // same options.
                    review = Choice(editor, "\n确认创建", "Cancel",
                        ("Apply", "创建(Apply)"), ("Edit", "继续设置(Edit)"), ("Cancel", "取消(Cancel)"));
                }
                if (review == "Edit") continue;
                if (review != "Apply") throw new OperationCanceledException();
                if (useWindow) EnsureDialogSafeTarget();
                // A traced source is checked once more right before writing; the preview applied
                // is the one just shown.
                pointSource?.Verify(database, editor);
                var created = service.ApplyCreate(database, preview);
                editor.WriteMessage("\n已创建填充 {0} 和 {1} 个独立边界；本次操作可一次撤销。\n",
                    created.HatchId.Handle, created.GeneratedBoundaryIds.Count);
                Refresh(editor);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n已取消，本次未创建对象。\n");
        }
        catch (NotSupportedException exception)
        {
            Failure(editor, "当前边界不支持创建", exception);
        }
        catch (Exception exception)
        {
            Failure(editor, "填充创建未完成，本次未提交修改", exception);
        }
    }

    /// <summary>
    /// Expected validation and host refusal while rebuilding a visible preview.
    /// The previous draft remains available; unrelated exceptions and user breaks still propagate.
    /// </summary>
    private static bool IsEditablePreviewError(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or NotSupportedException or
            System.IO.IOException or System.IO.InvalidDataException ||
        exception is Autodesk.AutoCAD.Runtime.Exception cadException &&
            !cadException.ErrorStatus.ToString().EndsWith("UserBreak", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies one command-line parameter change to options through the ref argument and returns
    /// false. It returns true only for Preview (or Enter), leaving options unchanged.
    /// </summary>
    private static bool ReadCreateParameters(Editor editor, HatchPlaneDefinition plane,
        ref HatchCreateOptions options)
    {
        string option = Choice(editor, "\n创建参数", "Preview",
            ("Pattern", "图案(Pattern)"), ("Scale", "比例(Scale)"), ("Angle", "局部角度(Angle)"),
            ("Origin", "原点(Origin)"), ("Layer", "图层(Layer)"),
            ("Islands", "孤岛样式(Islands)"), ("Associate", "关联(Associate)"),
            ("Retain", "保留生成边界(Retain)"), ("Preview", "预览(Preview)"));
        if (option == "Preview") return true;
        options = option switch
        {
            "Pattern" => CreatePattern(editor, options),
            "Scale" => options with { Scale = Number(editor, "\n输入图案比例: ", true) },
            "Angle" => options with { AngleRadians = Number(editor, "\n输入相对于填充 OCS 的角度（度）: ", false) * RadiansPerDegree },
            "Origin" => options with { Origin = CreateOrigin(editor, plane) },
            "Layer" => options with { LayerName = Text(editor, "\n输入已存在的目标图层名称: ") },
            "Islands" => options with { IslandStyle = CreateStyle(editor) },
            "Associate" => options with { Associative = YesNo(editor, "\n是否关联边界（点取时将新建并保留边界）", options.Associative) },
            "Retain" => options with
            {
                RetainGeneratedBoundaries = YesNo(editor, "\n是否保留点取生成的独立边界",
                    options.RetainGeneratedBoundaries)
            },
            _ => throw new InvalidOperationException("未知创建参数。")
        };
        return false;
    }

    /// <summary>
    /// Works like Select, but the prompt filter admits lightweight polylines, circles, lines and
    /// arcs; whether they form closed rings is not checked here.
    /// </summary>
    private static ObjectId[] SelectCreateBoundaries(Editor editor)
    {
        var implied = editor.SelectImplied();
        if (implied.Status != PromptStatus.OK)
            implied = editor.GetSelection(
                new PromptSelectionOptions
                {
                    MessageForAdding = "\n选择闭合 Polyline、Circle 或 Line/Arc 闭合环: ",
                    RejectObjectsFromNonCurrentSpace = true
                },
                new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE,CIRCLE,LINE,ARC")
                }));
        Require(implied.Status);
        using (var selection = implied.Value)
        {
            var ids = selection.GetObjectIds();
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
            return ids;
        }
    }

    private static HatchCreateOptions CreatePattern(Editor editor, HatchCreateOptions options)
    {
        string source = Choice(editor, "\n图案来源", "Predefined",
            ("Predefined", "内置图案(Predefined)"),
            ("Custom", "已安装的自定义 PAT(Custom)"), ("File", "显式 PAT 文件(File)"));
        // For installed patterns any earlier PAT file is cleared, so only the name is carried
        // forward.
        if (source != "File")
            return options with
            {
                PatternName = Text(editor, "\n输入可解析的本机图案名称（实心输入 SOLID）: "),
                CustomPattern = source == "Custom", PatternFile = null
            };
        var filePrompt = new PromptOpenFileOptions("\n选择 PAT 文件（UTF-8 或带 BOM 的文本）: ")
        { Filter = "填充图案 (*.pat)|*.pat" };
        var file = editor.GetFileNameForOpen(filePrompt);
        Require(file.Status);
        // If the file is not valid UTF-8, the callback asks whether to read it again with the
        // local ANSI code page; declining cancels the command.
        var electedFile = ReadPatternFile(
            file.StringResult,
            codePage => Choice(
                editor,
                $"\n文件不是 UTF-8，是否按本机 ANSI（{codePage}）读取",
                "Cancel",
                ("Ansi", "使用本机 ANSI(Ansi)"), ("Cancel", "取消(Cancel)")) == "Ansi");
        // Every pattern in the file is listed before one is chosen.
        foreach (var candidate in electedFile.Patterns)
            editor.WriteMessage("\n{0}：{1}", candidate.Name, candidate.Description);
        // A file with exactly one pattern is chosen without a prompt; otherwise the typed name is
        // looked up with Find.
        var elected = electedFile.Patterns.Count == 1
            ? electedFile.Patterns[0]
            : electedFile.Find(Text(editor, "\n输入该文件中的图案名称: "));
        editor.WriteMessage("\n已选择 {0}（{1}）；不安装图案，不改变支持文件路径。",
            elected.Name, electedFile.Path);
        // Patterns from a file are always flagged custom, and the loaded file stays with the
        // options.
        return options with
        {
            PatternName = elected.Name, CustomPattern = true, PatternFile = electedFile
        };
    }

    /// <summary>
    /// Loads a PAT file as UTF-8 first; a DecoderFallbackException from that load starts the ANSI
    /// fallback. The creation window receives this same method for its own file loading.
    /// </summary>
    private static HatchPatFile ReadPatternFile(string path, Func<int, bool> confirmAnsi)
    {
        try { return HatchPatFiles.Load(path); }
        catch (DecoderFallbackException)
        {
            int codePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            if (!confirmAnsi(codePage)) throw new OperationCanceledException();
            // The encoding uses exception fallbacks, so an undecodable byte in the ANSI page also
            // fails instead of being replaced. CodePagesEncodingProvider supplies code pages that
            // .NET does not include by default, and a null result here is reported as unsupported.
            var encoding = CodePagesEncodingProvider.Instance.GetEncoding(
                codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                ?? throw new NotSupportedException("当前运行时不支持所选 ANSI 编码，请将 PAT 转为 UTF-8。");
            return HatchPatFiles.Load(path, encoding);
        }
    }

    /// <summary>
    /// Picks a world point and expresses it in the creation plane's OCS; a point more than 1e-8 off
    /// the plane's elevation is refused, and only X and Y are kept.
    /// </summary>
    private static HatchPoint CreateOrigin(Editor editor, HatchPlaneDefinition plane)
    {
        var value = WorldPoint(editor);
        var ocs = new Point3d(value.X, value.Y, value.Z)
            .TransformBy(Matrix3d.WorldToPlane(HatchCreationInput.Vector(plane.Normal)));
        if (Math.Abs(ocs.Z - plane.Elevation) > 1e-8) throw new ArgumentException("原点不在创建平面上。");
        return new HatchPoint(ocs.X, ocs.Y);
    }

    /// <summary>
    /// Enum.Parse relies on the keywords Normal, Outer and Ignore matching the HatchIslandStyle
    /// member names.
    /// </summary>
    private static HatchIslandStyle CreateStyle(Editor editor) =>
        (HatchIslandStyle)Enum.Parse(typeof(HatchIslandStyle), Choice(editor, "\n孤岛样式", "Normal",
            ("Normal", "交替填充(Normal)"), ("Outer", "仅最外区域(Outer)"), ("Ignore", "忽略内部边界(Ignore)")));

    /// <summary>
    /// The current value becomes the Enter default, so pressing Enter keeps it.
    /// </summary>
    private static bool YesNo(Editor editor, string message, bool value) =>
        Choice(editor, message, value ? "Yes" : "No", ("Yes", "是(Yes)"), ("No", "否(No)")) == "Yes";
    /// <summary>
    /// Edits one or more ordinary hatches through a modal WPF window.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadHatchEditWpf", CommandFlags.UsePickSet)]
    public static void EditWpf()
    {
        var document = CadApplication.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;
        var database = document.Database;
        // Captured before the window loop; EnsureDialogSafeTarget compares against this space, the
        // document and the working database.
        var space = database.CurrentSpaceId;
        try
        {
            var selected = Select(editor);
            void EnsureDialogSafeTarget()
            {
                var active = CadApplication.DocumentManager.MdiActiveDocument;
                if (!ReferenceEquals(active, document) || !ReferenceEquals(HostApplicationServices.WorkingDatabase, database) ||
                    database.CurrentSpaceId != space)
                    throw new InvalidOperationException("当前图纸或空间已变化，请重新选择填充。");
            }
            EnsureDialogSafeTarget();
            var service = new HatchToolsService();
            // Loads the selection with an empty patch to show current values; the same ids serve
            // every later preview and the final apply.
            var preview = service.PrepareEdit(database, selected, new HatchEditPatch());
            // Per-field summaries of the originals, refreshed after each successful Preview.
            var originals = GetOriginals(preview.Items);
            var draft = new HatchEditDraft();
            var catalog = HatchEditCatalog.Read(database);
            var layers = new HatchEditLayerSnapshot(
                CadLayerSnapshotProvider.Default.GetLayersSnapshot(document.UnmanagedObject));
            var theme = CadThemeBridge.ReadCurrentVariant();
            // candidate is the last successful preview and the only thing Apply may write; Revise
            // clears it.
            HatchEditPreview? candidate = null;
            string? error = null;
            while (true)
            {
                EnsureDialogSafeTarget();
                // The window is rebuilt on each pass from the current draft, the last error and,
                // when there is one, the candidate's changed count.
                var window = new HatchEditWindow(
                    draft, originals, catalog, layers, theme, error,
                    candidate?.ChangedCount);
                CadModalWindow.Show(window);
                // Cancel is checked before the target check, so closing the window ends the
                // command even after a document switch.
                if (window.Action == HatchEditAction.Cancel) throw new OperationCanceledException();
                EnsureDialogSafeTarget();
                draft = window.Draft;
                error = null;
                switch (window.Action)
                {
                    case HatchEditAction.Revise:
                        candidate = null;
                        break;
                    case HatchEditAction.Preview:
                        // A failed preview leaves the previous candidate in place and shows its
                        // error in the next window; exception types not listed end the command.
                        try
                        {
                            var next = service.PrepareEdit(database, selected, window.Patch);
                            // Runs after PrepareEdit, so a pattern the host cannot load fails here
                            // rather than during the write.
                            ValidatePatternChoice(next);
                            candidate = next;
                            originals = GetOriginals(next.Items);
                        }
                        catch (Exception exception) when (exception is ArgumentException
                            or InvalidOperationException or NotSupportedException
                            or Autodesk.AutoCAD.Runtime.Exception)
                        {
                            Debug.WriteLine("[FsCadHatch][Wpf][Prepare] " + exception);
                            error = "预检未通过：" + exception.Message;
                        }
                        break;
                    case HatchEditAction.PickOrigin:
                    case HatchEditAction.PickSource:
                        try
                        {
                            if (window.Action == HatchEditAction.PickOrigin)
                            {
                                // An origin pick adds the Origin flag to the draft together with
                                // the world point.
                                var origin = WorldPoint(editor);
                                EnsureDialogSafeTarget();
                                draft = draft with
                                {
                                    Fields = draft.Fields | HatchEditField.Origin,
                                    Origin = origin
                                };
                            }
                            else
                            {
                                // PickSource copies the field the window requested from a picked
                                // hatch through CopyHatchField.
                                var source = PickHatchForMatch(editor);
                                EnsureDialogSafeTarget();
                                draft = CopyHatchField(draft, service.Inspect(database, source),
                                    window.RequestedField);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled pick returns to the window with the draft unchanged;
                            // errors other than NotSupportedException end the command.
                            error = "已取消拾取，保留目前的编辑草稿。";
                        }
                        catch (NotSupportedException exception)
                        {
                            error = exception.Message;
                        }
                        break;
                    case HatchEditAction.Apply:
                        // Apply is only valid after a Preview that found changes; anything else is
                        // treated as an error.
                        if (candidate is null || candidate.ChangedCount == 0)
                            throw new InvalidOperationException("缺少有效的填充预检，请重新打开编辑。");
                        var changed = service.ApplyEdit(database, candidate);
                        editor.WriteMessage("\n已修改 {0} 个填充；本次操作可一次撤销。\n", changed);
                        Refresh(editor);
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n已取消，本次未提交修改。");
        }
        catch (NotSupportedException exception)
        {
            Failure(editor, "当前对象不支持本操作", exception);
        }
        catch (Exception exception)
        {
            Failure(editor, "填充编辑未完成，本次未提交修改", exception);
        }
    }

    /// <summary>
    /// Confirms the host can load the requested pattern before it can be applied. If each item
    /// already has this type and name, ignoring case, no probe is needed; otherwise a throwaway
    /// Hatch is given the pattern, and any AutoCAD error becomes NotSupportedException.
    /// </summary>
    private static void ValidatePatternChoice(HatchEditPreview preview)
    {
        string? name = preview.Patch.PatternName;
        if (name is null) return;
        var type = preview.Patch.CustomPattern ? HatchPatternType.CustomDefined : HatchPatternType.PreDefined;
        if (preview.Items.All(item => item.State.PatternType == type &&
            item.PatternName.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
        // The probe hatch is never added to a database and is disposed when the method returns.
        using var validationHatch = new Hatch();
        try { validationHatch.SetHatchPattern(type, name); }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            throw new NotSupportedException(
                "宿主无法加载所选图案“" + name + "”，请核对图案名称和来源。", exception);
        }
    }

    /// <summary>
    /// Copies one field from the inspected source into the draft and adds that field to the draft's
    /// flag set.
    /// </summary>
    private static HatchEditDraft CopyHatchField(HatchEditDraft draft,
        HatchInspection source, HatchEditField field)
    {
        if (field == HatchEditField.Pattern && source.State.PatternType == HatchPatternType.UserDefined)
            throw new NotSupportedException("来源使用用户定义间距/双向图案。仍可单独提取比例、角度、原点或图层。");
        var copied = draft with { Fields = draft.Fields | field };
        return field switch
        {
            HatchEditField.Pattern => copied with
            {
                PatternName = source.PatternName,
                CustomPattern = source.State.PatternType == HatchPatternType.CustomDefined
            },
            HatchEditField.Scale => copied with { Scale = source.Scale, ScaleText = null },
            HatchEditField.Angle => copied with { Angle = source.AngleRadians, AngleText = null },
            HatchEditField.Origin => copied with { Origin = MatchWorldOrigin(source) },
            HatchEditField.Layer => copied with { LayerName = source.LayerName },
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
    }

    /// <summary>
    /// Summarises the selection for each field: one shared value is formatted, and two or more
    /// distinct values show the mixed-value marker.
    /// </summary>
    private static HatchEditOriginals GetOriginals(IReadOnlyList<HatchInspection> items)
    {
        static string Coalesce<T>(IEnumerable<HatchInspection> items, Func<HatchInspection, T> get,
            Func<T, string> format)
        {
            // Distinct().Take(2) stops after two different values: scales 1, 1, 2 give two values
            // and so the marker, while 1, 1, 1 give one value, shown as 1.
            var values = items.Select(get).Distinct().Take(2).ToArray();
            return values.Length == 1 ? format(values[0]) : "混合值";
        }
        return new HatchEditOriginals(
            items.Count,
            Coalesce(items, item => (item.PatternName, item.State.PatternType), value =>
                value.PatternType == HatchPatternType.CustomDefined ? value.PatternName + "（自定义）"
                : value.PatternName),
            Coalesce(items, item => item.Scale, value => value.ToString("G12", CultureInfo.CurrentCulture)),
            Coalesce(items, item => item.AngleRadians, HatchEditWindow.FormatAngle),
            Coalesce(items, item => (item.Origin, item.Normal, item.Elevation), value =>
                $"X={value.Origin.X:G12}   Y={value.Origin.Y:G12}"),
            Coalesce(items, item => item.LayerName, value => value));
    }

    /// <summary>
    /// Exports the selected hatch pattern to a new PAT file.
    /// </summary>
    private static void ExportPattern(Editor editor, Database database,
        HatchToolsService service, ObjectId[] ids)
    {
        // Exactly one hatch can be exported at a time.
        if (ids.Length != 1) throw new ArgumentException("图案导出一次选择一个填充。");

        var saveDialog = new PromptSaveFileOptions("\n另存为新的 PAT 文件（文件名作为图案名）: ")
        { Filter = "填充图案 (*.pat)|*.pat" };
        var path = editor.GetFileNameForSave(saveDialog);
        Require(path.Status);
        // Preparation reads the hatch and the target path without writing; the PAT file is only
        // written after Confirm.
        var exportPreview = service.PrepareExportPat(database, ids[0], path.StringResult);
        editor.WriteMessage("\n将 {0} 的 {1} 个线族导出为基础图案 {2}，保存到：{3}",
            exportPreview.SourcePatternName, exportPreview.Pattern.Lines.Count,
            exportPreview.Pattern.Name, exportPreview.Path);
        // Scale, angle and origin are reported so the source look can be rebuilt from the exported
        // pattern; the angle is shown in degrees as radians × 180/π.
        editor.WriteMessage("\n重现来源效果时使用比例 {0:G12}、OCS 角度 {1:G12}°、OCS 原点 ({2:G12}, {3:G12})。",
            exportPreview.SourceScale, exportPreview.SourceAngleRadians * 180d / Math.PI,
            exportPreview.SourceOrigin.X, exportPreview.SourceOrigin.Y);
        Confirm(editor);
        var file = service.ExportPat(database, exportPreview);
        // The file write is not part of the drawing's undo, so undoing in CAD leaves the file in
        // place.
        editor.WriteMessage("\n已导出 PAT：{0}。源图纸未修改，文件保留在 CAD 撤销之外。\n", file.Path);
    }

    /// <summary>
    /// Shows a hatch preview as a transient graphic until disposed.
    /// </summary>
    private sealed class HatchTransient : IDisposable
    {
        private const int PreviewSubmode = 128;
        private readonly HatchGraphicPreview _graphic;
        private readonly TransientManager _manager;
        private readonly IntegerCollection _viewports = new();
        /// <summary>
        /// Records whether the host accepted the graphic; Dispose erases it only when this is true.
        /// </summary>
        private bool _added;
        private bool _disposed;

        /// <summary>
        /// Starts a host-supported transient preview; ownership transfers to this scope.
        /// </summary>
        internal HatchTransient(HatchGraphicPreview graphic)
        {
            _graphic = graphic;
            try
            {
                _manager = TransientManager.CurrentTransientManager
                    ?? throw new NotSupportedException("宿主没有可用的临时图形管理器。");
                _added = _manager.AddTransient(
                    graphic.Hatch, TransientDrawingMode.DirectShortTerm, PreviewSubmode, _viewports);
                if (!_added) throw new NotSupportedException("宿主未接受填充预览，未写入图纸。");
                Debug.WriteLine("[FsCadHatch] transient added");
            }
            catch
            {
                // The graphic is owned from the constructor on: when the manager is missing or
                // refuses it, it is disposed here before rethrowing, since no caller will hold a
                // scope to dispose.
                graphic.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Removes and then disposes the graphic, even after partial cleanup failure.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                // Erase is skipped if the add never succeeded. A false result from EraseTransient
                // becomes an exception, but the finally still disposes the graphic.
                if (_added && !_manager.EraseTransient(_graphic.Hatch, _viewports))
                    throw new InvalidOperationException("宿主未移除预览，已停止创建，请刷新视图。");
                _added = false;
                Debug.WriteLine("[FsCadHatch] transient removed");
            }
            finally { _graphic.Dispose(); }
        }
    }
}
