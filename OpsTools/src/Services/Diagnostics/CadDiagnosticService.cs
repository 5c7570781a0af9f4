/*
 * Finds installed CAD programs that match the product's supported platforms, checks a chosen one,
 * and runs the whole diagnostic pass. CadEnvironmentService builds targets from installation scan
 * entries by matching each executable's file version to a platform profile. During collection it
 * re-checks that version and the program's bitness, and reads the loaded modules when a process is
 * attached. DiagnosticCoordinator runs the sections in a fixed order on a worker thread and
 * records each section's state, timing and failures. The CAD and library sections run only when
 * the context names a CAD directory, platform and install root, and the libraries section also
 * needs a clean CAD section.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using OpsTools.Constants;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    /// <summary>选择目标 CAD 平台、读取真实安装候选。</summary>
    public sealed class CadTargetInfo
    {
        public string DisplayName { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        /// <summary>
        /// Recomputed from ExecutablePath on every read, and empty when Path.GetDirectoryName gives
        /// null.
        /// </summary>
        public string Directory => Path.GetDirectoryName(ExecutablePath) ?? "";
        public string Version { get; set; } = "";
        /// <summary>
        /// ReadTarget sets this only to a platform id that the product installation lists.
        /// </summary>
        public string PlatformId { get; set; } = "";
    }

    public sealed class CadEnvironmentService
    {
        private readonly CadInstallationService installations;

        public CadEnvironmentService(CadInstallationService installations)
        {
            this.installations = installations;
        }

        /// <summary>
        /// Turns each scanned installation whose brand is known into a target through ReadTarget,
        /// keeping only targets the product supports.
        /// </summary>
        public List<CadTargetInfo> DiscoverTargets(ProductInstallation installation)
        {
            var results = new List<CadTargetInfo>();
            var scan = installations.Read();
            foreach (var cadInstallation in scan.Installations)
            {
                var brand = CadBrands.ForBrand(cadInstallation.Brand);
                if (brand == null) continue;
                var path = Path.Combine(cadInstallation.Directory, brand.Executable);
                // A failure reading one installation skips only that entry, so one broken install
                // does not hide the others.
                try
                {
                    var target = ReadTarget(path, installation);
                    // A second installation resolving to an executable path already collected,
                    // compared ignoring case, is not added twice.
                    if (target != null && !results.Any(t => t.ExecutablePath.Equals(path, StringComparison.OrdinalIgnoreCase))) results.Add(target);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (Win32Exception) { }
            }
            // An empty result is an error only when the scan itself reported errors; a clean scan
            // with no matches returns an empty list.
            if (results.Count == 0 && scan.Errors.Count > 0) throw new InvalidOperationException("CAD 安装信息读取未完成。可手动选择 CAD 程序。", new IOException(string.Join("\n", scan.Errors)));
            return results.OrderBy(t => t.DisplayName).ToList();
        }

        /// <summary>
        /// Returns null when no platform profile uses this executable name, when no profile's
        /// version rule accepts the file version, or when the installation does not list the
        /// matched platform.
        /// </summary>
        public static CadTargetInfo ReadTarget(string executablePath, ProductInstallation installation)
        {
            var path = Path.GetFullPath(executablePath);
            var executable = Path.GetFileName(path);
            var candidates = DiagnosticProfiles.Platforms.Where(p => p.Executable.Equals(executable, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0) return null;
            // A file with no version resource yields an empty version, which the profile matching
            // then has to accept or reject.
            var version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
            var release = CadPlatformProfile.ReleaseVersion(version);
            // Several profiles can share one executable, so the file version picks the first
            // profile whose version rule matches.
            var platform = candidates.FirstOrDefault(p => p.MatchesVersion(version));
            if (platform == null || !installation.Platforms.Contains(platform.Id)) return null;
            return new CadTargetInfo { DisplayName = CadName(platform, release), ExecutablePath = path, Version = version, PlatformId = platform.Id };
        }

        private static string CadName(CadPlatformProfile platform, string version)
        {
            var brand = CadBrands.ForExecutable(platform.Executable);
            if (brand == null || !Version.TryParse(version, out var value)) return brand?.DisplayName ?? platform.Name;
            // With YearFromMajor set, majors 20 to 40 map to 2000 plus the major, so "24.1" gives
            // 2024. Otherwise fixed offsets apply: 23.1 gives 2020, 24.2 gives 2023, 25.0 gives
            // 2025 and major 26 gives 2027. Any other major gives 0, and the name then has no
            // year.
            var year = brand.YearFromMajor? value.Major >= 20 && value.Major <= 40 ? 2000 + value.Major : 0 : value.Major == 23 ? 2019 + value.Minor : value.Major == 24 ? 2021 + value.Minor : value.Major == 25 ? 2025 + value.Minor : value.Major == 26 ? 2027 : 0;
            return year > 0 ? brand.DisplayName + " " + year : brand.DisplayName;
        }

        public List<CadProcessInfo> Discover(CadTargetInfo target) => CadProcessReader.Discover(target.ExecutablePath, target.DisplayName);

        /// <summary>
        /// Throws if the executable's file version no longer matches the selected platform. The
        /// coordinator then records the CAD section as failed, and the libraries section is not
        /// run.
        /// </summary>
        public void Collect(DiagnosticSessionSnapshot session, DiagnosticSection section, CancellationToken token)
        {
            var platform = DiagnosticProfiles.Platform(session.Context.PlatformId);
            var target = Path.Combine(session.Context.CadDirectory, platform.Executable);
            var actualVersion = FileVersionInfo.GetVersionInfo(target).FileVersion ?? "";
            if (!platform.MatchesVersion(actualVersion))
                throw new InvalidOperationException("目标 CAD 版本已变化，请重新选择 CAD。");
            section.Value("目标 CAD", session.Context.CadName);
            section.Value("文件版本", actualVersion);

            var officialArchitecture = new NativePeReader().Read(target, false);
            // The file's PE machine field is compared with the value this check treats as 64-bit,
            // and any other value is reported as a problem.
            var architecture = officialArchitecture.Machine == 34404;
            section.Finding("CadArchitecture", "CAD 程序位数", architecture ? DiagnosticStatus.Passed : DiagnosticStatus.Problem, architecture ? "目标 CAD 为 64 位。" : "目标 CAD 与当前产品所需的 64 位环境不匹配。", architecture ? "" : "请使用对应的 64 位 CAD。", target + "\n" + officialArchitecture.Architecture, true);

            // With no attached process the section covers installed files only, and
            // session.Modules stays as it was.
            if (session.Context.Process == null)
            {
                section.Value("排查范围", "检查安装文件及依赖；本轮未读取运行中 CAD 的实际加载路径。");
                return;
            }
            try
            {
                var process = session.Context.Process;
                // Modules from the running process go into the shared session, and the libraries
                // section reads them later.
                session.Modules.AddRange(CadProcessReader.ReadModules(process, target, token));
                section.Value("运行中的 CAD", process.DisplayName);
                section.Value("排查范围", "已读取目标 CAD 的实际加载路径，同时检查安装文件及依赖。");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // Clearing drops any partial module list, so later checks never run against an
                // incomplete set of loaded paths.
                session.Modules.Clear();
                section.Finding("SessionRead", "实际加载路径读取未完成", DiagnosticStatus.Unknown, "未能读取所选 CAD 会话，安装文件检查仍可继续。", "保持目标 CAD 打开，刷新会话后再检查；仍失败时将报告交给技术支持。", error.ToString(), true);
            }
        }
    }

    /// <summary>
    /// Owns the service instances and the order in which the diagnostic sections run against one
    /// session snapshot.
    /// </summary>
    public sealed class DiagnosticCoordinator
    {
        private readonly SystemInfoService system;
        private readonly HardwareInfoService hardware;
        private readonly CadEnvironmentService cad;
        private readonly NativeLibraryDiagnosticService libraries;
        private readonly RuntimeEnvironmentService runtimes;
        private readonly CadInstallationService cadInstallations;

        public DiagnosticCoordinator(SystemInfoService system, HardwareInfoService hardware, CadEnvironmentService cad, NativeLibraryDiagnosticService libraries, RuntimeEnvironmentService runtimes, CadInstallationService installations)
        {
            this.system = system; this.hardware = hardware; this.cad = cad; this.libraries = libraries; this.runtimes = runtimes; this.cadInstallations = installations;
        }

        /// <summary>
        /// Runs the whole pass on a thread-pool thread. Progress text goes through the caller's
        /// IProgress, which may be null.
        /// </summary>
        public System.Threading.Tasks.Task<DiagnosticSessionSnapshot> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken token, DiagnosticSessionSnapshot previous = null) => System.Threading.Tasks.Task.Run(() => Run(context, progress, token, previous));

        private DiagnosticSessionSnapshot Run(DiagnosticContext context, IProgress<string> progress, CancellationToken token, DiagnosticSessionSnapshot previous)
        {
            // The previous snapshot is passed on only when a CAD check is requested. Otherwise
            // every section starts fresh.
            var session = DiagnosticSnapshots.Create(context, context.CadRequested ? previous : null);
            // Runs one section by id. First looks the section up in the session, which throws if
            // the id is missing. Then marks the section started, reports progress and runs the
            // action. Finally maps cancellation or an exception to the section state, and always
            // stamps the finish time.
            void Run(string id, Action<DiagnosticSection> action)
            {
                var section = session.Sections.First(s => s.Id == id);
                // A section whose start time is already set is skipped, so one that already ran
                // keeps its existing result.
                if (section.StartedAt.Length > 0) return;
                if (token.IsCancellationRequested) { session.Canceled = true; section.State = CollectionState.Canceled; return; }
                section.StartedAt = DateTimeOffset.Now.ToString("O"); section.NotRunReason = "";
                progress?.Report("正在检查：" + section.Title);
                // The state is set to Completed before the action runs, so code inside the action,
                // such as the libraries step, sees Completed unless the collector changes it.
                try { section.State = CollectionState.Completed; action(section); if (token.IsCancellationRequested) { session.Canceled = true; section.State = CollectionState.Canceled; } }
                catch (OperationCanceledException) { session.Canceled = true; section.State = CollectionState.Canceled; }
                catch (Exception error)
                {
                    // Failures in the reference sections are informational and pass false as the
                    // last argument. Every other failed section is Unknown and passes true.
                    var reference = id == "system" || id == "hardware" || id == "cad-inventory";
                    section.State = CollectionState.Failed; section.Error = error.Message;
                    section.Finding("CollectionFailed", section.Title + "读取未完成", reference ? DiagnosticStatus.Information : DiagnosticStatus.Unknown, reference ? "部分参考信息未能读取，其他已完成的检查结果仍可使用。" : "此项检查未完成，尚不能判断是否满足要求。", "请将报告交给技术支持核实。", error.ToString(), !reference);
                }
                finally { section.FinishedAt = DateTimeOffset.Now.ToString("O"); }
            }
            var coordinatorVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(DiagnosticCoordinator).Assembly.Location).FileVersion ?? "";
            session.ToolVersion = coordinatorVersion; session.ToolPath = typeof(DiagnosticCoordinator).Assembly.Location;
            session.ToolArchitecture = Environment.Is64BitProcess ? "64 位" : "32 位";
            // Runtime, inventory, system and hardware sections always run first and in this order,
            // whether or not a CAD is selected.
            Run("dotnet", section => runtimes.CollectDotNet(session, section)); Run("webview2", section => runtimes.CollectWebView2(session, section)); Run("cad-inventory", cadInstallations.Collect);
            Run("system", section => { var info = system.GetSystemInfo(token); section.Value("操作系统", info.OsName); section.Value("系统版本", info.OsVersion); section.Value("系统架构", info.OsArchitecture); section.Value("计算机名", info.ComputerName); section.Value("用户名", info.UserName); section.Value("系统目录", info.SystemDirectory); section.Value("物理内存", info.TotalPhysicalMemoryGb); section.Value("系统运行时长", info.SystemUptime); ReferenceErrors(section, "SystemRead", info.Errors); });
            Run("hardware", section => { var info = hardware.GetHardwareInfo(token); section.Value("处理器", info.ProcessorName); section.Value("核心数", info.ProcessorCores); section.Value("处理器架构", info.ProcessorArchitecture); section.Value("物理内存", info.TotalMemory); section.Value("显卡", info.VideoController); section.Value("磁盘", info.DiskInfo); ReferenceErrors(section, "HardwareRead", info.Errors); });
            if (context.CadRequested)
            {
                // All three context values must be non-blank. Otherwise no CAD section runs, and
                // each CAD section gets the same not-run reason instead.
                if (string.IsNullOrWhiteSpace(context.CadDirectory) || string.IsNullOrWhiteSpace(context.PlatformId) || string.IsNullOrWhiteSpace(context.InstallRoot))
                {
                    // An install root of only whitespace has a non-zero length, so it gets the
                    // "select a CAD" message rather than the "run from the install folder" one.
                    var missing = context.InstallRoot.Length == 0 ? "请从产品安装目录运行工具，再选择需要排查的 CAD。" : "请先选择需要排查的 CAD。";
                    foreach (var section in session.Sections.Where(s => DiagnosticSections.IsCad(s.Id))) section.NotRunReason = missing;
                }
                else
                {
                    Run("cad", section => cad.Collect(session, section, token)); var cadSection = session.Sections.First(s => s.Id == "cad");
                    // A wrong bitness is recorded as a finding rather than an exception, so it is
                    // read back from the findings here.
                    var wrongArchitecture = cadSection.Findings.Any(f => f.Code == "CadArchitecture" && f.Status == DiagnosticStatus.Problem);
                    // Libraries run only after a clean CAD section with correct bitness, and the
                    // CAD .NET check follows only if the libraries collection leaves the section
                    // Completed. Otherwise the libraries section becomes Canceled when the session
                    // was canceled, or NotRun with a reason naming bitness or the unfinished CAD
                    // read.
                    if (cadSection.State == CollectionState.Completed && cadSection.Error.Length == 0 && !wrongArchitecture) Run("libraries", section => { libraries.Collect(session, section, token); if (section.State == CollectionState.Completed) runtimes.CollectCadDotNet(session, section); });
                    else { var section = session.Sections.First(s => s.Id == "libraries"); section.State = session.Canceled ? CollectionState.Canceled : CollectionState.NotRun; section.NotRunReason = wrongArchitecture ? "目标 CAD 位数不符合要求，共用文件依赖排查未执行。" : "目标 CAD 信息读取未完成，共用文件依赖排查尚未执行。"; }
                }
            }
            session.FinishedAt = DateTimeOffset.Now.ToString("O"); progress?.Report(session.Canceled ? "检查已取消，保留已采集的结果。" : "检查已完成。");
            return session;
        }

        /// <summary>
        /// Adds one informational finding with every error joined by newlines, and adds nothing
        /// when the joined text is empty.
        /// </summary>
        private static void ReferenceErrors(DiagnosticSection section, string code, IEnumerable<string> errors)
        {
            var text = string.Join("\n", errors);
            if (text.Length > 0) section.Finding(code, "部分参考信息未读取", DiagnosticStatus.Information, "部分系统或硬件信息未能读取，不影响其他已完成的检查结果。", "需要进一步分析时，将报告交给技术支持。", text, false);
        }
    }
}
