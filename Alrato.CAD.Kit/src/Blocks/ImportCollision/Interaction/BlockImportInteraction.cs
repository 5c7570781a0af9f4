/*
 * Runs two AutoCAD flows that import a named block or the whole model space of a source DWG into
 * the active drawing: Run works through command-line prompts, and RunWindow works through a
 * settings window and a review window. Both flows read the source catalog with BlockImportService
 * and build a BlockImportRequest. The placement point is converted from UCS to world coordinates
 * and the rotation is in radians. Each flow calls Analyze to get a preview, collects
 * replace-or-keep decisions for block name conflicts, re-analyzes with those decisions, and passes
 * the final preview to Apply. Exceptions are written to debug output and shown on the command
 * line. RunWindow also checks again, after every modal step, that the document, current space,
 * current layer, UCS and source hash have not changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Blocks.ImportCollision.Models;
using Alrato.CAD.Kit.Blocks.ImportCollision.Services;
using Alrato.CAD.Kit.Blocks.ImportCollision.Views;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Windows;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Interaction {
    /// <summary>
    /// AutoCAD-only prompting around the import orchestrator.
    /// </summary>
    static class BlockImportInteraction {
        /// <summary>
        /// Dividing degrees by this gives radians: for example, 90 / 57.2958 ≈ 1.5708.
        /// </summary>
        private const double DegreesPerRadian = 180.0 / Math.PI;

        /// <summary>
        /// Runs the console prompt flow.
        /// </summary>
        internal static void Run(Autodesk.AutoCAD.ApplicationServices.Document document, string sourcePath = null,
            BlockImportSourceKind? selectedKind = null, string selectedBlock = null) {
            // Any optional argument left null is asked for at the prompt. The UCS is captured
            // here, and this captured value is the one later used to convert the picked point.
            var editor = document.Editor;
            var ucs = editor.CurrentUserCoordinateSystem;
            BlockImportResult result;
            try {
                // Enum, not localized keyword text, defines source intent.
                var kind = selectedKind.HasValue
                    ? (selectedKind.Value == BlockImportSourceKind.ModelSpace ? "Model" : "Named")
                    : Keyword(editor, "\n导入内容", "Named", "Named", "Model", "Cancel");
                // Keyword returns null for Esc and similar statuses, so null and an explicit
                // Cancel both stop the flow. A preset kind of ModelSpace maps to "Model", and
                // every other preset maps to "Named".
                if (kind == null || kind == "Cancel") { Cancel(editor); return; }
                if (sourcePath == null) {
                    var file = editor.GetFileNameForOpen(new PromptOpenFileOptions("选择只读源 DWG") {
                        Filter = "DWG (*.dwg)|*.dwg"
                    });
                    if (file.Status != PromptStatus.OK) { Cancel(editor); return; }
                    sourcePath = file.StringResult;
                }

                var service = new BlockImportService();
                // The catalog's SourcePath, not the raw argument, is used from here on for the
                // request and the default root name.
                var catalog = service.ReadSourceCatalog(sourcePath);
                var requestedKind = kind == "Model"
                    ? BlockImportSourceKind.ModelSpace : BlockImportSourceKind.NamedBlock;
                string sourceBlock = null;
                if (requestedKind == BlockImportSourceKind.NamedBlock) {
                    // A named-block import from a file with no eligible blocks stops with its own
                    // message instead of the cancel message.
                    if (catalog.BlockNames.Count == 0) {
                        editor.WriteMessage("\n源文件没有可选择的普通命名块。");
                        return;
                    }
                    if (selectedBlock != null) {
                        // A preselected block must still be listed in the freshly read catalog,
                        // compared case-sensitively. Otherwise the exception goes to the catch
                        // below.
                        if (!catalog.BlockNames.Contains(
                            selectedBlock, StringComparer.Ordinal)) {
                            throw new InvalidOperationException(
                                "选定的源块已不存在或不受支持，请重新读取命名块目录。");
                        }
                        sourceBlock = selectedBlock;
                    } else {
                        // The list is numbered from 1. With three blocks, answers 1 to 3 map to
                        // indexes 0 to 2, and the integer limits keep any answer in that range.
                        for (var index = 0; index < catalog.BlockNames.Count; index++)
                            editor.WriteMessage("\n  {0}: {1}", index + 1, catalog.BlockNames[index]);
                        var selection = editor.GetInteger(new PromptIntegerOptions("\n输入块序号") {
                            DefaultValue = 1, UseDefaultValue = true,
                            LowerLimit = 1, UpperLimit = catalog.BlockNames.Count, AllowNone = true
                        });
                        if (selection.Status != PromptStatus.OK
                            && selection.Status != PromptStatus.None) { Cancel(editor); return; }
                        // An empty answer (Enter) means the first block.
                        sourceBlock = catalog.BlockNames[selection.Status == PromptStatus.None
                            ? 0 : selection.Value - 1];
                    }
                }

                // For model space the default is the source file name without its extension, so
                // plan.dwg proposes "plan".
                var proposedRootName = sourceBlock ?? Path.GetFileNameWithoutExtension(catalog.SourcePath);
                var rootNamePrompt = editor.GetString(new PromptStringOptions("\n根块建议名称") {
                    AllowSpaces = true, DefaultValue = proposedRootName, UseDefaultValue = true
                });
                if (rootNamePrompt.Status != PromptStatus.OK &&
                    rootNamePrompt.Status != PromptStatus.None) {
                    Cancel(editor);
                    return;
                }
                // Pressing Enter or typing only whitespace falls back to the proposed name.
                var rootName = rootNamePrompt.Status == PromptStatus.None
                    || string.IsNullOrWhiteSpace(rootNamePrompt.StringResult)
                        ? proposedRootName : rootNamePrompt.StringResult;

                var point = editor.GetPoint("\n指定新增引用的插入点: ");
                if (point.Status != PromptStatus.OK) { Cancel(editor); return; }
                // Zero is rejected and negative values are accepted. Pressing Enter (None) gives a
                // scale of 1 in the placement below.
                var scale = editor.GetDouble(new PromptDoubleOptions("\n显式插入比例（不按单位自动换算）") {
                    DefaultValue = 1, UseDefaultValue = true, AllowNone = true, AllowZero = false,
                    AllowNegative = true
                });
                if (scale.Status != PromptStatus.OK && scale.Status != PromptStatus.None) {
                    Cancel(editor);
                    return;
                }
                // The angle is read in degrees and is 0 on Enter. It is divided by
                // DegreesPerRadian when the placement is built.
                var rotation = editor.GetDouble(new PromptDoubleOptions("\n绕世界 Z 轴旋转角度（度）") {
                    DefaultValue = 0, UseDefaultValue = true, AllowNone = true
                });
                if (rotation.Status != PromptStatus.OK && rotation.Status != PromptStatus.None) {
                    Cancel(editor);
                    return;
                }

                // GetPoint returns UCS coordinates, and TransformBy(ucs) turns them into world
                // coordinates for the placement.
                var origin = point.Value.TransformBy(ucs);
                var request = new BlockImportRequest(catalog.SourcePath, requestedKind, sourceBlock,
                    rootName,
                    new BlockImportPlacement(origin.X, origin.Y, origin.Z,
                        scale.Status == PromptStatus.None ? 1 : scale.Value,
                        (rotation.Status == PromptStatus.None ? 0 : rotation.Value) / DegreesPerRadian));
                var preview = service.Analyze(document.Database, request);
                var decisions = new Dictionary<string, BlockImportConflictAction>(StringComparer.OrdinalIgnoreCase);
                // Only block bindings that hit an existing target definition and were given a
                // different final name are asked about. Keep adds no decision, so the default
                // rename stays.
                foreach (var binding in preview.Symbols.Where(item =>
                             item.Kind == "Block" && !item.TargetId.IsNull &&
                             item.FinalName != item.RequestedName)) {
                    editor.WriteMessage(
                        "\n同名块：源 {0} / 目标 {1}。默认改名为 {2}；替换会更新目标的全部既有引用。",
                        binding.SourceName, binding.RequestedName, binding.FinalName);
                    var action = Keyword(editor, "\n处理此冲突", "Keep", "Keep", "Replace", "Cancel");
                    if (action == null || action == "Cancel") { Cancel(editor); return; }
                    if (action == "Replace")
                        decisions.Add(binding.SourceName, BlockImportConflictAction.ReplaceTarget);
                }
                // The preview is re-analyzed only when at least one Replace was chosen. Otherwise
                // the first preview is applied.
                if (decisions.Count > 0)
                    preview = service.Analyze(document.Database, request,
                        new BlockImportOptions(decisions));
                Display(editor, preview.Summary);
                // The default is Cancel, so pressing Enter does not import. Only an explicit Apply
                // proceeds.
                if (Keyword(editor, "\n是否执行导入", "Cancel", "Apply", "Cancel") != "Apply") {
                    Cancel(editor); return;
                }
                // The completion report runs after the try, so only failures from prompting
                // through Apply reach the catch below.
                result = service.Apply(document.Database, preview);
            } catch (System.Exception exception) {
                // Any failure from the steps above is written to debug output and shown with its
                // message, and the command then ends.
                System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][BlockImport] failed " + exception);
                editor.WriteMessage("\n导入未提交，本次修改已回滚：{0}", exception.Message);
                return;
            }
            ReportCompleted(editor, result);
        }

        /// <summary>
        /// A regen failure is reported separately, because by this point Apply has already returned
        /// its result.
        /// </summary>
        private static void ReportCompleted(Editor editor, BlockImportResult result) {
            editor.WriteMessage("\n导入完成：根块 {0}，新增定义 {1}，替换定义 {2}，补充属性 {3}。可紧接一次 U 撤销。",
                result.RootName, result.ImportedDefinitions, result.ReplacedDefinitions, result.AddedAttributes);
            try { editor.Regen(); }
            catch (System.Exception regenerationFailure) {
                System.Diagnostics.Debug.WriteLine(
                    "[Alrato.CAD.Kit][BlockImport] committed; regen failed " + regenerationFailure);
                editor.WriteMessage("\n修改已提交，刷新失败，请执行 REGEN：{0}", regenerationFailure.Message);
            }
        }

        /// <summary>
        /// Prints the preview summary: units, each name mapping with whether it replaces the
        /// target, reference and attribute counts, and the affected spaces.
        /// </summary>
        private static void Display(Editor editor, BlockImportSummary summary) {
            editor.WriteMessage("\n源：{0}\n单位：源 {1} / 目标 {2}；保持坐标数值，不自动换算。",
                summary.SourcePath, summary.SourceUnits, summary.TargetUnits);
            foreach (var change in summary.Names)
                editor.WriteMessage("\n  {0} {1} → {2}（{3}）",
                    change.Kind, change.SourceName, change.TargetName,
                    change.ReplaceTarget ? "替换既有内容" : "新增/保留双方");
            editor.WriteMessage("\n替换影响：直接引用 {0}，间接引用 {1}；补属性 {2}，保留多余旧属性 {3}。",
                summary.DirectReferences, summary.IndirectReferences,
                summary.AddedAttributes, summary.RetainedExtraAttributes);
            foreach (var space in summary.Spaces)
                editor.WriteMessage("\n  影响空间/所有者：{0}", space);
            editor.WriteMessage("\n既有引用插入变换保留；替换内容的基点差异可能造成形状位移，不自动调整基点。" +
                                "\n目标图层/样式不覆盖；源文件不写入。");
        }

        /// <summary>
        /// Returns the default on Enter (None), the chosen keyword on OK, and null for any other
        /// status such as Esc. Callers treat null as a cancel.
        /// </summary>
        private static string Keyword(Editor editor, string message, string defaultValue, params string[] words) {
            var options = new PromptKeywordOptions(message) { AllowNone = true };
            foreach (var word in words) options.Keywords.Add(word);
            options.Keywords.Default = defaultValue;
            var result = editor.GetKeywords(options);
            return result.Status == PromptStatus.None ? defaultValue
                : result.Status == PromptStatus.OK ? result.StringResult : null;
        }

        private static void Cancel(Editor editor) { editor.WriteMessage("\n已取消，未修改目标图纸和源文件。"); }

        internal static void RunWindow(Autodesk.AutoCAD.ApplicationServices.Document document,
            string sourcePath = null, BlockImportSourceKind? selectedKind = null, string selectedBlock = null) {
            // The document, current space, current layer and UCS are captured once, and
            // EnsureUnchanged compares against them after every prompt and modal window.
            var editor = document.Editor;
            try {
                var database = document.Database;
                var targetSpace = database.CurrentSpaceId;
                var targetLayer = database.Clayer;
                var ucs = editor.CurrentUserCoordinateSystem;
                // The theme is read once and passed to both windows.
                var theme = CadThemeBridge.ReadCurrentVariant();
                if(sourcePath == null) {
                    var file = editor.GetFileNameForOpen(new PromptOpenFileOptions("选择只读源 DWG") {
                        Filter = "DWG (*.dwg)|*.dwg"
                    });
                    // The check runs before the status test, so a drawing change during the dialog
                    // throws even when the dialog was cancelled.
                    EnsureUnchanged();
                    if(file.Status != PromptStatus.OK) { Cancel(editor); return; }
                    sourcePath = file.StringResult;
                }
                var service = new BlockImportService(); var catalog = service.ReadSourceCatalog(sourcePath);
                if(selectedBlock != null && !catalog.BlockNames.Contains(selectedBlock, StringComparer.Ordinal))
                    throw new InvalidOperationException("选定的源块已不存在或不受支持，请重新读取命名块目录。");
                // Without a preset kind, the settings default to NamedBlock when the catalog has
                // blocks and to ModelSpace otherwise. The block name defaults to the first catalog
                // entry, which is null when the catalog is empty.
                var settings = new BlockImportSettings(
                    selectedKind ?? (catalog.BlockNames.Count > 0
                        ? BlockImportSourceKind.NamedBlock : BlockImportSourceKind.ModelSpace),
                    selectedBlock ?? catalog.BlockNames.FirstOrDefault(), "", 1, 0);
                // Holds the last failed-preview message so the next settings window can show it.
                string reviewError = null;
                // Each pass shows the settings, asks for a point and analyzes. A preview failure
                // continues here, and Back from the review window also returns here.
                while(true) {
                    EnsureUnchanged();
                    var window = new BlockImportSettingsWindow(catalog, settings, theme, reviewError);
                    CadModalWindow.Show(window); EnsureUnchanged();
                    var accepted = window.AcceptedSettings; if(accepted == null) { Cancel(editor); return; }
                    settings = accepted;
                    var point = editor.GetPoint("\n指定新增引用的插入点（Esc 取消）：");
                    EnsureUnchanged();
                    if(point.Status != PromptStatus.OK) { Cancel(editor); return; }
                    var origin = point.Value.TransformBy(ucs);
                    var placement = new BlockImportPlacement(origin.X, origin.Y, origin.Z,
                        settings.Scale, settings.Rotation);
                    var request = new BlockImportRequest(catalog.SourcePath, settings.Kind,
                        settings.BlockName, string.IsNullOrWhiteSpace(settings.RootName) ? null : settings.RootName, placement);
                    BlockImportPreview preview;
                    // A cancellation ends the whole flow, while any other failure reopens the
                    // settings window with the error message.
                    try { preview = service.Analyze(database, request); }
                    catch(Exception previewFailure) when(IsPreviewCancellation(previewFailure)) {
                        Cancel(editor); return;
                    } catch(Exception previewFailure) {
                        System.Diagnostics.Debug.WriteLine(
                            "[Alrato.CAD.Kit][BlockImport][InitialPreview] " + previewFailure);
                        reviewError = "未能生成预览：" + previewFailure.Message; continue;
                    }
                    // The preview must come from the same source contents that the catalog hashed.
                    EnsureSource(preview); reviewError = null;
                    // Unlike the prompt flow, every block binding that matches an existing target
                    // is listed, including ones whose final name is unchanged.
                    var conflicts = preview.Symbols.Where(binding =>
                        binding.Kind == "Block" && !binding.TargetId.IsNull)
                        .Select(binding => new BlockImportConflictRow(
                            binding.SourceName, binding.RequestedName, binding.FinalName)).ToArray();
                    // review always holds the latest successful preview, and decisions start from
                    // the first preview's options.
                    var review = preview; var decisions = preview.Options.Decisions;
                    string updateError = null;
                    // Cancel ends the flow, Back returns to the settings, and Apply commits the
                    // current review. Any other action re-analyzes with the window's decisions.
                    while(true) {
                        EnsureUnchanged();
                        var reviewWindow = new BlockImportReviewWindow(conflicts, review.Summary,
                            placement, decisions, updateError, theme);
                        CadModalWindow.Show(reviewWindow); EnsureUnchanged();
                        if(reviewWindow.Action == BlockImportReviewAction.Cancel) { Cancel(editor); return; }
                        if(reviewWindow.Action == BlockImportReviewAction.Back) break;
                        if(reviewWindow.Action == BlockImportReviewAction.Apply) {
                            ReportCompleted(editor, service.Apply(database, review)); return;
                        }
                        decisions = reviewWindow.Decisions;
                        try {
                            var updated = service.Analyze(database, request,
                                new BlockImportOptions(decisions));
                            // Bindings are compared in order by kind, source name, requested name
                            // and target id, but not by final name, because replace decisions are
                            // expected to change final names.
                            EnsureSource(updated); var oldMap = preview.Symbols.Select(item =>
                                (item.Kind, item.SourceName, item.RequestedName, item.TargetId));
                            var newMap = updated.Symbols.Select(item =>
                                (item.Kind, item.SourceName, item.RequestedName, item.TargetId));
                            // This throw, like EnsureSource above, lands in the general catch
                            // below. It becomes updateError and reopens the review window, so the
                            // flow does not end.
                            if(!oldMap.SequenceEqual(newMap))
                                throw new InvalidOperationException("目标定义已变化。请返回参数并重新审阅冲突。");
                            review = updated; updateError = null;
                        } catch(Exception previewFailure) when(IsPreviewCancellation(previewFailure)) {
                            Cancel(editor); return;
                        } catch(Exception previewFailure) {
                            System.Diagnostics.Debug.WriteLine(
                                "[Alrato.CAD.Kit][BlockImport][Preview] " + previewFailure);
                            // review keeps the last successful preview, so Apply after a failed
                            // update commits that earlier plan.
                            updateError = "未能更新预览：" + previewFailure.Message
                                + "。可调整替换选择后重试。";
                        }
                    }
                }
                // Throws when another document became active, or when the space, current layer or
                // UCS differs from the values captured at the start.
                void EnsureUnchanged() {
                    if(document != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                        || database.CurrentSpaceId != targetSpace || database.Clayer != targetLayer
                        || !editor.CurrentUserCoordinateSystem.Equals(ucs)) {
                        throw new InvalidOperationException("原图纸、空间、当前层或 UCS 已变化，请重新开始导入。");
                    }
                }
                // Compares the catalog hash with the preview's source hash ordinally.
                void EnsureSource(BlockImportPreview plan) {
                    if(!string.Equals(catalog.Sha256, plan.Summary.SourceSha256, StringComparison.Ordinal))
                        throw new InvalidOperationException("源 DWG 已变化，请重新读取源文件。");
                }
            } catch(Exception ex) {
                // This catch receives anything not handled by an inner catch, including failures
                // from EnsureUnchanged, the source checks outside the update loop, and Apply.
                System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][BlockImport][Window] " + ex);
                editor.WriteMessage("\n导入未完成：{0}", ex.Message);
            }
            // Treats both an OperationCanceledException and an AutoCAD exception with status
            // UserBreak as the user cancelling.
            static bool IsPreviewCancellation(Exception exception) =>
                exception is OperationCanceledException
                || (exception is Autodesk.AutoCAD.Runtime.Exception autodesk
                    && autodesk.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.UserBreak);
        }
    }
}
