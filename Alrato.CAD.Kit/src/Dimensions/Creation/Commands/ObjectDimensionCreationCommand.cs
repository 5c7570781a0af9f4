/*
 * Registers two AutoCAD commands that dimension already-selected source objects; both accept the
 * pick-first selection and delegate to a shared Run, with the UI variant passing true.
 * ReadNativeOptions gathers the style, radius and offset choices at the command line, turns prompt
 * cancellation into OperationCanceledException, and returns options whose reference point is the
 * frame origin. Report writes a preview's plan to the command line: totals, warnings, each source,
 * each chain with its stations and items, and each radius item. Choice is the keyword prompt used
 * for the yes/no and style questions.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

/// <summary>
/// <c>FsCadDimObjects</c>/<c>FsCadDimObjectsUi</c>：读取已选来源对象，创建连续线性尺寸与可选半径尺寸。
/// 仅创建新尺寸，不修改来源对象。
/// </summary>
public static partial class ObjectDimensionCreationCommand
{
    /// <summary>
    /// UsePickSet lets the command use objects selected before it was started.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadDimObjects", CommandFlags.UsePickSet)]
    public static void Run() => Run(false);

    [CommandMethod("FsCadKit", "FsCadDimObjectsUi", CommandFlags.UsePickSet)]
    public static void RunUi() => Run(true);

    private static ObjectDimensionCreationOptions ReadNativeOptions(Editor editor, CreationFrame frame)
    {
        // Pressing Enter selects "Current", which leaves StyleName null.
        string style = Choice(editor, "标注样式", "Current", "Named");
        string? name = null;
        if (style == "Named")
        {
            DimensionCreationService.Trace("objects command stage=name");
            // AllowSpaces permits style names containing spaces. Blank or cancelled input aborts
            // the whole command instead of falling back to the current style.
            PromptResult result = editor.GetString(new PromptStringOptions("\n输入已有标注样式名称：") { AllowSpaces = true });
            if (result.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(result.StringResult))
                throw new OperationCanceledException();
            name = result.StringResult.Trim();
        }
        DimensionCreationService.Trace("objects command stage=radii");
        bool includeRadii = Choice(editor, "是否为来源圆/弧段附加半径（文字由样式默认定位）？", "Yes", "No") == "Yes";
        DimensionCreationService.Trace("objects command stage=offset");
        // The prompt flags already refuse zero and negative input; the check after it also rejects
        // non-finite values and throws ArgumentException, which is distinct from the cancellation
        // path.
        PromptDoubleOptions offsetOptions = new("\n输入尺寸线向范围外的偏移（有限正数，图纸单位）：") { AllowNone = false, AllowNegative = false, AllowZero = false };
        PromptDoubleResult offset = editor.GetDouble(offsetOptions);
        if (offset.Status != PromptStatus.OK) throw new OperationCanceledException();
        if (!CreationPoint.Finite(offset.Value) || offset.Value <= 0) throw new ArgumentException("偏移必须是有限正数。");
        // ReferencePoint is always set here to the frame origin, which Report later prints as the
        // dividing base point.
        return new ObjectDimensionCreationOptions { Frame = frame, StyleName = name, IncludeRadii = includeRadii, Offset = offset.Value, ReferencePoint = frame.Origin };
    }

    /// <summary>
    /// Adds each choice as a keyword and makes the first one the default. Enter (status None)
    /// returns that default, and any other non-OK status cancels the command. The result is the
    /// keyword text, which callers compare literally.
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

    private static void Report(Editor editor, ObjectDimensionCreationPreview preview)
    {
        // Counts, station coordinates and measurements are formatted with "R" in the invariant
        // culture, so the printed numbers round-trip. A null StyleName is labelled as the current
        // effective settings.
        editor.WriteMessage("\n只读计划：来源 {0} 个，新建线性 {1}、半径 {2}；修改/删除原对象 0。样式={3}（{4}），层={5}。分界基点={6}；外侧偏移={7} 图纸单位。",
            preview.Sources.Count, preview.Plan.LinearCount, preview.Plan.Radii.Count, preview.StyleName, preview.Options.StyleName == null ? "当前有效设置" : "命名样式", preview.LayerName, Coordinates(preview.Options.ReferencePoint!.Value), preview.Options.Offset.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        // Only a warning is printed; the layer is left off.
        if (preview.LayerOff) editor.WriteMessage("\n输出层关闭，创建后可能不可见；本命令不自动开层。");
        // An automatic DIMSCALE of 0 is reported as an output scale of 1, with the style itself
        // unchanged.
        if (preview.Environment.AutomaticScale) editor.WriteMessage("\n普通模型标注自动 DIMSCALE=0 按输出比例 1 处理，原样式不变。");
        foreach (ObjectCreationSource source in preview.Sources)
            editor.WriteMessage("\n来源 [{0}] {1}：特征点 {2}，可用圆/弧段 {3}。",
                source.Key, source.Description, source.Features.Count, source.Radii.Count);
        foreach (ObjectDimensionChain chain in preview.Plan.Chains)
        {
            editor.WriteMessage("\n{0}侧：{1} 站、{2} 条尺寸。", SideName(chain.Side), chain.Stations.Count, chain.Items.Count);
            foreach (ObjectDimensionStation station in chain.Stations)
                editor.WriteMessage("\n  站位 {0}，原始代表点 {1}，来源 {2}。",
                    station.Coordinate.ToString("R", System.Globalization.CultureInfo.InvariantCulture), Coordinates(station.Representative), string.Join(", ", station.Sources.Select(source => source.SourceKey + "/" + source.FeatureKey)));
            foreach (DimensionCreationItem item in chain.Items)
                editor.WriteMessage("\n  #{0} 几何投影 {1}，预期原生测量 {2}，尺寸线点 {3}。", item.Index, item.GeometricValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture), item.ExpectedNativeMeasurement.ToString("R", System.Globalization.CultureInfo.InvariantCulture), Coordinates(item.LinePoint));
        }
        foreach (ObjectDimensionRadiusItem item in preview.Plan.Radii)
            editor.WriteMessage("\n半径 #{0} 来源 {1}/{2}：圆心 {3}，锚点 {4}，几何量 {5}，预期原生测量 {6}；文字默认定位。", item.Index, item.SourceKey, item.FeatureKey, Coordinates(item.Center), Coordinates(item.ChordPoint), item.GeometricValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture), item.ExpectedNativeMeasurement.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        editor.WriteMessage("\n只创建本次计划；不自动避让、清空覆盖或合并已有尺寸，不设置替代文字。");
    }

    /// <summary>
    /// Any side other than Left, Right or Bottom falls through to the top label.
    /// </summary>
    private static string SideName(ObjectDimensionSide side) => side switch { ObjectDimensionSide.Left => "左", ObjectDimensionSide.Right => "右", ObjectDimensionSide.Bottom => "下", _ => "上" };
    /// <summary>
    /// G12 with invariant formatting keeps printed coordinates culture-neutral and limits them to
    /// 12 significant digits.
    /// </summary>
    private static string Coordinates(CreationPoint point) => FormattableString.Invariant($"({point.X:G12}, {point.Y:G12}, {point.Z:G12})");
}
