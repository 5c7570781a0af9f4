/*
 * Implements an AutoCAD command that aligns single-line texts to a reference text. It gathers
 * targets from the pickfirst set or a filtered prompt, then asks for a reference and a mode.
 * TextAlignmentService.Prepare builds a preview, and the command prints counts, skips and up to 20
 * moves. It writes only when the user explicitly picks Apply. Any exception is caught and reported
 * as committed or not, depending on whether Apply had returned.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using EditorInput = Autodesk.AutoCAD.EditorInput;
using Geometry = Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Alignment.Models;
using Alrato.CAD.Kit.Text.Alignment.Services;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Text.Alignment.Commands
{
    /// <summary>
    /// 把选中的普通单行文字按参考文字的阅读方向对齐。
    /// 参考文字永不移动；暴露 1 个命令 FsCadTextAlign。
    /// 先预检并在命令行预览，确认后整批写入。
    /// </summary>
    public static class TextAlignmentCommand
    {
        /// <summary>命令行中最多预览的移动项数。</summary>
        private const int MaximumPreviewItems = 20;

        /// <summary>
        /// 注册为命令 FsCadTextAlign，支持先选择后执行。
        /// </summary>
        [CommandMethod("FsCadKit", "FsCadTextAlign", CommandFlags.UsePickSet)]
        public static void Execute()
        {
            // With no active drawing the command ends silently.
            var document = Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            var editor = document.Editor;
            // Captured before any prompt; in the code here it is only written to the debug log.
            var frozenUcs = editor.CurrentUserCoordinateSystem;

            // 提交标志：写入提交后，后续提示/输出异常只作为提交后的失败通知显示。
            var committed = false;

            try
            {
                // Texts selected before the command ran are used first; the user is prompted only
                // when no such set exists.
                var implicitSelection = editor.SelectImplied();
                if (implicitSelection.Status != EditorInput.PromptStatus.OK)
                {
                    var targetOptions = new EditorInput.PromptSelectionOptions
                    {
                        MessageForAdding = "\n选择待移动的普通单行文字："
                    };
                    // The DXF start-code filter limits the prompt to TEXT entities; the implied
                    // selection gets no such filter, so any other types in it are passed on to
                    // Prepare.
                    var filter = new EditorInput.SelectionFilter(new[]
                    {
                        new DatabaseServices.TypedValue((int)DatabaseServices.DxfCode.Start, "TEXT")
                    });
                    implicitSelection = editor.GetSelection(targetOptions, filter);
                }
                TextAlignmentService.DebugLog($"prompt=Selection; status={implicitSelection.Status}; frozenUcs={frozenUcs}");

                // An OK status with a null set is treated the same as a cancelled prompt.
                if (implicitSelection.Status != EditorInput.PromptStatus.OK || implicitSelection.Value == null)
                {
                    Cancel(editor);
                    return;
                }

                // The SelectionSet is disposed when the block ends, including on the early
                // returns.
                using (var selection = implicitSelection.Value)
                {
                    var referenceOptions = new EditorInput.PromptEntityOptions("\n选择参考文字（始终不移动）：");
                    referenceOptions.SetRejectMessage("\n请选择普通单行文字 DBText。");
                    // Passing true requires an exact DBText match, so derived classes are rejected
                    // at the pick.
                    referenceOptions.AddAllowedClass(typeof(DatabaseServices.DBText), true);
                    var referenceResult = editor.GetEntity(referenceOptions);
                    TextAlignmentService.DebugLog($"prompt=Reference; status={referenceResult.Status}");
                    if (referenceResult.Status != EditorInput.PromptStatus.OK)
                    {
                        Cancel(editor);
                        return;
                    }

                    var modeOptions = new EditorInput.PromptKeywordOptions("\n按参考文字阅读方向的文字框对齐")
                    {
                        AllowNone = true
                    };
                    modeOptions.Keywords.Add("Left", "Left", "左(Left)");
                    modeOptions.Keywords.Add("Center", "Center", "中(Center)");
                    modeOptions.Keywords.Add("Right", "Right", "右(Right)");
                    modeOptions.Keywords.Default = "Left";
                    var modeResult = editor.GetKeywords(modeOptions);
                    TextAlignmentService.DebugLog($"prompt=Mode; status={modeResult.Status}; value={modeResult.StringResult}");
                    // None means Enter was pressed, which is accepted; the mapping below turns any
                    // result other than Center or Right into Left.
                    if (modeResult.Status != EditorInput.PromptStatus.OK
                        && modeResult.Status != EditorInput.PromptStatus.None)
                    {
                        Cancel(editor);
                        return;
                    }

                    var mode = modeResult.StringResult == "Center"
                        ? TextAlignmentMode.Center
                        : modeResult.StringResult == "Right"
                            ? TextAlignmentMode.Right
                            : TextAlignmentMode.Left;

                    var service = new TextAlignmentService();
                    // The tolerance is 1e-8 drawing units; default(CancellationToken) is never
                    // signalled, so preparation runs to completion or throws.
                    var preview = service.Prepare(
                        document.Database,
                        referenceResult.ObjectId,
                        selection.GetObjectIds(),
                        new TextAlignmentOptions(mode, 1e-8),
                        default(CancellationToken));

                    // Changes holds every plannable target, moved or not, so the unchanged count
                    // is its size minus ChangedCount.
                    editor.WriteMessage(
                        "\n对齐预检：可处理 {0} 个，计划移动 {1} 个，未变化 {2} 个，跳过 {3} 个。\n",
                        preview.Plan.Changes.Count,
                        preview.Plan.ChangedCount,
                        preview.Plan.Changes.Count - preview.Plan.ChangedCount,
                        preview.Skipped.Count);
                    editor.WriteMessage(
                        "\n参考文字 {0} 保持不动；按其阅读方向对齐，保留各文字垂直位置。位置容差 {1} 图纸单位。\n",
                        preview.Plan.Reference.Key,
                        preview.Plan.Options.PositionTolerance.ToString("G9", CultureInfo.InvariantCulture));

                    if (preview.ReferenceWasSelected)
                        editor.WriteMessage("\n参考文字已从待移动选集中排除。\n");

                    foreach (var skip in preview.Skipped)
                        editor.WriteMessage("\n跳过 {0}：{1}", skip.ObjectIdentifier, skip.Reason);

                    // Returns before the confirmation prompt when nothing would move, so Apply is
                    // not called.
                    if (preview.Plan.ChangedCount == 0)
                    {
                        editor.WriteMessage("\n没有需要移动的文字；图纸未修改。\n");
                        return;
                    }

                    editor.WriteMessage("\n位置预览：WCS 插入点旧值 → 新值；局部 ΔX 沿参考文字阅读方向。\n");
                    // Changes are ordered by key, so the preview shows the first 20 moving items
                    // in key order.
                    foreach (var change in preview.Plan.Changes.Where(change => change.RequiresWrite).Take(MaximumPreviewItems))
                    {
                        var snapshot = preview.Snapshots[change.Key];
                        // DeltaX is measured along the reference's reading axis, so the world
                        // position is shifted along the frame's X axis; an axis of (0, 1, 0) with
                        // a DeltaX of 2 moves the insertion point 2 units in +Y.
                        var newPosition = snapshot.Position + preview.Frame.XAxis * change.DeltaX;
                        editor.WriteMessage(
                            "\n{0}: {1} → {2}; ΔX={3}",
                            change.Key,
                            Format(snapshot.Position),
                            Format(newPosition),
                            change.DeltaX.ToString("G12", CultureInfo.InvariantCulture));
                    }
                    // Notes that the hidden remainder will still be written when more than 20
                    // items would move.
                    if (preview.Plan.ChangedCount > MaximumPreviewItems)
                        editor.WriteMessage("\n仅显示前 {0} 项；Apply 将处理全部 {1} 个计划移动对象。",
                            MaximumPreviewItems, preview.Plan.ChangedCount);

                    var keywordOptions = new EditorInput.PromptKeywordOptions("\n确认整批对齐")
                    {
                        AllowNone = true
                    };
                    keywordOptions.Keywords.Add("Apply", "Apply", "执行(Apply)");
                    keywordOptions.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
                    keywordOptions.Keywords.Default = "Cancel";
                    var keywordResult = editor.GetKeywords(keywordOptions);
                    TextAlignmentService.DebugLog($"prompt=Confirmation; status={keywordResult.Status}; value={keywordResult.StringResult}");

                    // Only an OK result whose keyword is Apply proceeds; every other status or
                    // keyword cancels without writing.
                    if (keywordResult.Status != EditorInput.PromptStatus.OK ||
                        keywordResult.StringResult != "Apply")
                    {
                        Cancel(editor);
                        return;
                    }

                    var result = service.Apply(document.Database, preview, default(CancellationToken));
                    // Set only after Apply returns; an exception thrown by Apply itself is still
                    // reported as not committed.
                    committed = true;
                    TextAlignmentService.DebugLog($"command committed changed={result.ChangedCount}");
                    editor.WriteMessage(
                        "\n文字对齐完成：移动 {0} 个，未变化 {1} 个，跳过 {2} 个；参考文字未移动。\n",
                        result.ChangedCount,
                        result.UnchangedCount,
                        preview.Skipped.Count);
                }
            }
            catch (Exception ex)
            {
                // The message depends on committed: before it, the write either had not started or
                // Apply threw; after it, only the reporting failed and the applied change remains
                // in the drawing.
                TextAlignmentService.DebugLog($"failure committed={committed}; {ex}");
                editor.WriteMessage(
                    committed
                        ? "\n文字对齐已提交，后续显示失败：{0}；请检查图形，需要恢复时撤销一次。\n"
                        : "\n文字对齐未提交；本次写入已回滚或尚未开始：{0}\n",
                    ex.Message);
            }
        }

        /// <summary>固定 InvariantCulture，避免命令行 Culture 影响坐标。</summary>
        private static string Format(Geometry.Point3d point)
            => string.Format(CultureInfo.InvariantCulture, "({0:G12}, {1:G12}, {2:G12})", point.X, point.Y, point.Z);

        /// <summary>
        /// Shared message for every user cancellation that happens before writing.
        /// </summary>
        private static void Cancel(EditorInput.Editor editor)
        {
            editor.WriteMessage("\n已取消文字对齐；图纸未修改。\n");
        }
    }
}
