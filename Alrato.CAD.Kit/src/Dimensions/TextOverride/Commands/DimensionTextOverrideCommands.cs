/*
 * Registers four AutoCAD commands that audit dimension text overrides and, for the reset pair,
 * clear chosen ones, and runs their command-line dialogue. ReadCommandLine prints the report
 * first. On a reset run it then asks for report numbers, which DimensionTextResetSelection parses.
 * DimensionTextResetPlanner turns them into a preview, and the user must answer Apply. It returns
 * the chosen keys, or an empty array on every path that ends without approval.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Alrato.CAD.Kit.Dimensions.TextOverride.Calculation;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Commands
{
    public static partial class DimensionTextOverrideCommands
    {
        /// <summary>
        /// The four entries differ only in the reset and workspace flags they pass to Execute; the
        /// audit pair also sets NoUndoMarker, which the reset pair leaves off.
        /// </summary>
        [CommandMethod("FsCadKit", "FsCadDimTextAudit", CommandFlags.NoUndoMarker | CommandFlags.UsePickSet)]
        public static void Audit() => Execute(reset: false, workspace: false);

        [CommandMethod("FsCadKit", "FsCadDimTextReset", CommandFlags.UsePickSet)]
        public static void Reset() => Execute(reset: true, workspace: false);

        [CommandMethod("FsCadKit", "FsCadDimTextAuditUi", CommandFlags.NoUndoMarker | CommandFlags.UsePickSet)]
        public static void AuditUi() => Execute(reset: false, workspace: true);

        [CommandMethod("FsCadKit", "FsCadDimTextResetUi", CommandFlags.UsePickSet)]
        public static void ResetUi() => Execute(reset: true, workspace: true);

        private static string[] ReadCommandLine(
            Editor editor,
            DimensionTextAuditReport report,
            bool reset)
        {
            WriteReport(editor, report);
            // An audit run ends right after the listing and never prompts.
            if (!reset)
            {
                editor.WriteMessage(
                    "\n只读检查结束，未修改图纸；分类不代表尺寸数值真伪。");
                return Array.Empty<string>();
            }

            // Stops before any prompt when no item passes CanReset, so the user is never asked to
            // choose from an empty set.
            if (report.ResettableCount == 0)
            {
                editor.WriteMessage("\n没有可复位的覆盖，未打开写入。");
                return Array.Empty<string>();
            }

            string[] keys;
            // Repeats until the input parses. An ArgumentException from Parse is printed and the
            // prompt is shown again, while any non-OK status, such as Esc, cancels the whole
            // reset.
            while (true)
            {
                var selection = editor.GetString(
                    new PromptStringOptions(
                        "\n输入要复位的报告序号（逗号分隔；All=全部可复位；回车取消）：")
                    { AllowSpaces = true });
                if (selection.Status != PromptStatus.OK)
                {
                    editor.WriteMessage("\n已取消，未修改图纸。");
                    return Array.Empty<string>();
                }

                try
                {
                    keys = DimensionTextResetSelection
                        .Parse(report.Items, selection.StringResult)
                        .ToArray();
                    break;
                }
                catch (ArgumentException exception)
                {
                    editor.WriteMessage(
                        "\n{0}",
                        exception.Message);
                }
            }

            // Parse can return no keys without throwing; that also ends with the drawing
            // untouched.
            if (keys.Length == 0)
            {
                editor.WriteMessage("\n未选择复位对象，未修改图纸。");
                return Array.Empty<string>();
            }

            // The plan is built from the full item list and the chosen keys; the preview shows
            // each change as its escaped original text becoming an empty string.
            var plan = DimensionTextResetPlanner.Build(report.Items, keys);
            editor.WriteMessage(
                "\n复位预览：只清空以下 {0} 个覆盖字段，其他 {1} 个报告对象保持原样。",
                plan.Changes.Count, plan.NotApprovedCount);
            foreach (var change in plan.Changes)
                editor.WriteMessage("\n  [{0}] {1} → \"\"", change.Key,
                    DimensionTextOverrideClassifier.DisplayOriginal(change.OriginalText));
            editor.WriteMessage(
                "\n清空会移除上述原文中的前后缀、公差、说明或隐藏文字设置；显示按现有标注样式重新生成。");

            var confirmation =
                new PromptKeywordOptions("\n是否执行覆盖复位？");
            confirmation.Keywords.Add("Apply", "Apply", "执行(Apply)");
            confirmation.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
            // Cancel is the default, so pressing Enter never applies the reset.
            confirmation.Keywords.Default = "Cancel";
            confirmation.AllowNone = true;
            var confirmed = editor.GetKeywords(confirmation);
            // Only an OK status whose keyword is Apply, compared case-insensitively, goes ahead;
            // Esc, Enter and Cancel all land in the cancel branch.
            if (confirmed.Status != PromptStatus.OK ||
                !string.Equals(confirmed.StringResult, "Apply",
                    StringComparison.OrdinalIgnoreCase))
            {
                editor.WriteMessage("\n已取消，未修改图纸。");
                return Array.Empty<string>();
            }

            return keys;
        }

        /// <summary>
        /// Prints the summary counts, then one numbered line per item. These 1-based numbers (index
        /// + 1) are the report numbers the reset prompt asks for.
        /// </summary>
        private static void WriteReport(Editor editor,
            DimensionTextAuditReport report)
        {
            editor.WriteMessage(
                "\n覆盖检查：对象 {0}，支持 {1}，不支持 {2}，读取失败 {3}，可复位候选 {4}。",
                report.Items.Count, report.SupportedCount,
                report.UnsupportedCount, report.ReadFailedCount,
                report.ResettableCount);
            editor.WriteMessage(
                "\n下列原文完整转义显示：\\u0020=空格，\\r/\\n/\\t=控制字符，\\\\=原反斜杠。测量信息不是格式化显示值，不用于判断真伪。");
            for (var index = 0; index < report.Items.Count; index++)
            {
                var item = report.Items[index];
                // An item whose text was not read shows 未读取覆盖 instead of its kind. A missing
                // DecimalPlaces prints 未读到, and the 原因 suffix is added only when Reason is not
                // null.
                editor.WriteMessage(
                    "\n{0}. [{1}] {2}；{3}；原文={4}；测量={5}；DIMLFAC={6}；DIMDEC={7}{8}",
                    index + 1,
                    item.Key,
                    item.OriginalTextAvailable
                        ? DimensionTextReportText.Describe(item.Kind)
                        : "未读取覆盖",
                    item.CanReset ? "可选择复位" : "保持原值",
                    DimensionTextReportText.DisplayOriginal(item),
                    DimensionTextReportText.DisplayNumber(item.Measurement),
                    DimensionTextReportText.DisplayNumber(item.LinearScaleFactor),
                    item.DecimalPlaces?.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) ?? "未读到",
                    item.Reason is null ? string.Empty : $"；原因={item.Reason}");
            }
        }


        /// <summary>
        /// Because of Conditional("DEBUG"), calls to Trace and the building of their message
        /// arguments are dropped from builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private static void Trace(string message)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Dimensions.TextOverride] " + message);
        }
    }
}
