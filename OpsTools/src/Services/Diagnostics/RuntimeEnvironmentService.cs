/*
 * Records the availability of .NET Framework, modern .NET and WebView2 into diagnostic sections.
 * Each status comes from the product context, not only from whether something is installed.
 * RuntimeInventory does the reading; the private Read helpers then set scope and status, but only
 * when the inventory reported no error, so on error the inventory's own status stands.
 * CollectCadDotNet depends on session.RuntimeRequirements having been filled earlier by the native
 * library check, and with no requirements it records nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    /// <summary>
    /// Collects runtime facts without installing, repairing, or downloading anything.
    /// </summary>
    public sealed class RuntimeEnvironmentService
    {
        public void CollectDotNet(DiagnosticSessionSnapshot session, DiagnosticSection section)
        {
            var framework = ReadFramework(session.Context.RequiresFramework48);
            section.Runtimes.Add(framework);
            // Passed and Information produce no finding. ReadFramework never assigns Unknown
            // itself, so Unknown here can only come from the inventory on a read error.
            if (framework.Status == DiagnosticStatus.Problem || framework.Status == DiagnosticStatus.Unknown)
            {
                section.Finding("Framework48", framework.Name,
                    framework.Status, framework.Error.Length > 0 ? "运行环境信息读取未完成。" : "未检测到产品所需的 .NET Framework 4.8 或更高版本。",
                    framework.Error.Length > 0 ? "重新检查；仍失败时将报告交给技术支持。" : "请安装 .NET Framework 4.8 或更高版本，再重新检查。", framework.Error, true);
            }
            // Both modern frameworks are probed at major 8 as reference only, and their status is
            // forced to Information even when the read fails.
            foreach (var name in new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App" })
            {
                var evidence = ReadModern(name, 8, false);
                evidence.IsReferenceInventory = true;
                evidence.Status = DiagnosticStatus.Information;
                evidence.Scope = "本机全局运行时参考；本轮未认定此组件为必装。";
                if (evidence.Error.Length > 0)
                {
                    evidence.Version = "参考信息读取未完成";
                    // A read error here produces only an Information finding, unlike the other
                    // runtime checks.
                    section.Finding("ModernInventory", evidence.Name + "参考信息读取未完成", DiagnosticStatus.Information,
                        "未能读取部分运行时参考信息，其他检查结果仍可使用。", "需要进一步分析时，将报告交给技术支持。", evidence.Error, false);
                }
                section.Runtimes.Add(evidence);
            }
        }

        public void CollectCadDotNet(DiagnosticSessionSnapshot session, DiagnosticSection section)
        {
            // A set of name and major pairs, so requirements 8.0.1 and 8.0.5 of
            // Microsoft.NETCore.App collapse into a single probe for major 8.
            var wanted = new HashSet<(string Name, int Major)>();
            foreach (var requirement in session.RuntimeRequirements)
            {
                Version parsed;
                // Requirements provided by the package are ignored; each unrecognized name or
                // unparsable version adds its own Unknown finding.
                if ((requirement.Name == "Microsoft.NETCore.App" || requirement.Name == "Microsoft.WindowsDesktop.App") && !requirement.ProvidedByPackage && Version.TryParse(requirement.Version, out parsed))
                    wanted.Add((requirement.Name, parsed.Major));
                else if (!requirement.ProvidedByPackage)
                    section.Finding("RuntimeContract", "CAD 运行环境要求读取未完成", DiagnosticStatus.Unknown,
                        "安装文件中的运行环境声明暂无法识别。", "请将报告交给技术支持核实。", requirement.Name + " " + requirement.Version, true);
            }
            // Ascending major version, then name, gives a stable order of runtime entries.
            foreach (var request in wanted.OrderBy(r => r.Major).ThenBy(r => r.Name))
            {
                // Every request in wanted came from exactly such a requirement, so this evaluates
                // true for each request.
                var provided = session.RuntimeRequirements.Exists(r => !r.ProvidedByPackage && r.Name == request.Name && Version.TryParse(r.Version, out var parsed) && parsed.Major == request.Major);
                var evidence = ReadModern(request.Name, request.Major, provided);
                section.Runtimes.Add(evidence);
                // A declared runtime missing globally is a Risk, not a Problem; Unknown comes only
                // from a read error.
                if (evidence.Status == DiagnosticStatus.Risk || evidence.Status == DiagnosticStatus.Unknown)
                    section.Finding("ModernRuntime", evidence.Name, evidence.Status,
                        evidence.Error.Length > 0 ? "运行环境信息读取未完成。" : "未检测到安装文件声明的全局运行时；CAD 可能使用自身携带的运行时。",
                        "请将报告交给技术支持核实 CAD 的实际运行时来源，再决定是否需要安装。", evidence.Error, true);
            }
        }

        public void CollectWebView2(DiagnosticSessionSnapshot session, DiagnosticSection section)
        {
            var evidence = ReadWebView2();
            // A read error gives Unknown and an installed runtime gives Information; a missing
            // runtime is a Risk only when the product uses WebView2, and Information otherwise.
            evidence.Status = evidence.Error.Length > 0 ? DiagnosticStatus.Unknown
                : evidence.Installed ? DiagnosticStatus.Information : session.Context.UsesWebView2 ? DiagnosticStatus.Risk : DiagnosticStatus.Information;
            // Installation is offered only when the product needs WebView2, it is absent, and the
            // read succeeded.
            evidence.InstallationAvailable = session.Context.UsesWebView2 && !evidence.Installed && evidence.Error.Length == 0;
            section.Runtimes.Add(evidence);
            if (evidence.Status == DiagnosticStatus.Risk || evidence.Status == DiagnosticStatus.Unknown)
            {
                section.Finding("WebView2", "WebView2 客户端运行环境", evidence.Status,
                    evidence.Error.Length > 0 ? "WebView2 运行环境信息读取未完成。" : "未检测到 WebView2，客户端内嵌网页功能可能无法使用。",
                    evidence.Error.Length > 0 ? "重新检查；仍失败时将报告交给技术支持。" : "需要使用内嵌网页功能时，请安装 WebView2 后重新检查。", evidence.Error, true);
            }
            section.Value("用途", "用于客户端内嵌网页功能。");
        }

        private static RuntimeEvidence ReadFramework(bool required)
        {
            var evidence = RuntimeInventory.ReadFramework();
            evidence.Scope = required ? "产品客户端需要此运行环境。" : "通用环境记录。";
            if (evidence.Error.Length == 0)
            {
                // Required and installed gives Passed, required and missing gives Problem, and not
                // required gives Information whatever is installed.
                evidence.Status = required ? (evidence.Installed ? DiagnosticStatus.Passed : DiagnosticStatus.Problem) : DiagnosticStatus.Information;
                evidence.InstallationAvailable = required && !evidence.Installed;
            }
            return evidence;
        }

        private static RuntimeEvidence ReadModern(string framework, int major, bool required)
        {
            var evidence = RuntimeInventory.ReadModern(framework, major);
            evidence.Scope = required ? "安装文件声明此版本族；需结合 CAD 自身运行时核实。" : "通用环境记录。";
            // A missing required runtime is capped at Risk; a runtime that is not required is
            // Information regardless of presence.
            if (evidence.Error.Length == 0) evidence.Status = required && !evidence.Installed ? DiagnosticStatus.Risk : DiagnosticStatus.Information;
            return evidence;
        }

        /// <summary>
        /// Thin public pass-throughs that expose RuntimeInventory's version helpers through this
        /// service.
        /// </summary>
        public static string LatestVersion(IEnumerable<string> names, int major) => RuntimeInventory.LatestVersion(names, major);
        public static bool ValidWebViewVersion(string value) => RuntimeInventory.ValidWebViewVersion(value);

        private static RuntimeEvidence ReadWebView2()
        {
            return RuntimeInventory.ReadWebView2();
        }
    }
}
