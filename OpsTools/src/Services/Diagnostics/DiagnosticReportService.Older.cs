/*
 * Turns a diagnostic session snapshot into a report in three formats and, through `Export`, hands
 * all three to `ReportArchiveWriter` as UTF-8 bytes keyed by file name. The formats are JSON from
 * `DataContractJsonSerializer`, a self-contained HTML page and plain text. `Text` and `Html` share
 * one section filter: non-CAD sections are always kept, while CAD sections are kept only once they
 * have run. Both formats reuse `TechnicalDetails` and `ContextDetails`, so a section's support
 * block reads the same in either format. `Summary` is a shorter text that keeps only non-reference
 * runtimes outside CAD sections and findings marked Problem, Risk or Unknown. Every dynamic value
 * placed in the HTML passes through `H`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

public sealed class DiagnosticReportService
{
    public ReportExportResult Export(DiagnosticSessionSnapshot snapshot, string parentDirectory)
    {
        // Null, empty and whitespace-only paths are all rejected here, before any report text is
        // built or anything is written.
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new ArgumentException("请选择报告输出目录。");
        }

        // The "O" format gives an ISO 8601 round-trip timestamp carrying the local UTC offset, and
        // the same string appears in all three files.
        var document = new DiagnosticReportDocument { ExportedAt = DateTimeOffset.Now.ToString("O"), Session = snapshot };
        // Passing false leaves out the byte-order mark, so each file starts directly with its
        // content.
        var utf8 = new UTF8Encoding(false);
        var files = new Dictionary<string, byte[]>
        {
            ["report.json"] = utf8.GetBytes(Json(document)),
            ["report.html"] = utf8.GetBytes(Html(document)),
            ["report.txt"] = utf8.GetBytes(Text(document))
        };
        // The dictionary keys become the file names, and the result below rebuilds each path from
        // the same literal names, so renaming a key means changing the matching `Path.Combine`
        // too.
        var artifact = ReportArchiveWriter.Write(parentDirectory, "OpsTools_Report", files);
        return new ReportExportResult(artifact.Directory, Path.Combine(artifact.Directory, "report.html"),
            Path.Combine(artifact.Directory, "report.json"), Path.Combine(artifact.Directory, "report.txt"),
            artifact.ZipPath);
    }

    public static string Json(DiagnosticReportDocument document)
    {
        using var memory = new MemoryStream();
        // `WriteObject` on a stream writes UTF-8, which is why the bytes are decoded with UTF-8
        // below; `ToArray` returns only the bytes actually written.
        new DataContractJsonSerializer(typeof(DiagnosticReportDocument)).WriteObject(memory, document);
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    public static string Summary(DiagnosticSessionSnapshot snapshot)
    {
        var output = new StringBuilder();
        output.AppendLine($"{snapshot.Context.ProductName} · 检查报告");
        output.AppendLine(DiagnosticSummary.For(snapshot).Item2);
        output.AppendLine($"检查时间：{snapshot.StartedAt} — {snapshot.FinishedAt}");
        output.AppendLine(DiagnosticSummary.CadScope(snapshot));
        // Runtimes come only from non-CAD sections, and reference-inventory entries are skipped,
        // so the summary lists just the runtimes the product itself is judged on.
        foreach (var runtime in snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id)).SelectMany(s => s.Runtimes).Where(r => !r.IsReferenceInventory))
            output.AppendLine($"{runtime.Name}：{runtime.Version} · {runtime.StatusText}");
        // This filter skips sections that were never run, whether or not they are CAD sections,
        // and keeps only the three non-passing statuses.
        foreach (var finding in snapshot.Sections.Where(s => s.State != CollectionState.NotRun).SelectMany(s => s.Findings)
                .Where(f => f.Status is DiagnosticStatus.Problem or DiagnosticStatus.Risk or DiagnosticStatus.Unknown))
        {
            output.AppendLine($"【{finding.StatusText}】{finding.Title}：{finding.Evidence}");
            // The advice line is written only when there is advice, so passing-style findings with
            // no advice stay to one line.
            if (finding.Advice.Length > 0) output.AppendLine($"建议：{finding.Advice}");
        }

        return output.ToString();
    }

    public static string Text(DiagnosticReportDocument document)
    {
        var snapshot = document.Session;
        var output = new StringBuilder();
        output.AppendLine($"{snapshot.Context.ProductName} · 环境检查报告");
        output.AppendLine(DiagnosticSummary.For(snapshot).Item2);
        output.AppendLine($"检查时间范围：{snapshot.StartedAt} — {snapshot.FinishedAt}");
        output.AppendLine($"报告导出时间：{document.ExportedAt}");
        output.AppendLine(DiagnosticSummary.CadScope(snapshot));
        // A non-CAD section is printed even in the NotRun state, while a CAD section is printed
        // only after it ran; for example, an unrun "cad" section is dropped but an unrun non-CAD
        // section still shows its heading.
        foreach (var section in snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id) || s.State != CollectionState.NotRun))
        {
            output.AppendLine($"\n【{section.Title} · {section.StateText}】");
            output.AppendLine($"检查时间：{section.StartedAt} — {section.FinishedAt}");
            foreach (var value in section.Values) output.AppendLine($"{value.Name}：{value.Value}");
            foreach (var installation in section.CadInstallations)
                output.AppendLine($"{installation.Name} · {installation.Version} · {installation.RegistryView} · 登记目录{installation.DirectoryState} · {installation.Directory}");
            foreach (var runtime in section.Runtimes) output.AppendLine($"{runtime.Name} · {runtime.StatusText}：{runtime.Version}\n{runtime.Scope}");
            foreach (var finding in section.Findings) output.AppendLine($"{finding.StatusText} · {finding.Title}：{finding.Evidence}\n{finding.Advice}");
            // The block is added only when non-empty, and this depends on `TechnicalDetails`
            // trimming trailing whitespace, so a section with nothing technical prints no header.
            var technical = TechnicalDetails(snapshot, section.Id);
            if (technical.Length > 0) output.AppendLine($"技术详情：\n{technical}");
        }
        output.AppendLine("\n" + ContextDetails(snapshot));
        return output.ToString();
    }

    public static string ContextDetails(DiagnosticSessionSnapshot snapshot)
    {
        var context = snapshot.Context;
        var output = new StringBuilder()
            .AppendLine($"检查编号：{snapshot.RunId}")
            .AppendLine($"工具版本 / 数据格式：{snapshot.ToolVersion} / {snapshot.SchemaVersion}")
            .AppendLine($"工具路径：{snapshot.ToolPath}")
            .AppendLine($"工具进程位数：{snapshot.ToolArchitecture}")
            .AppendLine($"产品标识：{context.ProductId}")
            .AppendLine($"安装信息来源：{context.IdentitySource}")
            .AppendLine($"安装根目录：{context.InstallRoot}");
        // The optional lines are gated separately: the identity error needs text, the CAD lines
        // need `CadRequested`, and the PID line also needs a non-null `Process`.
        if (context.IdentityError.Length > 0) output.AppendLine($"安装信息读取说明：{context.IdentityError}");
        if (context.CadRequested)
        {
            output.AppendLine($"插件构建平台：{context.PlatformId}");
            output.AppendLine($"共用文件目录：{context.LibraryDirectory}");
            output.AppendLine($"CAD 目录：{context.CadDirectory}");
            if (context.Process is not null) output.AppendLine($"CAD 会话 PID / UTC 启动时间：{context.Process.ProcessId} / {context.Process.StartTime}");
        }
        return output.ToString();
    }

    public static string TechnicalDetails(DiagnosticSessionSnapshot snapshot, string sectionId)
    {
        // `Single` throws `InvalidOperationException` when no section, or more than one section,
        // has this id, so callers must pass an id that appears exactly once.
        var section = snapshot.Sections.Single(s => s.Id == sectionId);
        var output = new StringBuilder();
        if (section.Error.Length > 0) output.AppendLine($"章节读取错误：{section.Error}");
        foreach (var finding in section.Findings.Where(f => f.TechnicalEvidence.Length > 0))
            output.AppendLine($"{finding.Title}\n{finding.TechnicalEvidence}\n");
        foreach (var runtime in section.Runtimes)
            output.AppendLine($"{runtime.Name}\n  {runtime.Inventory}\n  Path={runtime.Path}\n  Error={runtime.Error}");
        foreach (var installation in section.CadInstallations)
            output.AppendLine($"{installation.Name}\n  Version={installation.Version}; Path={installation.Directory}; RegistryView={installation.RegistryView}; DirectoryExists={installation.DirectoryExists}\n  Source={installation.Source}");
        // Snapshot-wide file, dependency and runtime-requirement data is attached only under the
        // "libraries" section, so it appears once in a report rather than under every section.
        if (sectionId == "libraries")
        {
            foreach (var file in snapshot.Files)
                output.AppendLine($"{file.Path}\n  Version={file.Version}; Size={file.Size}; Architecture={file.Architecture}; SHA256={file.Sha256}; Error={file.Error}");
            foreach (var dependency in snapshot.Dependencies)
            {
                // The delayed flag picks between the two load-kind labels, and the status text
                // comes from `DiagnosticLabels`.
                output.AppendLine($"\n{dependency.SourceFile} → {dependency.Module} · {(dependency.Delayed ? "延迟" : "直接")} · {DiagnosticLabels.Status(dependency.Status)}");
                output.AppendLine($"  {dependency.Resolution} · {dependency.ResolvedPath}");
                output.AppendLine($"  Imports={string.Join(", ", dependency.RequiredSymbols)}");
                // The Missing and Unknown lines are written only when their lists have entries,
                // while Imports is always written, even when it is empty.
                if (dependency.MissingSymbols.Count > 0) output.AppendLine($"  Missing={string.Join(", ", dependency.MissingSymbols)}");
                if (dependency.UnknownSymbols.Count > 0) output.AppendLine($"  Unknown={string.Join(", ", dependency.UnknownSymbols)}");
                if (dependency.Error.Length > 0) output.AppendLine($"  Error={dependency.Error}");
            }

            foreach (var requirement in snapshot.RuntimeRequirements)
                output.AppendLine($"{requirement.Name} {requirement.Version} · rollForward={requirement.RollForward} · ProvidedByPackage={requirement.ProvidedByPackage} · {requirement.Source}");
        }

        // Under the "cad" section the context block is repeated inside the technical text,
        // followed by every loaded module of the snapshot.
        if (sectionId == "cad")
        {
            output.AppendLine(ContextDetails(snapshot));
            foreach (var module in snapshot.Modules)
                output.AppendLine($"{module.Name} · {module.Version} · {module.Path}");
        }
        // `TrimEnd` drops the trailing newline, so a section that added nothing returns "" and
        // both callers skip the block on their length check.
        return output.ToString().TrimEnd();
    }

    public static string Html(DiagnosticReportDocument document)
    {
        var snapshot = document.Session;
        // This is the same filter `Text` uses, and it is turned into a list because it is walked
        // three times: for the nav, for the body and for the final CAD check.
        var sections = snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id) || s.State != CollectionState.NotRun).ToList();
        var title = $"{snapshot.Context.ProductName} · 环境检查报告";
        var html = new StringBuilder();
        html.Append("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        html.Append($"<title>{H(title)}</title><style>");
        // The finding classes below take the name of the status enum member, so only Problem, Risk
        // and Passed get their own colours; any other status keeps the base `.finding` style.
        html.Append("body{font:15px/1.65 system-ui,'Microsoft YaHei',sans-serif;background:#f3f6fa;color:#25374a;margin:0;padding:24px}main{max-width:1050px;margin:auto}section,header{background:white;padding:22px;margin-bottom:16px;border:1px solid #dfe6ee;border-radius:8px}h1{font-size:26px}h2{font-size:20px}table{border-collapse:collapse;width:100%}th,td{text-align:left;vertical-align:top;padding:8px;border-bottom:1px solid #e3e9ef;overflow-wrap:anywhere}th{width:150px}pre{white-space:pre-wrap;overflow-wrap:anywhere;font:13px/1.6 Consolas,monospace}.finding{padding:12px;margin:10px 0;background:#eef3f8;border-left:4px solid #879bad}.Problem{background:#fff0ed;border-color:#c84032}.Risk{background:#fff7e4;border-color:#c38a14}.Passed{background:#eff8f1;border-color:#38975a}.muted{color:#637588}summary{cursor:pointer;padding:8px 0}a{color:#1f5eaa}</style><main><header>");
        html.Append($"<h1>{H(title)}</h1><h2>{H(DiagnosticSummary.For(snapshot).Item2)}</h2><table>");
        Row(html, "检查时间范围", $"{snapshot.StartedAt} — {snapshot.FinishedAt}");
        Row(html, "报告导出时间", document.ExportedAt);
        html.Append("</table>");
        html.Append($"<p>{H(DiagnosticSummary.CadScope(snapshot))}</p>");
        Details(html, "检查标识与安装路径（供技术支持查看）", ContextDetails(snapshot));
        html.Append("<nav>");
        // The anchors and the section `id` attributes are both encoded through `H` from the same
        // `s.Id`, so each link lands on its section.
        foreach (var s in sections) html.Append($"<a href=\"#{H(s.Id)}\">{H(s.Title)}</a>\u3000");
        html.Append("</nav></header>");
        foreach (var section in sections)
        {
            html.Append($"<section id=\"{H(section.Id)}\"><h2>{H(section.Title)} · {H(section.StateText)}</h2>");
            // Unlike the text report, the time line is left out when a section has no start time.
            if (section.StartedAt.Length > 0) html.Append($"<p class=\"muted\">检查时间：{H($"{section.StartedAt} — {section.FinishedAt}")}</p>");
            if (section.NotRunReason.Length > 0) html.Append($"<p>{H(section.NotRunReason)}</p>");
            if (section.Values.Count > 0)
            {
                html.Append("<table>");
                foreach (var value in section.Values) Row(html, value.Name, value.Value);
                html.Append("</table>");
            }

            if (section.CadInstallations.Count > 0)
            {
                html.Append("<table><thead><tr><th>软件名称</th><th>登记版本</th><th>安装路径</th><th>登记目录</th><th>登记位数</th></tr></thead><tbody>");
                foreach (var i in section.CadInstallations)
                    html.Append($"<tr><td>{H(i.Name)}</td><td>{H(i.Version)}</td><td>{H(i.Directory)}</td><td>{H(i.DirectoryState)}</td><td>{H(i.RegistryView)}</td></tr>");
                html.Append("</tbody></table>");
            }

            // Cards are shown only for non-reference runtimes, while reference-inventory runtimes
            // are joined with blank lines into one collapsed block, which `Details` omits when the
            // join is empty.
            foreach (var runtime in section.Runtimes.Where(r => !r.IsReferenceInventory))
                html.Append($"<div class=\"finding {runtime.Status}\"><strong>{H($"{runtime.Name} · {runtime.StatusText}")}</strong><p>{H(runtime.Version)}</p><p class=\"muted\">{H(runtime.Scope)}</p></div>");
            var inventory = string.Join("\n\n", section.Runtimes.Where(r => r.IsReferenceInventory).Select(r => $"{r.Name}\n{r.Version}\n{r.Scope}"));
            Details(html, "其他 .NET 运行时（参考信息）", inventory);
            // Newlines in the evidence become `<br>` only after encoding, so the inserted tags are
            // not escaped; the advice text is encoded without this newline conversion.
            foreach (var finding in section.Findings) html.Append($"<div class=\"finding {finding.Status}\"><strong>{H($"{finding.StatusText} · {finding.Title}")}</strong><p>{H(finding.Evidence).Replace("\n", "<br>")}</p><p class=\"muted\">{H(finding.Advice)}</p></div>");
            Details(html, "技术详情（供技术支持查看）", TechnicalDetails(snapshot, section.Id));
            html.Append("</section>");
        }

        // The closing CAD note appears only when at least one CAD section survived the filter,
        // that is, when it actually ran.
        if (sections.Any(s => DiagnosticSections.IsCad(s.Id)))
            html.Append("<p class=\"muted\">CAD 排查记录安装文件、依赖接口及所选会话的加载路径。实际功能是否恢复，请在目标 CAD 中运行原出错命令确认。</p>");
        html.Append("</main></html>");
        return html.ToString();
    }

    private static void Details(StringBuilder html, string title, string content)
    {
        // Empty content produces no element at all, so sections without technical data show no
        // empty disclosure widget.
        if (content.Length > 0) html.Append($"<details><summary>{H(title)}</summary><pre>{H(content)}</pre></details>");
    }

    /// <summary>
    /// `HtmlEncode` also escapes quote characters, which is why the same helper is used for
    /// attribute values such as `id` and `href`.
    /// </summary>
    private static string H(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// The value is encoded first and its newlines are then turned into `&lt;br&gt;`, so multi-line
    /// values keep their breaks without letting markup through.
    /// </summary>
    private static void Row(StringBuilder html, string name, string value) => html.Append($"<tr><th>{H(name)}</th><td>{H(value).Replace("\n", "<br>")}</td></tr>");
}
