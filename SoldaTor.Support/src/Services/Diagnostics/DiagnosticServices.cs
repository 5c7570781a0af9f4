/*
 * Gathers diagnostic results for a product installation and a chosen CAD program into a
 * DiagnosticSessionSnapshot. CadEnvironmentService builds CAD candidates from the installation
 * inventory and keeps only executables whose file version matches a platform that the product
 * installation lists. During a run it checks the CAD image's architecture and, when a process is
 * attached, its loaded modules. DiagnosticCoordinator runs each section in a fixed order on a
 * worker thread and records timing, cancellation and failure for each section. The CAD and library
 * sections run only when CAD checking is requested and the context is complete. The last two types
 * only hold report data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Support.Constants;
using SoldaTor.Support.Models;
using OpsTools.Constants;
using OpsTools.Models;
using OpsTools.Services;
using OpsTools.Services.Diagnostics;

namespace SoldaTor.Support.Services.Diagnostics
{
    /// <summary>
    /// One CAD executable accepted by ReadTarget; Directory is derived from ExecutablePath each
    /// time it is read.
    /// </summary>
    public sealed class CadTargetInfo
    {
        public string DisplayName { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string Version { get; set; } = "";
        public string PlatformId { get; set; } = "";
        public string Directory => Path.GetDirectoryName(ExecutablePath) ?? "";
    }
    public sealed class CadEnvironmentService
    {
        private readonly CadInstallationService installations;
        public CadEnvironmentService(CadInstallationService installations) { this.installations = installations; }
        /// <summary>
        /// Prefers the target whose path equals preferredPath, ignoring case. Otherwise it picks
        /// the sole target when exactly one exists, and returns null when there are zero or several
        /// targets and none matches.
        /// </summary>
        public static CadTargetInfo SelectTarget(IReadOnlyList<CadTargetInfo> targets, string preferredPath) =>
            targets.FirstOrDefault(t => t.ExecutablePath.Equals(preferredPath, StringComparison.OrdinalIgnoreCase))
            ?? (targets.Count == 1 ? targets[0] : null);

        /// <summary>
        /// Each inventory entry whose brand has a known profile yields an executable path under its
        /// install directory, and ReadTarget must accept it. Paths that compare equal ignoring case
        /// are kept once.
        /// </summary>
        public List<CadTargetInfo> DiscoverTargets(ProductInstallation installation)
        {
            var targets = new List<CadTargetInfo>();
            var summary = installations.Read();
            foreach (var candidate in summary.Installations)
            {
                string executable; var profile = OpsTools.Constants.CadBrands.ForBrand(candidate.Brand);
                if (profile == null) continue; executable = Path.Combine(candidate.Directory, profile.Executable);
                // I/O, access, argument and Win32 errors for one candidate are traced and skipped,
                // so one broken install does not stop discovery of the rest.
                try { var target = ReadTarget(executable, installation);
                    if (target != null && !targets.Any(t => t.ExecutablePath.Equals(executable, StringComparison.OrdinalIgnoreCase))) targets.Add(target);
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is Win32Exception)
                { Trace.TraceWarning("CAD 候选读取失败：{0}；{1}", executable, ex); }
            }
            // Throws only when nothing usable was found and the inventory reported errors. This
            // separates an incomplete read from a machine with no supported CAD, and the errors
            // travel one per line in the inner IOException.
            if (targets.Count == 0 && summary.Errors.Count > 0) throw new InvalidOperationException("CAD 安装信息读取未完成。可手动选择 CAD 程序。", new IOException(string.Join("\n", summary.Errors)));
            return targets.OrderBy(t => t.DisplayName).ToList();
        }
        /// <summary>
        /// Returns null unless the file name matches a platform profile, the file version matches
        /// one of those profiles, and the product installation lists that platform id. Profiles can
        /// share an executable name, so the version decides between them, and the first match wins.
        /// </summary>
        public static CadTargetInfo ReadTarget(string executablePath, ProductInstallation installation)
        {
            string source = Path.GetFullPath(executablePath), executable = Path.GetFileName(source);
            var platforms = DiagnosticProfiles.Platforms.Where(p => p.Executable.Equals(executable, StringComparison.OrdinalIgnoreCase)).ToList();
            if (platforms.Count == 0) return null;
            // A missing FileVersion becomes an empty string, which MatchesVersion must then
            // accept. The release form is used only for the display name.
            string version = FileVersionInfo.GetVersionInfo(source).FileVersion ?? ""; string release = CadPlatformProfile.ReleaseVersion(version);
            var platform = platforms.FirstOrDefault(p => p.MatchesVersion(version));
            if (platform == null || !installation.Platforms.Contains(platform.Id)) return null;
            return new CadTargetInfo { DisplayName = CadName(platform, release), ExecutablePath = source, Version = version, PlatformId = platform.Id };
        }
        private static string CadName(CadPlatformProfile platform, string version)
        {
            var brand = OpsTools.Constants.CadBrands.ForExecutable(platform.Executable); Version value;
            // Without a brand or a parseable release, the brand's display name is returned, or the
            // platform name when there is no brand.
            if (brand == null || !Version.TryParse(version, out value)) return brand?.DisplayName ?? platform.Name;
            // With YearFromMajor, majors 20 to 40 map to 2000 plus major, so 24 gives 2024.
            // Otherwise the major picks a base and the minor is added: 23.1 gives 2020, 24.2 gives
            // 2023 and 25.0 gives 2025, while any 26.x gives 2027. Anything else gives 0.
            int year = brand.YearFromMajor ? (value.Major >= 20 && value.Major <= 40 ? 2000 + value.Major : 0) : value.Major == 23 ? 2019 + value.Minor : value.Major == 24 ? 2021 + value.Minor : value.Major == 25 ? 2025 + value.Minor : value.Major == 26 ? 2027 : 0;
            return year > 0 ? brand.DisplayName + " " + year : brand.DisplayName;
        }
        public List<CadProcessInfo> Discover(CadTargetInfo target) => CadProcessReader.Discover(target.ExecutablePath, target.DisplayName);
        /// <summary>
        /// Re-reads the file version at run time and throws if it no longer matches the session's
        /// platform, so a CAD updated after selection is not checked against the wrong profile. The
        /// module list is read only when the context holds a running process.
        /// </summary>
        public void Collect(DiagnosticSessionSnapshot session, DiagnosticSection section, CancellationToken token)
        {
            var platform = DiagnosticProfiles.Platform(session.Context.PlatformId); var source = Path.Combine(session.Context.CadDirectory, platform.Executable);
            string version = FileVersionInfo.GetVersionInfo(source).FileVersion ?? "";
            if (!platform.MatchesVersion(version)) throw new InvalidOperationException("目标 CAD 版本已变化，请重新选择 CAD。");
            section.Value("目标 CAD", session.Context.CadName); section.Value("文件版本", version);
            var image = new NativePeReader().Read(source, false);
            // 0x8664 is the PE machine value for x64. Any other value is a Problem, and the
            // coordinator then skips the library section.
            section.Finding("CadArchitecture", "CAD 程序位数",
                image.Machine == 0x8664 ? DiagnosticStatus.Passed : DiagnosticStatus.Problem,
                image.Machine == 0x8664 ? "目标 CAD 为 64 位。" : "目标 CAD 与当前产品所需的 64 位环境不匹配。",
                image.Machine == 0x8664 ? "" : "请使用对应的 64 位 CAD。",
                source + "\n" + image.Architecture,
                true);
            if (session.Context.Process != null)
            {
                try
                {
                    var process = session.Context.Process;
                    session.Modules.AddRange(CadProcessReader.ReadModules(process, source, token));
                    section.Value("运行中的 CAD", process.DisplayName);
                    section.Value("排查范围", "已读取目标 CAD 的进程模块列表，并检查安装文件及依赖。");
                    RecordModuleObservation(section, platform, session.Modules);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Clearing the modules means later sections never see a partial list from a
                    // failed read.
                    session.Modules.Clear();
                    section.Finding("SessionRead", "实际加载路径读取未完成", DiagnosticStatus.Unknown,
                        "未能读取所选 CAD 会话，安装文件检查仍可继续。", "保持目标 CAD 打开，刷新会话后再检查；仍失败时将报告交给技术支持。",
                        ex.ToString(), true);
                }
            }
            else
            {
                section.Value("排查范围", "检查安装文件及依赖；本轮未读取运行中 CAD 的实际加载路径。");
            }
        }
        /// <summary>
        /// Counts how many platform libraries appear among the module names, ignoring case. For
        /// example, 5 libraries with 2 absent gives 3/5 and names the two. The result is a plain
        /// value, not a finding.
        /// </summary>
        public static void RecordModuleObservation(DiagnosticSection section, CadPlatformProfile platform, IEnumerable<CadModuleInfo> modules)
        {
            var names = new HashSet<string>(modules.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            var missing = platform.Libraries.Where(name => !names.Contains(name)).ToArray();
            int found = platform.Libraries.Length - missing.Length;
            string text = missing.Length == 0
                ? $"进程模块列表中发现全部 {found} 个待检查的共用文件。"
                : $"进程模块列表中发现 {found}/{platform.Libraries.Length} 个；未发现：{string.Join("、", missing)}。未发现不代表一定未加载。";
            section.Value("共用文件观察", text);
        }
    }
    public sealed class DiagnosticCoordinator
    {
        private readonly SystemInfoService system; private readonly HardwareInfoService hardware; private readonly CadEnvironmentService cad; private readonly NativeLibraryDiagnosticService libraries; private readonly RuntimeEnvironmentService runtimes; private readonly CadInstallationService cadInstallations;
        public DiagnosticCoordinator(SystemInfoService system, HardwareInfoService hardware, CadEnvironmentService cad, NativeLibraryDiagnosticService libraries, RuntimeEnvironmentService runtimes, CadInstallationService installations)
        { this.system = system; this.hardware = hardware; this.cad = cad; this.libraries = libraries; this.runtimes = runtimes; cadInstallations = installations; }
        /// <summary>
        /// Runs the whole collection on a thread-pool thread.
        /// </summary>
        public Task<DiagnosticSessionSnapshot> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken token, DiagnosticSessionSnapshot previous = null) =>
            Task.Run(() => Run(context, progress, token, previous));
        private DiagnosticSessionSnapshot Run(DiagnosticContext context, IProgress<string> progress, CancellationToken token, DiagnosticSessionSnapshot previous)
        {
            // A previous snapshot is reused only when CAD checks are requested; otherwise a fresh
            // session is built.
            var session = DiagnosticSnapshots.Create(context, context.CadRequested ? previous : null);
            session.ToolVersion = FileVersionInfo.GetVersionInfo(typeof(DiagnosticCoordinator).Assembly.Location).FileVersion ?? "";
            session.ToolPath = typeof(DiagnosticCoordinator).Assembly.Location;
            session.ToolArchitecture = Environment.Is64BitProcess ? "64 位" : "32 位";
            // Runs one section by id, and an unknown id throws. A section whose StartedAt is
            // already set is skipped, so each section runs at most once per session object. A
            // cancel before the start marks the section Canceled without running it.
            void Run(string id, Action<DiagnosticSection> action)
            {
                var section = session.Sections.First(s => s.Id == id);
                if (section.StartedAt.Length > 0) return;
                if (token.IsCancellationRequested) { session.Canceled = true; section.State = CollectionState.Canceled; return; }
                section.StartedAt = DateTimeOffset.Now.ToString("O"); section.NotRunReason = ""; progress?.Report("正在检查：" + section.Title);
                // State is set to Completed before the action so that the action can lower it. A
                // cancel during the action, an OperationCanceledException or any other exception
                // overrides it, and FinishedAt is set for every started section.
                try { section.State = CollectionState.Completed; action(section); if (token.IsCancellationRequested) { session.Canceled = true; section.State = CollectionState.Canceled; } }
                catch (OperationCanceledException) { session.Canceled = true; section.State = CollectionState.Canceled; }
                catch (Exception ex) { if (token.IsCancellationRequested) session.Canceled = true; RecordCollectionFailure(section, ex); }
                finally { section.FinishedAt = DateTimeOffset.Now.ToString("O"); }
            }
            // The order is fixed: runtimes, WebView2, CAD inventory, system, hardware, then the
            // CAD sections.
            Run("dotnet", s => runtimes.CollectDotNet(session, s));
            Run("webview2", s => runtimes.CollectWebView2(session, s));
            Run("cad-inventory", s => cadInstallations.Collect(s));
            Run("system", s =>
            {
                var info = system.GetSystemInfo(token); s.Value("操作系统", info.OsName); s.Value("系统版本", info.OsVersion); s.Value("系统架构", info.OsArchitecture); s.Value("计算机名", info.ComputerName); s.Value("用户名", info.UserName); s.Value("系统目录", info.SystemDirectory); s.Value("物理内存", info.TotalPhysicalMemoryGb); s.Value("系统运行时长", info.SystemUptime); s.Findings.Add(OperatingSystemCompatibility.Evaluate(WindowsVersionReader.ReadEnvironment())); ReferenceErrors(s, "SystemRead", info.Errors);
            });
            Run("hardware", s =>
            {
                var info = hardware.GetHardwareInfo(token); s.Value("处理器", info.ProcessorName); s.Value("核心数", info.ProcessorCores); s.Value("处理器架构", info.ProcessorArchitecture); s.Value("物理内存", info.TotalMemory); s.Value("显卡", info.VideoController); s.Value("磁盘", info.DiskInfo); ReferenceErrors(s, "HardwareRead", info.Errors);
            });
            if (context.CadRequested)
            {
                // All three context values must be non-blank. If any is missing, every CAD section
                // gets a reason and none of them runs.
                if (string.IsNullOrWhiteSpace(context.CadDirectory) || string.IsNullOrWhiteSpace(context.PlatformId) || string.IsNullOrWhiteSpace(context.InstallRoot))
                {
                    var reason = context.InstallRoot.Length == 0 ? "请从产品安装目录运行工具，再选择需要排查的 CAD。" : "请先选择需要排查的 CAD。";
                    foreach (var section in session.Sections.Where(s => DiagnosticSections.IsCad(s.Id))) section.NotRunReason = reason;
                }
                else
                {
                Run("cad", s => cad.Collect(session, s, token));
                var cadSection = session.Sections.First(s => s.Id == "cad");
                // A non-64-bit target blocks the library check even when the CAD section itself
                // completed.
                bool incompatibleTarget = cadSection.Findings.Any(f => f.Code == "CadArchitecture" && f.Status == DiagnosticStatus.Problem);
                if (cadSection.State == CollectionState.Completed && cadSection.Error.Length == 0 && !incompatibleTarget)
                    Run("libraries", s => { libraries.Collect(session, s, token); if (s.State == CollectionState.Completed) runtimes.CollectCadDotNet(session, s); });
                else
                {
                    var section = session.Sections.First(s => s.Id == "libraries");
                    // The section stays NotRun unless the session was already canceled.
                    section.State = session.Canceled ? CollectionState.Canceled : CollectionState.NotRun;
                    section.NotRunReason = incompatibleTarget
                        ? "目标 CAD 位数不符合要求，共用文件依赖排查未执行。"
                        : "目标 CAD 信息读取未完成，共用文件依赖排查尚未执行。";
                }
                }
            }
            session.FinishedAt = DateTimeOffset.Now.ToString("O");
            // Cancellation still returns the session with whatever sections finished.
            progress?.Report(session.Canceled ? "检查已取消，保留已采集的结果。" : "检查已完成。");
            return session;
        }
        public static void RecordCollectionFailure(DiagnosticSection section, Exception error)
        {
            // Hardware and CAD inventory count as reference data. Their failure is Unknown and not
            // flagged, while every other section's Unknown counts in the summary.
            bool context = section.Id == "hardware" || section.Id == "cad-inventory";
            // The section keeps the message in Error and puts the full exception text in the
            // finding's detail.
            section.State = CollectionState.Failed; section.Error = error.Message;
            section.Finding("CollectionFailed", section.Title + "读取未完成", DiagnosticStatus.Unknown,
                context ? "部分参考信息未能读取，其他已完成的检查结果仍可使用。" : "此项检查未完成，尚不能判断是否满足要求。",
                "请将报告交给技术支持核实。", error.ToString(), !context);
        }
        /// <summary>
        /// Joins all read errors, one per line, into a single Information finding; with no errors
        /// nothing is added.
        /// </summary>
        private static void ReferenceErrors(DiagnosticSection section, string code, IEnumerable<string> errors)
        {
            var text = string.Join("\n", errors);
            if (text.Length > 0) section.Finding(code, "部分参考信息未读取", DiagnosticStatus.Information, "部分系统或硬件信息未能读取，不影响其他已完成的检查结果。", "需要进一步分析时，将报告交给技术支持。", text, false);
        }
    }
    /// <summary>
    /// DataMember Order fixes the member order in serialized reports.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class DiagnosticReportDocument
    {
        [System.Runtime.Serialization.DataMember(Order = 0)] public string ExportedAt { get; set; } = "";
        [System.Runtime.Serialization.DataMember(Order = 1)] public DiagnosticSessionSnapshot Session { get; set; } = new DiagnosticSessionSnapshot();
    }
    /// <summary>
    /// Holds the paths of one report export, which cannot change after construction.
    /// </summary>
    public sealed class ReportExportResult
    {
        public ReportExportResult(string directory, string html, string json, string text, string zip) { Directory = directory; HtmlPath = html; JsonPath = json; TextPath = text; ZipPath = zip; }
        public string Directory { get; } public string HtmlPath { get; } public string JsonPath { get; } public string TextPath { get; } public string ZipPath { get; }
    }
}
