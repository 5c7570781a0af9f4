/*
 * Registers FsCadDimCreate and FsCadDimCreateUi, modal commands that build a chain of rotated or
 * aligned dimensions in the order points are picked. Options come either from command-line prompts
 * in ReadNativeOptions or from the parameter dialog in ReadUiOptions. Each path builds a fresh
 * DimensionCreationOptions and copies a creation frame into it unchanged. Report then prints the
 * plan: the dimension count and kind, the style and layer, the direction or alignment rule, every
 * picked WCS point and every segment with its endpoints and values. A cancelled prompt throws
 * OperationCanceledException.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Creation.Interaction;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Alrato.CAD.Kit.Dimensions.Creation.Commands;

/// <summary>显式创建命令：按取点顺序创建连续旋转或对齐标注。</summary>
public static partial class DimensionCreationCommand
{
    /// <summary>
    /// This is π/180, used both to turn entered degrees into radians and to turn plan rotations
    /// back into degrees for the report.
    /// </summary>
    private const double RadiansPerDegree = 0.017453292519943295;

    [CommandMethod("FsCadKit", "FsCadDimCreate", CommandFlags.Modal)]
    public static void Run() => Run(false);

    [CommandMethod("FsCadKit", "FsCadDimCreateUi", CommandFlags.Modal)]
    public static void RunUi() => Run(true);

    /// <summary>
    /// Asks for mode, then style, then a direction only for Projection, then an angle only for
    /// Angle; frame is copied into the result unchanged.
    /// </summary>
    private static DimensionCreationOptions ReadNativeOptions(
        Editor editor, CreationFrame frame)
    {
        // Pressing Enter takes Projection, the first keyword.
        string kind = Choice(editor, "连续标注模式", "Projection", "Aligned");
        string styleMode = Choice(editor, "采用标注样式", "Current", "Named");
        string? styleName = null;
        // A Named choice prompts for a name, and a blank or escaped name cancels the whole command
        // instead of falling back to Current.
        if (styleMode == "Named")
        {
            var style = editor.GetString(new PromptStringOptions("\n输入已有标注样式名称：") { AllowSpaces = true });
            if (style.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(style.StringResult))
                throw new OperationCanceledException();
            styleName = style.StringResult.Trim();
        }

        // Aligned never asks for a direction and always uses Auto.
        string directionMode = kind == "Projection"
            ? Choice(editor, "相对当前 UCS 的方向（Auto 由前两点定向）", "Auto", "Horizontal", "Vertical", "Angle")
            : "Auto";
        // The angle stays 0 unless Angle is chosen; an entry of 45 degrees becomes about 0.7853982
        // radians.
        double angle = 0;
        if (directionMode == "Angle")
        {
            var angleResult = editor.GetDouble(new PromptDoubleOptions("\n相对 UCS X 轴的角度（度）：")
            {
                AllowNone = true,
                DefaultValue = 0,
                UseDefaultValue = true
            });
            // Pressing Enter is accepted and keeps the default of 0 degrees. Esc cancels the
            // command.
            if (angleResult.Status is not (PromptStatus.OK or PromptStatus.None))
                throw new OperationCanceledException();
            angle = angleResult.Value * RadiansPerDegree;
        }

        // A fresh options object is built here. Any direction text that is not Horizontal,
        // Vertical or Angle maps to Auto.
        return new DimensionCreationOptions
        {
            Mode = kind == "Projection" ? DimensionCreationMode.Projection : DimensionCreationMode.Aligned,
            Direction = directionMode switch
            {
                "Horizontal" => CreationDirection.Horizontal,
                "Vertical" => CreationDirection.Vertical,
                "Angle" => CreationDirection.Angle,
                _ => CreationDirection.Auto,
            },
            AngleRadians = angle,
            StyleName = styleName,
            Frame = frame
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
    /// Only writes messages; a null StyleName is reported as the current settings including active
    /// overrides, and a non-null one as an existing named style.
    /// </summary>
    private static void Report(Editor editor, DimensionCreationPreview preview)
    {
        editor.WriteMessage(
            "\n只读计划：新建 {0} 个{1}，修改旧对象 0，删除旧对象 0。样式={2}（{3}），输出层={4}。",
            preview.Plan.Items.Count,
            preview.Options.Mode == DimensionCreationMode.Projection ? "旋转标注" : "对齐标注",
            preview.StyleName,
            preview.Options.StyleName is null ? "含当前有效覆盖" : "已有命名样式",
            preview.LayerName);
        if (preview.LayerOff) editor.WriteMessage("\n输出层当前关闭，创建后可能不可见；本命令不自动开层。");
        if (preview.Environment.AutomaticScale)
            editor.WriteMessage("\n当前 DIMSCALE=0 为自动比例；本批模型空间输出比例为 1，原样式不变。");
        // The angle is read from Items[0], so a projection plan must hold at least one item.
        // Radians are converted back to degrees, so 1.5707963 prints as 90.
        if (preview.Options.Mode == DimensionCreationMode.Projection)
            editor.WriteMessage(
                "\n方向：相对本次 UCS X 轴 {0}°；全部尺寸线共线。",
                (preview.Plan.Items[0].RotationRadians / RadiansPerDegree).ToString(
                    "G10", System.Globalization.CultureInfo.InvariantCulture));
        else
            editor.WriteMessage("\n方向：按取点顺序逐段对齐，转角后保持首段确定的有符号偏距。");
        // Points are numbered from 1 in the report, in the order they were picked.
        for (int i = 0; i < preview.Points.Count; i++)
            editor.WriteMessage("\n原始 WCS 点 {0}：{1}", i + 1, Coordinates(preview.Points[i]));
        // Each segment prints its index, both WCS endpoints, its dimension line point, its
        // geometric length and its expected native measurement, with lengths in the round-trip "R"
        // format.
        foreach (var item in preview.Plan.Items)
            editor.WriteMessage(
                "\n段 {0}：{1} → {2}；尺寸线点 {3}；几何长度 {4}；原生测量值 {5}。",
                item.Index, Coordinates(item.First), Coordinates(item.Second),
                Coordinates(item.LinePoint),
                item.GeometricValue.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture),
                item.ExpectedNativeMeasurement.ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture));
        // The closing line states that overriding text, avoidance, override reset and chain
        // merging are left for the user to do separately.
        editor.WriteMessage(
            "\n文字按样式显示实际尺寸，不设置替代文字；避让、覆盖复位和尺寸链合并均由用户另外执行。");
    }

    /// <summary>
    /// Each coordinate uses 12 significant digits with invariant culture, so a value of 2/3 prints
    /// as 0.666666666667.
    /// </summary>
    private static string Coordinates(CreationPoint point)
        => FormattableString.Invariant($"({point.X:G12}, {point.Y:G12}, {point.Z:G12})");

    /// <summary>
    /// Reads the Continuous page of the parameter dialog and converts its result into
    /// continuous-dimension options, taking Frame from the context rather than from the dialog.
    /// </summary>
    private static DimensionCreationOptions ReadUiOptions(Document document, CreationInputContext context)
    {
        // context.Verify is passed as a callback, so the parameter dialog can check the input
        // context itself.
        var parameters = CreationParameterInteraction.Read(
            document, context.Verify, CreationParameterPage.Continuous, null, false, false);
        // Only a Projection kind maps to Projection mode, and every other kind returned by the
        // dialog becomes Aligned.
        return new DimensionCreationOptions
        {
            Mode = parameters.Kind == CurveDimensionKind.Projection
                ? DimensionCreationMode.Projection
                : DimensionCreationMode.Aligned,
            Direction = parameters.Direction,
            AngleRadians = parameters.AngleRadians,
            StyleName = parameters.StyleName,
            Frame = context.Frame
        };
    }
}
