/*
 * Builds a support report from one diagnostic session snapshot and renders it three ways:
 * DataContract JSON, a self-contained HTML page and plain text, plus a shorter Summary text.
 * Export stamps the export time into a DiagnosticReportDocument, encodes each rendering as UTF-8,
 * passes the byte arrays to ReportArchiveWriter.Write, and builds the returned file paths from the
 * directory that call reports back. Text and Html both call ContextDetails and TechnicalDetails,
 * so the identity block and the per-section technical detail read the same in both formats. Both
 * also apply the same section filter: a non-CAD section is always shown, and a CAD section is
 * shown only when its state is not NotRun.
 */
using SoldaTor.Support.Models;
using OpsTools.Services.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SoldaTor.Support.Services.Diagnostics
{
/// Report exporter.
public sealed class DiagnosticReportService
{
public ReportExportResult Export(DiagnosticSessionSnapshot snapshot, String parentDirectory)
{
// Only parentDirectory is validated here; a null, empty or whitespace value throws
// ArgumentException before any rendering or writing happens.
if (String.IsNullOrWhiteSpace(parentDirectory))
{
throw new ArgumentException("请选择报告输出目录。");
}
// The round-trip "O" format includes the local UTC offset, so the export time shown in the text
// and HTML headers is unambiguous.
DiagnosticReportDocument document = new DiagnosticReportDocument{ ExportedAt = DateTimeOffset.Now.ToString("O"), Session = snapshot };
// Passing false omits the byte-order mark, so each written file starts directly with its content.
UTF8Encoding encoding = new UTF8Encoding(false);
// All three renderings are evaluated before Write is called, so an exception in any renderer
// aborts the export before anything reaches disk. The dictionary keys become the file names inside
// the archive directory.
ArchiveExport archive = ReportArchiveWriter.Write(parentDirectory, "LightningCAD_Support", new System.Collections.Generic.Dictionary<String, Byte[]>{ ["report.json"] = encoding.GetBytes(Json(document)), ["report.html"] = encoding.GetBytes(Html(document)), ["report.txt"] = encoding.GetBytes(Text(document)) });
// These paths repeat the dictionary keys above, so renaming a report file means changing both
// places.
return new ReportExportResult(archive.Directory, Path.Combine(archive.Directory, "report.html"), Path.Combine(archive.Directory, "report.json"), Path.Combine(archive.Directory, "report.txt"), archive.ZipPath);
}
/// Json.
public static String Json(DiagnosticReportDocument document)
{
using (MemoryStream memory = new MemoryStream())
{
// The serializer writes UTF-8 bytes into the memory stream, and decoding them returns a string
// that Export encodes again alongside the other renderings.
DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DiagnosticReportDocument));
serializer.WriteObject(memory, document);
return Encoding.UTF8.GetString(memory.ToArray());
}
}
/// Summary.
public static String Summary(DiagnosticSessionSnapshot snapshot)
{
// Produces a compact form: header, the summary line, versions, the time range and CAD scope, then
// runtimes and only those findings that need attention.
StringBuilder text = new StringBuilder();
text.AppendLine(snapshot.Context.ProductName + " · 检查报告");
// Only Item2 of the tuple returned by DiagnosticSummary.For is used, here as in Text and Html.
text.AppendLine(DiagnosticSummary.For(snapshot).Item2);
text.AppendLine("工具：" + snapshot.ToolVersion + " · Core：" + snapshot.CoreCommit + " · 规则：" + snapshot.RuleVersion + " · 只读检查");
text.AppendLine("检查时间：" + snapshot.StartedAt + " — " + snapshot.FinishedAt);
text.AppendLine(DiagnosticSummary.CadScope(snapshot));
// Runtimes come only from non-CAD sections, and entries flagged IsReferenceInventory are skipped,
// matching Html, which moves those entries into a collapsed block.
foreach (OpsTools.Models.RuntimeEvidence runtime in snapshot.Sections.Where(section => !DiagnosticSections.IsCad(section.Id)).SelectMany(section => section.Runtimes).Where(runtime => !runtime.IsReferenceInventory))
{
text.AppendLine(runtime.Name + "：" + runtime.Version + " · " + runtime.StatusText);
}
// Sections in the NotRun state are skipped, CAD sections included. Of the rest, only Problem, Risk
// and Unknown findings are listed, so a section with one Passed and one Risk finding contributes a
// single line.
foreach (OpsTools.Models.DiagnosticFinding finding in snapshot.Sections.Where(s => s.State != OpsTools.Models.CollectionState.NotRun).SelectMany(s => s.Findings).Where(f => f.Status == OpsTools.Models.DiagnosticStatus.Problem || f.Status == OpsTools.Models.DiagnosticStatus.Risk || f.Status == OpsTools.Models.DiagnosticStatus.Unknown))
{
text.AppendLine("【" + finding.StatusText + "】" + finding.Title + "：" + finding.Evidence);
// The advice line is written only when Advice has text.
if (finding.Advice.Length > 0)
{
text.AppendLine("建议：" + finding.Advice);
}
}
return text.ToString();
}
/// Text.
public static String Text(DiagnosticReportDocument document)
{
DiagnosticSessionSnapshot snapshot = document.Session;
StringBuilder text = new StringBuilder();
text.AppendLine(snapshot.Context.ProductName + " · 环境检查报告");
text.AppendLine(DiagnosticSummary.For(snapshot).Item2);
text.AppendLine("检查时间范围：" + snapshot.StartedAt + " — " + snapshot.FinishedAt);
text.AppendLine("报告导出时间：" + document.ExportedAt);
text.AppendLine(DiagnosticSummary.CadScope(snapshot));
// This is the same filter Html applies, so both formats list the same sections.
foreach (OpsTools.Models.DiagnosticSection section in snapshot.Sections.Where(section => !DiagnosticSections.IsCad(section.Id) || section.State != OpsTools.Models.CollectionState.NotRun))
{
// The leading newline, together with AppendLine, leaves a blank line before each section heading.
text.AppendLine("\n【" + section.Title + " · " + section.StateText + "】");
text.AppendLine("检查时间：" + section.StartedAt + " — " + section.FinishedAt);
foreach (OpsTools.Models.DiagnosticValue value in section.Values)
{
text.AppendLine(value.Name + "：" + value.Value);
}
foreach (OpsTools.Models.CadInstallation installation in section.CadInstallations)
{
text.AppendLine(installation.Name + " · " + installation.Version + " · " + installation.RegistryView + " · 登记目录" + installation.DirectoryState + " · " + installation.Directory);
}
foreach (OpsTools.Models.RuntimeEvidence runtime in section.Runtimes)
{
// The embedded newline splits each runtime, and each finding below, across two lines.
text.AppendLine(runtime.Name + " · " + runtime.StatusText + "：" + runtime.Version + "\n" + runtime.Scope);
}
foreach (OpsTools.Models.DiagnosticFinding finding in section.Findings)
{
text.AppendLine(finding.StatusText + " · " + finding.Title + "：" + finding.Evidence + "\n" + finding.Advice);
}
// TechnicalDetails returns an empty string when it has nothing to add, so the heading is
// suppressed for such sections.
String technical = TechnicalDetails(snapshot, section.Id);
if (technical.Length > 0)
{
text.AppendLine("技术详情：\n" + technical);
}
}
// For the section with Id "cad", TechnicalDetails has already included this block, so it can
// appear twice in the text report.
text.AppendLine("\n" + ContextDetails(snapshot));
return text.ToString();
}
/// Installation binding and process identity.
public static String ContextDetails(DiagnosticSessionSnapshot snapshot)
{
DiagnosticContext context = snapshot.Context;
StringBuilder text = new StringBuilder();
text.AppendLine("检查编号：" + snapshot.RunId);
text.AppendLine("工具版本 / 数据格式：" + snapshot.ToolVersion + " / " + snapshot.SchemaVersion);
text.AppendLine("Core 提交：" + snapshot.CoreCommit);
text.AppendLine("规则版本 / 模式：" + snapshot.RuleVersion + " / " + snapshot.Mode);
text.AppendLine("工具路径：" + snapshot.ToolPath);
text.AppendLine("工具进程位数：" + snapshot.ToolArchitecture);
text.AppendLine("产品标识：" + context.ProductId);
text.AppendLine("安装信息来源：" + context.IdentitySource);
text.AppendLine("安装根目录：" + context.InstallRoot);
// The identity-read note is written only when IdentityError is non-empty.
if (context.IdentityError.Length > 0)
{
text.AppendLine("安装信息读取说明：" + context.IdentityError);
}
// The plugin, library and CAD directory lines appear only for a CAD-requested context. The process
// line also needs a non-null Process.
if (context.CadRequested)
{
text.AppendLine("插件构建平台：" + context.PlatformId);
text.AppendLine("共用文件目录：" + context.LibraryDirectory);
text.AppendLine("CAD 目录：" + context.CadDirectory);
if (context.Process != null)
{
text.AppendLine("CAD 会话 PID / UTC 启动时间：" + context.Process.ProcessId + " / " + context.Process.StartTime);
}
}
return text.ToString();
}
/// Technical details for one section.
public static String TechnicalDetails(DiagnosticSessionSnapshot snapshot, String sectionId)
{
// Single throws unless exactly one section has this Id. Callers pass Ids taken from
// snapshot.Sections, so section Ids must be unique within a snapshot.
OpsTools.Models.DiagnosticSection section = snapshot.Sections.Single(s => s.Id == sectionId);
StringBuilder text = new StringBuilder();
if (section.Error.Length > 0)
{
text.AppendLine("章节读取错误：" + section.Error);
}
// Only findings that carry TechnicalEvidence are listed. Runtimes and installations below are
// listed in full, including empty Path or Error values.
foreach (OpsTools.Models.DiagnosticFinding finding in section.Findings.Where(f => f.TechnicalEvidence.Length > 0))
{
text.AppendLine(finding.Title + "\n" + finding.TechnicalEvidence + "\n");
}
foreach (OpsTools.Models.RuntimeEvidence runtime in section.Runtimes)
{
text.AppendLine(runtime.Name + "\n  " + runtime.Inventory + "\n  Path=" + runtime.Path + "\n  Error=" + runtime.Error);
}
foreach (OpsTools.Models.CadInstallation installation in section.CadInstallations)
{
text.AppendLine(installation.Name + "\n  Version=" + installation.Version + "; Path=" + installation.Directory + "; RegistryView=" + installation.RegistryView + "; DirectoryExists=" + installation.DirectoryExists + "\n  Source=" + installation.Source);
}
// The snapshot-wide file, dependency and runtime-requirement lists are attached only to the
// "libraries" section, so they appear once rather than under every section.
if (sectionId == "libraries")
{
foreach (OpsTools.Models.NativeFileEvidence file in snapshot.Files)
{
text.AppendLine(file.Path + "\n  Version=" + file.Version + "; Size=" + file.Size + "; Architecture=" + file.Architecture + "; SHA256=" + file.Sha256 + "; Error=" + file.Error);
}
foreach (OpsTools.Models.NativeDependencyEvidence dependency in snapshot.Dependencies)
{
text.AppendLine("\n" + dependency.SourceFile + " → " + dependency.Module + " · " + (dependency.Delayed ? "延迟" : "直接") + " · " + OpsTools.Models.DiagnosticLabels.Status(dependency.Status));
text.AppendLine("  " + dependency.Resolution + " · " + dependency.ResolvedPath);
// The Imports line is always written, as "Imports=" for an empty list. The Missing, Unknown and
// Error lines appear only when they have content.
text.AppendLine("  Imports=" + String.Join(", ", dependency.RequiredSymbols));
if (dependency.MissingSymbols.Count > 0)
{
text.AppendLine("  Missing=" + String.Join(", ", dependency.MissingSymbols));
}
if (dependency.UnknownSymbols.Count > 0)
{
text.AppendLine("  Unknown=" + String.Join(", ", dependency.UnknownSymbols));
}
if (dependency.Error.Length > 0)
{
text.AppendLine("  Error=" + dependency.Error);
}
}
foreach (OpsTools.Models.RuntimeRequirement requirement in snapshot.RuntimeRequirements)
{
text.AppendLine(requirement.Name + " " + requirement.Version + " · rollForward=" + requirement.RollForward + " · ProvidedByPackage=" + requirement.ProvidedByPackage + " · " + requirement.Source);
}
}
// The "cad" section receives the full context block and the loaded-module list.
if (sectionId == "cad")
{
text.AppendLine(ContextDetails(snapshot));
foreach (OpsTools.Models.CadModuleInfo module in snapshot.Modules)
{
text.AppendLine(module.Name + " · " + module.Version + " · " + module.Path);
}
}
// TrimEnd drops the newline that AppendLine leaves at the end, so a section with nothing to report
// yields exactly "". The Length checks in Text and Details rely on that.
return text.ToString().TrimEnd();
}
/// Html.
public static String Html(DiagnosticReportDocument document)
{
DiagnosticSessionSnapshot snapshot = document.Session;
// The list is materialized because it is enumerated twice, once for the nav links and once for the
// section bodies, and then queried with Any.
var sections = snapshot.Sections.Where(section => !DiagnosticSections.IsCad(section.Id) || section.State != OpsTools.Models.CollectionState.NotRun).ToList();
String title = snapshot.Context.ProductName + " · 环境检查报告";
StringBuilder html = new StringBuilder();
html.Append("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
html.Append("<title>" + H(title) + "</title><style>");
html.Append("body{font:15px/1.65 system-ui,'Microsoft YaHei',sans-serif;background:#f3f6fa;color:#25374a;margin:0;padding:24px}main{max-width:1050px;margin:auto}section,header{background:white;padding:22px;margin-bottom:16px;border:1px solid #dfe6ee;border-radius:8px}h1{font-size:26px}h2{font-size:20px}table{border-collapse:collapse;width:100%}th,td{text-align:left;vertical-align:top;padding:8px;border-bottom:1px solid #e3e9ef;overflow-wrap:anywhere}th{width:150px}pre{white-space:pre-wrap;overflow-wrap:anywhere;font:13px/1.6 Consolas,monospace}.finding{padding:12px;margin:10px 0;background:#eef3f8;border-left:4px solid #879bad}.Problem{background:#fff0ed;border-color:#c84032}.Risk{background:#fff7e4;border-color:#c38a14}.Passed{background:#eff8f1;border-color:#38975a}.muted{color:#637588}summary{cursor:pointer;padding:8px 0}a{color:#1f5eaa}</style><main><header>");
html.Append("<h1>" + H(title) + "</h1><h2>" + H(DiagnosticSummary.For(snapshot).Item2) + "</h2><table>");
Row(html, "检查时间范围", snapshot.StartedAt + " — " + snapshot.FinishedAt);
Row(html, "报告导出时间", document.ExportedAt);
html.Append("</table><p>" + H(DiagnosticSummary.CadScope(snapshot)) + "</p>");
Details(html, "检查标识与安装路径（供技术支持查看）", ContextDetails(snapshot));
html.Append("<nav>");
foreach (OpsTools.Models.DiagnosticSection section in sections)
{
// Each link targets the id written on the matching section element below. The ideographic space
// separates the links.
html.Append("<a href=\"#" + H(section.Id) + "\">" + H(section.Title) + "</a>\u3000");
}
html.Append("</nav></header>");
foreach (OpsTools.Models.DiagnosticSection section in sections)
{
html.Append("<section id=\"" + H(section.Id) + "\"><h2>" + H(section.Title) + " · " + H(section.StateText) + "</h2>");
// The time line is written only when the section recorded a start time.
if (section.StartedAt.Length > 0)
{
html.Append("<p class=\"muted\">检查时间：" + H(section.StartedAt + " — " + section.FinishedAt) + "</p>");
}
if (section.NotRunReason.Length > 0)
{
html.Append("<p>" + H(section.NotRunReason) + "</p>");
}
if (section.Values.Count > 0)
{
html.Append("<table>");
foreach (OpsTools.Models.DiagnosticValue value in section.Values)
{
Row(html, value.Name, value.Value);
}
html.Append("</table>");
}
if (section.CadInstallations.Count > 0)
{
html.Append("<table><thead><tr><th>软件名称</th><th>登记版本</th><th>安装路径</th><th>登记目录</th><th>登记位数</th></tr></thead><tbody>");
foreach (OpsTools.Models.CadInstallation installation in section.CadInstallations)
{
html.Append("<tr><td>" + H(installation.Name) + "</td><td>" + H(installation.Version) + "</td><td>" + H(installation.Directory) + "</td><td>" + H(installation.DirectoryState) + "</td><td>" + H(installation.RegistryView) + "</td></tr>");
}
html.Append("</tbody></table>");
}
foreach (OpsTools.Models.RuntimeEvidence runtime in section.Runtimes.Where(r => !r.IsReferenceInventory))
{
// runtime.Status is written unencoded as a class name, so it selects one of the stylesheet rules
// above.
html.Append("<div class=\"finding " + runtime.Status + "\"><strong>" + H(runtime.Name + " · " + runtime.StatusText) + "</strong><p>" + H(runtime.Version) + "</p><p class=\"muted\">" + H(runtime.Scope) + "</p></div>");
}
// Reference-inventory runtimes are joined with blank lines into one collapsed block. Details
// writes nothing when the join is empty.
String otherRuntimes = String.Join("\n\n", section.Runtimes.Where(r => r.IsReferenceInventory).Select(r => r.Name + "\n" + r.Version + "\n" + r.Scope));
Details(html, "其他 .NET 运行时（参考信息）", otherRuntimes);
foreach (OpsTools.Models.DiagnosticFinding finding in section.Findings)
{
// Evidence is HTML-encoded before newlines become <br>. Reversing that order would escape the
// inserted tags.
html.Append("<div class=\"finding " + finding.Status + "\"><strong>" + H(finding.StatusText + " · " + finding.Title) + "</strong><p>" + H(finding.Evidence).Replace("\n", "<br>") + "</p><p class=\"muted\">" + H(finding.Advice) + "</p></div>");
}
Details(html, "技术详情（供技术支持查看）", TechnicalDetails(snapshot, section.Id));
html.Append("</section>");
}
// The closing note appears only if at least one CAD section survived the filter.
if (sections.Any(s => DiagnosticSections.IsCad(s.Id)))
{
html.Append("<p class=\"muted\">CAD 排查记录安装文件、依赖接口及所选会话的加载路径。实际功能是否恢复，请在目标 CAD 中运行原出错命令确认。</p>");
}
html.Append("</main></html>");
return html.ToString();
}
private static void Details(StringBuilder html, String title, String content)
{
// Empty content produces no disclosure element at all, so sections without technical detail show
// no empty toggle.
if (content.Length > 0)
{
html.Append("<details><summary>" + H(title) + "</summary><pre>" + H(content) + "</pre></details>");
}
}
private static String H(String value)
{
// WebUtility.HtmlEncode escapes angle brackets, ampersands and quotes. That lets values go into
// element text and into the double-quoted id and href attributes.
return System.Net.WebUtility.HtmlEncode(value);
}
private static void Row(StringBuilder html, String name, String value)
{
// The value is encoded first and then newlines become <br>, the same order used for findings.
html.Append("<tr><th>" + H(name) + "</th><td>" + H(value).Replace("\n", "<br>") + "</td></tr>");
}
}
}
