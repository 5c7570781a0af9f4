/*
 * Defines two modal AutoCAD commands. The audit is read-only and reports either text-style fonts
 * or the local font catalog. The replacement prompts for scope, mode and target fonts, shows the
 * plan from FontService.Prepare, and writes only after an explicit Apply. Both commands print at
 * most 50 rows per list and pass each shown string through Display. The helpers turn each prompt
 * result into a default, a value or a cancel, and exceptions are reported as editor messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Fonts.Models;
using Alrato.CAD.Kit.Text.Fonts.Services;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Text.Fonts.Commands;

public static class FontCommands
{
    /// <summary>
    /// This limits only what is printed; the lists themselves are never shortened.
    /// </summary>
    private const int MaximumDisplayedRows = 50;
    /// <summary>
    /// Display cuts longer strings to this many characters plus an ellipsis.
    /// </summary>
    private const int MaximumDisplayedLength = 180;

    [CommandMethod("FsCadKit", "FsCadFontAudit", CommandFlags.Modal)]
    public static void Audit()
    {
        var document = Application.DocumentManager.MdiActiveDocument; if (document is null) return; var editor = document.Editor;
        try
        {
            // Pressing Enter selects Local; cancelling returns without any output.
            var scope = Keyword(editor, "\n检查范围：本地样式 Local / 含从属样式 All / 本机候选 Catalog", "Local", "Local", "All", "Catalog"); if (scope is null) return; var service = new FontService();
            if (scope == "Catalog")
            {
                // Enter gives an empty string, which is passed as null so no extra directory is
                // added. Cancelling ends the command.
                if (!ReadString(editor, "附加字体目录（回车不添加，不修改搜索路径）", out var path)) return;
                var catalog = service.GetCatalog(document.Database, path.Length == 0 ? null : [path]);
                editor.WriteMessage("\n候选 {0} 项；不可用/未验证项仅作诊断，角色 Unknown 默认不可替换。", catalog.Candidates.Count);
                foreach (var item in catalog.Candidates.Take(MaximumDisplayedRows)) editor.WriteMessage("\n{0} | {1} | {2} | {3} | {4}", Display(item.Name), item.Kind, Status(item.Resolution.Status), Display(item.Resolution.ResolvedPath), Display(item.Resolution.Reason));
                ShowLimit(editor, catalog.Candidates.Count); ShowDiagnostics(editor, catalog.Diagnostics);
            }
            else
            {
                // Dependent styles are included only for the All scope.
                var result = service.Scan(document.Database, scope == "All");
                // A style counts as missing if either field is Missing, and as uncertain if either
                // is Unverified or Failed, so one style can appear in both counts.
                int missing = result.Styles.Count(item => item.Primary.Status == FontResolutionStatus.Missing || item.BigFont.Status == FontResolutionStatus.Missing), uncertain = result.Styles.Count(item => item.Primary.Status is FontResolutionStatus.Unverified or FontResolutionStatus.Failed || item.BigFont.Status is FontResolutionStatus.Unverified or FontResolutionStatus.Failed);
                editor.WriteMessage("\n样式 {0}，确认缺失 {1}，有不确定状态 {2}，读取诊断 {3}。含未使用样式；不是逐字渲染检查。", result.Styles.Count, missing, uncertain, result.Diagnostics.Count);
                foreach (var style in result.Styles.Take(MaximumDisplayedRows))
                {
                    editor.WriteMessage("\n[{0}] {1}{2}{3}", style.Key, Display(style.Name), style.IsDependent ? "（外参从属，只读）" : "", style.IsShapeFile ? "（shape 主字体）" : "");
                    // The primary row is labelled as a font family for TrueType styles and as SHX
                    // otherwise.
                    ShowResolution(editor, style.IsTrueType ? "主字体族" : "主 SHX", style.Primary);
                    ShowResolution(editor, "BigFont", style.BigFont);
                }
                ShowLimit(editor, result.Styles.Count); ShowDiagnostics(editor, result.Diagnostics);
            }
            editor.WriteMessage("\n检查结束，未写入图纸、字体文件或搜索路径。");
        }
        catch (Exception exception) { Debug.WriteLine("[Alrato.CAD.Kit.Text.Fonts.Audit] " + exception); editor.WriteMessage("\n字体检查未完成：{0}", Display(exception.Message)); }
    }

    [CommandMethod("FsCadKit", "FsCadFontReplace", CommandFlags.Modal)]
    public static void Replace()
    {
        // committed records whether Apply changed any style, so the catch blocks can tell the user
        // whether the drawing was already modified.
        var document = Application.DocumentManager.MdiActiveDocument; if (document is null) return; var editor = document.Editor; var committed = false;
        try
        {
            // names stays null for the All scope. The Named branch needs a non-empty name and
            // otherwise ends silently.
            var scope = Keyword(editor, "\n样式范围：全部 All / 指定一个名称 Named", "Named", "All", "Named"); if (scope is null) return; string[]? names = null;
            if (scope == "Named") { if (!ReadString(editor, "完整样式名", out var name) || name.Length == 0) return; names = [name]; }
            var mode = Keyword(editor, "\n替换模式：仅缺失 Missing / 覆盖授权字段 Override", "Missing", "Missing", "Override");
            // An empty answer for either font means that field is not written. Cancelling any
            // prompt ends the command.
            if (mode is null || !ReadString(editor, "目标普通 SHX（回车表示不写主字体）", out var primary) || !ReadString(editor, "目标 BigFont（回车表示不写 BigFont）", out var bigFont)) return;
            if (primary.Length == 0 && bigFont.Length == 0) { editor.WriteMessage("\n未指定写入字段，已取消。"); return; }
            var options = new FontReplacementOptions(mode == "Missing" ? FontReplacementMode.MissingOnly : FontReplacementMode.OverrideSelected, primary, bigFont);
            var service = new FontService(); var prepared = service.Prepare(document.Database, options, names);
            editor.WriteMessage("\n字体计划：样式 {0}，拟修改 {1}，诊断 {2}。目标主字体：{3}；BigFont：{4}。", prepared.Plan.Decisions.Count, prepared.Plan.ChangedStyleCount, prepared.Diagnostics.Count, primary.Length == 0 ? "不写" : Display(primary), bigFont.Length == 0 ? "不写" : Display(bigFont));
            foreach (var item in prepared.Plan.Decisions.Take(MaximumDisplayedRows)) editor.WriteMessage("\n{0} | 写主字体 {1}，写 BigFont {2} | {3}", Display(item.StyleName), item.ReplacePrimary, item.ReplaceBigFont, Display(item.Reason));
            ShowLimit(editor, prepared.Plan.Decisions.Count); ShowDiagnostics(editor, prepared.Diagnostics);
            // Nothing is asked or applied when the plan changes no style.
            if (prepared.Plan.ChangedStyleCount == 0) { editor.WriteMessage("\n没有需要写入的已授权字段。"); return; }
            // Cancel is the default, so Enter, Escape or any answer other than Apply leaves the
            // drawing unchanged.
            if (Keyword(editor, "\n将永久改写样式字体引用；执行 Apply / 取消 Cancel", "Cancel", "Apply", "Cancel") != "Apply") { editor.WriteMessage("\n已取消，未写入。"); return; }
            // committed is set only when at least one style changed, and only then is the display
            // regenerated.
            var result = service.Apply(document.Database, prepared); committed = result.ChangedStyleCount > 0; editor.WriteMessage("\n已提交：修改 {0} 个样式，未变化/跳过 {1} 个；可执行一次 Undo。", result.ChangedStyleCount, result.UnchangedStyleCount);
            if (committed) editor.Regen();
        }
        catch (OperationCanceledException) { editor.WriteMessage(committed ? "\n字体修改已提交，后续操作取消。" : "\n已取消，未提交字体修改。"); }
        catch (Exception exception) { Debug.WriteLine("[Alrato.CAD.Kit.Text.Fonts.Replace] " + exception); editor.WriteMessage("\n{0}：{1}", committed ? "字体修改已提交，后续刷新/显示失败" : "字体修改未提交", Display(exception.Message)); }
    }
    /// <summary>
    /// Returns defaultValue on Enter and the chosen keyword on OK. Cancel or any other status gives
    /// null.
    /// </summary>
    private static string? Keyword(Editor editor, string message, string defaultValue, params string[] values)
    {
        var options = new PromptKeywordOptions(message) { AllowNone = true }; foreach (var value in values) options.Keywords.Add(value); options.Keywords.Default = defaultValue;
        var result = editor.GetKeywords(options); return result.Status == PromptStatus.None ? defaultValue : result.Status == PromptStatus.OK ? result.StringResult : null;
    }
    /// <summary>
    /// Returns true for a typed value or a bare Enter, which gives an empty value; false means
    /// cancel. The value is trimmed and never null.
    /// </summary>
    private static bool ReadString(Editor editor, string message, out string value)
    {
        var result = editor.GetString(new PromptStringOptions("\n" + message + "：") { AllowSpaces = true }); value = (result.StringResult ?? "").Trim();
        return result.Status is PromptStatus.OK or PromptStatus.None;
    }
    private static void ShowResolution(Editor editor, string role, FontResolution value) => editor.WriteMessage("\n  {0}: {1} | {2} | {3} | {4}", role, Display(value.DeclaredName), Status(value.Status), Display(value.ResolvedPath), Display(value.Reason));
    private static void ShowDiagnostics(Editor editor, IReadOnlyList<FontDiagnostic> values) { foreach (var item in values.Take(MaximumDisplayedRows)) editor.WriteMessage("\n诊断 [{0}]：{1}", Display(item.Context), Display(item.Reason)); ShowLimit(editor, values.Count); }
    /// <summary>
    /// For 73 items this prints that 50 of 73 are shown; at 50 or fewer it prints nothing.
    /// </summary>
    private static void ShowLimit(Editor editor, int count) { if (count > MaximumDisplayedRows) editor.WriteMessage("\n仅显示前 {0} / {1} 项；API 返回完整清单，Apply 仍按完整计划执行。", MaximumDisplayedRows, count); }
    /// <summary>
    /// Any status outside the five named ones maps to a generic unknown label.
    /// </summary>
    private static string Status(FontResolutionStatus value) => value switch { FontResolutionStatus.Resolved => "已解析", FontResolutionStatus.Missing => "确认缺失", FontResolutionStatus.Unverified => "未验证", FontResolutionStatus.Failed => "解析失败", FontResolutionStatus.NotDeclared => "未声明", _ => "未知状态" };
    /// <summary>
    /// Line breaks become visible escape text and NUL characters are dropped, so each value stays
    /// on one output line. For example, a 200-character name prints as its first 180 characters
    /// plus an ellipsis.
    /// </summary>
    private static string Display(string value) { var text = value.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\0", ""); return text.Length <= MaximumDisplayedLength ? text : text[..MaximumDisplayedLength] + "…"; }
}
