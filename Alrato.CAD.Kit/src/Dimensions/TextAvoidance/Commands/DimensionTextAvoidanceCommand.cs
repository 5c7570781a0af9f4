/*
 * Registers an AutoCAD command that collects dimensions, either from the pickfirst set or from a
 * filtered prompt, and asks for a non-negative extra clearance. It passes both to
 * DimensionTextAvoidanceService along with a cap on reported issues. It then prints status counts,
 * movement-rule overrides, any service message and up to eight problem items. Cancelling either
 * prompt returns before the service runs, and cancellations or failures during the run are caught
 * and reported.
 */
using System.Linq;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Services;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Status = Autodesk.AutoCAD.Runtime.ErrorStatus;
namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Commands;

public static class DimensionTextAvoidanceCommand
{
    /// <summary>
    /// Caps the issues passed to the service options and also limits how many problem items are
    /// printed at the end.
    /// </summary>
    private const int MaximumDisplayedIssues = 8;

    /// <summary>
    /// UsePickSet lets SelectImplied below read objects that were already selected before the
    /// command started.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadDimTextAvoid", CommandFlags.UsePickSet)]
    public static void Execute()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        Editor editor = document.Editor;
        try
        {
            // Objects selected beforehand are used first, and the command prompts interactively
            // only when there are none.
            PromptSelectionResult selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK)
            {
                PromptSelectionOptions selectionOptions = new()
                {
                    MessageForAdding = "\n选择同平面、同方向的普通旋转/对齐标注：",
                    MessageForRemoval = "\n移除标注：",
                };
                // DXF group code 0 matches the entity type, so the prompt accepts only DIMENSION
                // entities; the pickfirst path is not filtered this way.
                TypedValue[] filterValues = [new(0, "DIMENSION"),];
                selection = editor.GetSelection(selectionOptions, new SelectionFilter(filterValues));
            }

            if (selection.Status != PromptStatus.OK)
            {
                editor.WriteMessage("\n已取消，未修改图纸。\n");
                return;
            }

            // Zero is allowed and is the default, meaning text boxes only need to stop
            // overlapping; the prompt rejects negative values.
            PromptDoubleOptions clearanceOptions = new("\n文字框附加净距（图纸单位，0 表示仅避开重叠）<0>：")
            {
                DefaultValue = 0.0,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = true,
            };
            PromptDoubleResult clearanceResult = editor.GetDouble(clearanceOptions);
            if (clearanceResult.Status != PromptStatus.OK)
            {
                editor.WriteMessage("\n已取消，未修改图纸。\n");
                return;
            }

            DimensionTextAvoidanceService service = new();
            TextAvoidanceResult result = service.Execute(
                document.Database,
                selection.Value.GetObjectIds(),
                new TextAvoidanceOptions(clearanceResult.Value, MaximumDisplayedIssues));
            // Moved items are counted only when result.Applied is true, so a run whose changes
            // were not applied reports zero moved.
            editor.WriteMessage(
                "\n尺寸文字避让：移动 {0}，未变化 {1}，未解决 {2}，不支持 {3}，读取失败 {4}。\n",
                result.Items.Count(i => i.Status == TextAvoidanceStatus.Moved && result.Applied),
                result.Items.Count(i => i.Status == TextAvoidanceStatus.Unchanged),
                result.Items.Count(i => i.Status == TextAvoidanceStatus.Unresolved),
                result.Items.Count(i => i.Status == TextAvoidanceStatus.Unsupported),
                result.Items.Count(i => i.Status == TextAvoidanceStatus.ReadFailed));
            int movementRuleChanged = result.Items.Count(i => i.MovementRuleChanged);
            if (movementRuleChanged > 0)
            {
                editor.WriteMessage(
                    "\n其中 {0} 个标注使用了“仅移动文字、不带引线”的实体覆盖；共享标注样式未修改。\n",
                    movementRuleChanged);
            }

            if (!string.IsNullOrEmpty(result.Message))
            {
                editor.WriteMessage("\n{0}\n", result.Message);
            }

            foreach (TextAvoidanceItem item in result.Items
                .Where(i => i.Status is TextAvoidanceStatus.ReadFailed or TextAvoidanceStatus.Unsupported or TextAvoidanceStatus.Unresolved)
                .Take(MaximumDisplayedIssues))
            {
                editor.WriteMessage("\n对象 {0:X}：{1}", item.Key, item.Reason);
            }
        }
        catch (OperationCanceledException)
        {
            editor.WriteMessage("\n已取消，未提交本次修改。\n");
        }
        catch (Exception ex) when (ex.ErrorStatus == Status.UserBreak)
        {
            // An AutoCAD user break is reported as a cancellation, the same way as the
            // OperationCanceledException above, not as a failure.
            editor.WriteMessage("\n已取消，未提交本次修改。\n");
        }
        catch (System.Exception ex)
        {
            // The full exception goes to debug output, while the user sees only its message.
            Debug.WriteLine($"[FsCadDimTextAvoid] execution failed: {ex}");
            editor.WriteMessage("\n尺寸文字避让未完成：{0}\n", ex.Message);
        }
    }
}
