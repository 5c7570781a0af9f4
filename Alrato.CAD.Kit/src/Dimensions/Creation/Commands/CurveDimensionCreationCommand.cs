/*
 * Registers FsCadDimCurve and FsCadDimCurveUi, which dimension one existing line or arc segment,
 * and holds their prompt and report helpers. ReadNativeOptions asks in a fixed order: output kind,
 * then style, then a direction only for Projection, then an angle only for Angle. It merges the
 * answers into the options it was given. Report prints the read-only plan, showing endpoints and
 * the dimension line point for a linear plan, or the center, radius, anchor and text reference
 * point for a radius or diameter plan. It adds notes about clamped anchors and about diameters of
 * arcs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

/// <summary>显式创建命令：为已有直线段或圆弧段创建线性、半径或直径标注。</summary>
public static partial class CurveDimensionCreationCommand
{
    /// <summary>
    /// This is π/180. For example, 90 degrees becomes about 1.5707963 radians.
    /// </summary>
    private const double RadiansPerDegree = 0.017453292519943295;

    /// <summary>
    /// Unlike the crossing command, these commands are registered without UsePickSet, so they do
    /// not take a pre-selection.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadDimCurve", CommandFlags.Modal)]
    public static void Run() => Run(false);

    [CommandMethod("FsCadKit", "FsCadDimCurveUi", CommandFlags.Modal)]
    public static void RunUi() => Run(true);

    /// <summary>
    /// The geometry kind decides which keywords are offered: Line gets Projection or Aligned, and
    /// every other kind gets Radius or Diameter.
    /// </summary>
    private static CurveDimensionCreationOptions ReadNativeOptions(
        Editor editor, CurveCreationGeometryKind kind, CurveDimensionCreationOptions options)
    {
        // Keyword text must match CurveDimensionKind member names because it is parsed with
        // Enum.Parse below. Renaming a keyword makes the parse throw.
        string kindName = kind == CurveCreationGeometryKind.Line
            ? Choice(editor, "输出类型", "Projection", "Aligned")
            : Choice(editor, "输出类型（半径/直径均指所在圆，不是弧长）", "Radius", "Diameter");
        // A Named choice prompts for a name, and a blank name cancels the command rather than
        // falling back to Current.
        string styleMode = Choice(editor, "标注样式", "Current", "Named");
        string? styleName = null;
        if (styleMode == "Named")
        {
            var style = editor.GetString(new PromptStringOptions("\n输入已有标注样式名称：") { AllowSpaces = true });
            if (style.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(style.StringResult))
                throw new OperationCanceledException();
            styleName = style.StringResult.Trim();
        }

        // Only Projection asks for a direction. Radius, Diameter and Aligned are always Auto.
        string directionMode = kindName == nameof(CurveDimensionKind.Projection)
            ? Choice(editor, "相对 UCS 的投影方向", "Auto", "Horizontal", "Vertical", "Angle")
            : "Auto";
        // The direction keywords are also parsed with Enum.Parse, so Auto, Horizontal, Vertical
        // and Angle must stay equal to the CreationDirection member names; for example, an entry
        // of 30 degrees becomes about 0.5235988 radians.
        double angle = 0;
        if (directionMode == "Angle")
        {
            var angleResult = editor.GetDouble(new PromptDoubleOptions("\n相对 UCS X 轴的角度（度）：")
            {
                AllowNone = true,
                UseDefaultValue = true,
                DefaultValue = 0
            });
            // Pressing Enter (None) is accepted and uses the default of 0 degrees. Any other
            // non-OK status cancels.
            if (angleResult.Status is not (PromptStatus.OK or PromptStatus.None))
                throw new OperationCanceledException();
            angle = angleResult.Value * RadiansPerDegree;
        }

        // The with-expression keeps every field of the incoming options that is not set here.
        return options with
        {
            Kind = (CurveDimensionKind)Enum.Parse(typeof(CurveDimensionKind), kindName),
            StyleName = styleName,
            Direction = (CreationDirection)Enum.Parse(typeof(CreationDirection), directionMode),
            AngleRadians = angle
        };
    }

    /// <summary>
    /// Enter returns choices[0], Esc or any other non-OK status throws OperationCanceledException,
    /// and at least one choice must be passed because choices[0] is read.
    /// </summary>
    private static string Choice(Editor editor, string message, params string[] choices)
    {
        var options = new PromptKeywordOptions("\n" + message) { AllowNone = true };
        foreach (var choice in choices) options.Keywords.Add(choice);
        options.Keywords.Default = choices[0];
        var result = editor.GetKeywords(options);
        if (result.Status == PromptStatus.None) return choices[0];
        if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
        return result.StringResult;
    }

    /// <summary>
    /// Only writes messages, and it always announces one new dimension and zero changed or deleted
    /// source objects.
    /// </summary>
    private static void Report(Editor editor, CurveDimensionCreationPreview preview)
    {
        var plan = preview.Plan;
        var geometry = preview.Geometry;
        editor.WriteMessage(
            "\n只读计划：来源 [{0}] {1}；新建 1 个 {2}，修改/删除原对象 0。样式={3}（{4}），输出层={5}。",
            preview.SourceKey, preview.SourceDescription, plan.Kind,
            preview.StyleName,
            preview.Options.StyleName is null ? "当前有效设置" : "命名样式",
            preview.LayerName);
        if (preview.LayerOff) editor.WriteMessage("\n输出层当前关闭，创建后可能不可见；本命令不自动开层。");
        if (preview.Environment.AutomaticScale)
            editor.WriteMessage("\n普通模型标注的自动 DIMSCALE=0 按输出比例 1 处理，原样式不变。");
        // A non-null Linear marks a line plan with two WCS endpoints; otherwise the plan is
        // treated as a radius or diameter plan on the source circle.
        var linear = plan.Linear;
        if (linear is not null)
            editor.WriteMessage(
                "\n原始 WCS 端点 {0} → {1}；尺寸线点 {2}。",
                Coordinates(linear.First), Coordinates(linear.Second), Coordinates(linear.LinePoint));
        else
        {
            // When Linear is null, ChordPoint and TextReferencePoint must both have values;
            // reading .Value on an empty one throws.
            editor.WriteMessage(
                "\n圆心 {0}，半径 {1}；圆周锚点 {2}；文字/引线参考点 {3}。",
                Coordinates(geometry.Center),
                geometry.Radius.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                Coordinates(plan.ChordPoint!.Value),
                Coordinates(plan.TextReferencePoint!.Value));
            // AnchorWasClamped reports that the requested direction fell outside the arc, so the
            // anchor was moved toward the nearest end while keeping the entered reference
            // distance.
            if (plan.AnchorWasClamped)
                editor.WriteMessage("\n输入方向在源弧外，按最近端点方向引出，保留输入参考距离；请确认草稿位置。");
            // The diameter warning appears only for arc geometry, because only there can the far
            // end of the diameter lie off the finite segment.
            if (plan.Kind == CurveDimensionKind.Diameter &&
                geometry.Kind == CurveCreationGeometryKind.Arc)
                editor.WriteMessage("\n直径指源弧所在圆，直径另一端可能不在有限弧段上。");
            editor.WriteMessage("\nCAD 可按原样式在参考点旁排布文字中心；提交后报告实际文字位置，不改样式强制贴点。");
        }
        // Both values use the "R" format, so a radius of 2.5 prints as "2.5" and keeps full
        // precision.
        editor.WriteMessage(
            "\n几何量 {0}；预期原生测量 {1}；文字按样式显示实际尺寸，不设置替代文字。",
            plan.GeometricValue.ToString(
                "R", System.Globalization.CultureInfo.InvariantCulture),
            plan.ExpectedNativeMeasurement.ToString(
                "R", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each coordinate uses 12 significant digits with invariant culture, so X = 1/3 prints as
    /// 0.333333333333.
    /// </summary>
    private static string Coordinates(CreationPoint point)
        => FormattableString.Invariant($"({point.X:G12}, {point.Y:G12}, {point.Z:G12})");
}
