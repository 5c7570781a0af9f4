/*
 * Registers two AutoCAD commands that dimension ranges from the pick-first selection, both
 * delegating to a shared Run, with the UI variant passing true. Choice is the keyword prompt: the
 * first choice is the default. Report prints a read-only plan: the count of straight-edge
 * dimensions and of arcs left undimensioned, the style, layer, offset and side. For each contour,
 * it then prints the signed area, its edge items and the segment indices of its undimensioned
 * arcs.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

public static partial class RangeDimensionCreationCommand
{
    [CommandMethod("FsCadKit", "FsCadDimRange", CommandFlags.UsePickSet)]
    public static void Run() => Run(false);

    [CommandMethod("FsCadKit", "FsCadDimRangeUi", CommandFlags.UsePickSet)]
    public static void RunUi() => Run(true);

    /// <summary>
    /// Enter (status None) returns the first choice; any other non-OK status throws
    /// OperationCanceledException.
    /// </summary>
    private static string Choice(Editor editor, string message, params string[] choices)
    {
        PromptKeywordOptions options = new("\n" + message) { AllowNone = true };
        foreach (string choice in choices) options.Keywords.Add(choice);
        options.Keywords.Default = choices[0];
        PromptResult result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return choices[0];
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.StringResult;
    }

    private static void Report(Editor editor, RangeDimensionCreationPreview preview)
    {
        editor.WriteMessage("\n只读计划：新建 {0} 条直边尺寸，明确未标注 {1} 条弧边；原对象修改/删除 0。样式={2}（{3}），输出层={4}，偏移={5} 图纸单位，侧={6}。",
            preview.Plan.Items.Count, preview.Plan.ArcCount, preview.StyleName, preview.Options.StyleName == null ? "当前有效设置" : "命名样式", preview.LayerName, preview.Options.Offset, preview.Options.Side);
        // Only a warning is printed; the output layer stays off.
        if (preview.LayerOff) editor.WriteMessage("\n输出层关闭，创建后可能不可见；不自动开层。");
        if (preview.Environment.AutomaticScale) editor.WriteMessage("\n普通模型标注自动 DIMSCALE=0 按输出比例 1 处理，原样式不变。");
        foreach (RangeDimensionContourPlan contour in preview.Plan.Contours)
        {
            // Segment indices are stored zero-based and shown one-based, so index 0 prints as 1;
            // edge items below use the same shift.
            editor.WriteMessage("\n环 {0}（{1}）：有向面积 {2}，直边 {3}，未标注弧边原段号 {4}。",
                contour.Contour.Key, contour.Contour.Role, contour.SignedArea, contour.Items.Count, string.Join(", ", contour.ArcSegmentIndices.Select(index => index + 1)));
            foreach (RangeDimensionEdgeItem item in contour.Items)
            {
                DimensionCreationItem expected = item.Dimension;
                editor.WriteMessage("\n#{0} 原段 {1}：{2} → {3}，尺寸线点 {4}，几何量 {5}，预期原生测量 {6}。",
                    expected.Index, item.SegmentIndex + 1, expected.First, expected.Second, expected.LinePoint, expected.GeometricValue, expected.ExpectedNativeMeasurement);
            }
        }
        // The closing note asks the user to check placement at concave corners and narrow regions,
        // because no automatic avoidance is performed.
        editor.WriteMessage("\n不自动避让、清空覆盖、合并旧尺寸或设置替代文字；凹角/窄区请检查草稿位置。");
    }
}
