using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.TextOverride.Services;
using Alrato.CAD.Kit.Dimensions.TextOverride.Views;
using Alrato.UI.CAD.Theming;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Commands
{
    public static partial class DimensionTextOverrideCommands
    {
        /// <summary>
        /// Selects dimensions (pickfirst first), reads their text overrides, and reports them on
        /// the command line or in the report window. With <paramref name="reset"/> the chosen
        /// overrides are cleared after an explicit confirmation; nothing is written otherwise.
        /// </summary>
        private static void Execute(bool reset, bool workspace)
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            Editor editor = document.Editor;
            try
            {
                PromptSelectionResult selection = editor.SelectImplied();
                if (selection.Status != PromptStatus.OK)
                {
                    PromptSelectionOptions options = new()
                    {
                        MessageForAdding = reset ? "\n选择要复位文字覆盖的标注：" : "\n选择要检查文字覆盖的标注：",
                        MessageForRemoval = "\n移除标注：",
                    };
                    selection = editor.GetSelection(options, new SelectionFilter([new TypedValue(0, "DIMENSION")]));
                }
                if (selection.Status != PromptStatus.OK)
                {
                    editor.WriteMessage("\n已取消，未修改图纸。");
                    return;
                }

                DimensionTextOverrideService service = new();
                DimensionTextPreview preview = service.Analyze(document.Database, selection.Value.GetObjectIds());
                Trace($"analyzed items={preview.Report.Items.Count} reset={reset} workspace={workspace}");
                string[] keys;
                if (workspace)
                {
                    WriteReport(editor, preview.Report);
                    keys = ShowReport(preview.Report, reset);
                    if (!reset) editor.WriteMessage("\n只读检查结束，未修改图纸。");
                }
                else keys = ReadCommandLine(editor, preview.Report, reset);
                if (keys.Length == 0) return;

                var result = service.Apply(document.Database, preview, keys);
                editor.WriteMessage(
                    result.Committed
                        ? "\n已复位 {0} 个覆盖，已是默认 {1} 个，未授权 {2} 个保持原样。"
                        : "\n没有需要写入的覆盖（已是默认 {1} 个，未授权 {2} 个），未修改图纸。",
                    result.ChangedCount, result.UnchangedApprovedCount, result.NotApprovedCount);
            }
            catch (OperationCanceledException)
            {
                editor.WriteMessage("\n已取消，未修改图纸。");
            }
            catch (Exception exception)
            {
                Trace(exception.ToString());
                editor.WriteMessage("\n标注文字覆盖未完成，未提交修改：{0}", exception.Message);
            }
        }

        /// <summary>The report window; returns the approved keys (none for a read-only audit).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string[] ShowReport(Models.DimensionTextAuditReport report, bool reset)
        {
            DimensionTextReportWindow window = new(report, reset, CadThemeBridge.ReadCurrentVariant());
            Application.ShowModalWindow(Application.MainWindow.Handle, window, false);
            return reset ? window.ApprovedKeys : Array.Empty<string>();
        }
    }
}