/*
 * Registers two AutoCAD commands in the FsCadKit group, FsCadDimCrossing and FsCadDimCrossingUi,
 * and supplies the command-line helpers they share. The helpers choose a dimension style, read
 * keyword choices where Enter takes the first keyword, pick points through a CreationInputContext,
 * and print a read-only crossing plan. That plan lists the source and station counts, the style
 * and output layer, every station with its contributing source segments, and every planned segment
 * or total dimension. Any prompt that is escaped or otherwise not accepted ends the command by
 * throwing OperationCanceledException.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

/// <summary>显式创建命令：先求交预览，再按交点站位批量连续建尺寸。</summary>
public static partial class CrossingDimensionCreationCommand
{
    /// <summary>
    /// UsePickSet lets both commands receive objects the user selected before starting the command.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadDimCrossing", CommandFlags.UsePickSet)]
    public static void Run() => Run(false);

    [CommandMethod("FsCadKit", "FsCadDimCrossingUi", CommandFlags.UsePickSet)]
    public static void RunUi() => Run(true);

    /// <summary>
    /// Returns null for Current, or the trimmed name for Named, so an entry of "  Plan A " becomes
    /// "Plan A".
    /// </summary>
    private static string? ReadNativeStyle(Editor editor)
    {
        string? styleName = null;
        // Pressing Enter picks Current, which leaves styleName null to mean the current settings.
        if (Choice(editor, "标注样式", "Current", "Named") == "Named")
        {
            // The trace marks the point where the command moves on to asking for a style name.
            DimensionCreationService.Trace("crossing command stage=name");
            var style = editor.GetString(
                new PromptStringOptions("\n输入已有标注样式名称：") { AllowSpaces = true });
            // A blank name cancels the command rather than falling back to Current.
            if (style.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(style.StringResult))
                throw new OperationCanceledException();
            styleName = style.StringResult.Trim();
        }

        return styleName;
    }

    /// <summary>
    /// Pressing Enter returns choices[0], which is also the default keyword. Esc or any other
    /// non-OK status throws OperationCanceledException. choices must not be empty.
    /// </summary>
    private static string Choice(Editor editor, string message, params string[] choices)
    {
        // AllowNone makes a bare Enter come back as PromptStatus.None, which is then mapped to
        // choices[0] instead of cancelling.
        var options = new PromptKeywordOptions("\n" + message) { AllowNone = true };
        foreach (var choice in choices) options.Keywords.Add(choice);
        options.Keywords.Default = choices[0];
        var result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return choices[0];
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.StringResult;
    }

    /// <summary>
    /// Only writes to the command line and reads the preview without changing it; HasTotal is shown
    /// as a count of 1 or 0.
    /// </summary>
    private static void Report(Editor editor, CrossingDimensionCreationPreview preview)
    {
        editor.WriteMessage(
            "\n只读计划：{0} 个来源、{1} 站；新建分段 {2}、总尺寸 {3}，不修改/删除原对象。样式={4}（{5}），输出层={6}。",
            preview.SourceKeys.Count, preview.Plan.Stations.Count,
            preview.Plan.SegmentCount, preview.Plan.HasTotal ? 1 : 0,
            preview.StyleName,
            preview.Options.StyleName is null ? "当前有效设置" : "命名样式",
            preview.LayerName);
        if (preview.LayerOff)
            editor.WriteMessage("\n输出层关闭，创建后可能不可见；不自动开层。");
        if (preview.Environment.AutomaticScale)
            editor.WriteMessage("\n普通模型标注自动 DIMSCALE=0 按输出比例 1 处理，原样式不变。");
        // Each station prints its coordinate in the round-trip "R" format with invariant culture,
        // so a decimal point is used in every locale, followed by its sources joined as
        // "SourceKey/SegmentKey, ...".
        foreach (var station in preview.Plan.Stations)
            editor.WriteMessage(
                "\n站位 {0}，原始交点 {1}，来源 {2}。",
                station.Coordinate.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                station.Representative,
                string.Join(", ", station.Sources.Select(hit => hit.SourceKey + "/" + hit.SegmentKey)));
        // The label assumes Items are numbered from 1 and that the total comes last: with 4 items
        // and HasTotal, #4 is labelled the total and #1 to #3 are labelled segments.
        foreach (var dimension in preview.Plan.Items)
            editor.WriteMessage(
                "\n#{0} {1}：几何量 {2}，预期原生测量 {3}，尺寸线点 {4}。",
                dimension.Index,
                preview.Plan.HasTotal && dimension.Index == preview.Plan.Items.Count ? "总尺寸" : "分段",
                dimension.GeometricValue.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                dimension.ExpectedNativeMeasurement.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                dimension.LinePoint);
        editor.WriteMessage(
            "\n仅创建本批计划；不自动避让、清空覆盖、合并旧尺寸或设置替代文字。");
    }

    /// <summary>
    /// Enter is allowed at the prompt, but because only OK continues, Enter cancels the command
    /// just as Esc does.
    /// </summary>
    private static CreationPoint PickPoint(string message, Editor editor, CreationInputContext context)
    {
        var result = editor.GetPoint(
            new PromptPointOptions(message) { AllowNone = true });
        // Verify runs before the status check, so it applies to cancelled picks as well.
        context.Verify();
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        // The accepted point goes through the context rather than being used as returned by
        // GetPoint.
        return context.FromGetPoint(result.Value);
    }
}
