/*
 * Inspects the product's per-platform native libraries and runtime configuration files, and
 * records each file's identity, bitness, dependencies and loaded copy into the shared session.
 * Collect resolves the library directory from the install root and platform, then stores it on the
 * context. For each declared library it registers a file entry in session.Files before reading, so
 * a failed read still leaves evidence. Parsed images go to a dependency analyzer that also
 * receives the session's loaded modules. The runtimeconfig file feeds session.RuntimeRequirements,
 * which the runtime service reads afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using OpsTools.Constants;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    public sealed class NativeLibraryDiagnosticService
    {
        public void Collect(DiagnosticSessionSnapshot session, DiagnosticSection section, CancellationToken token)
        {
            var platform = DiagnosticProfiles.Platform(session.Context.PlatformId);
            var productDir = ProductInstallLocator.LibraryDirectory(session.Context.InstallRoot, platform);
            // Written even when empty, so later steps see the directory this run used.
            session.Context.LibraryDirectory = productDir;
            // LibraryDirectory returns empty only for a blank install root; that case marks the
            // section NotRun instead of reading files.
            if (productDir.Length == 0)
            {
                section.State = CollectionState.NotRun;
                section.NotRunReason = "请从产品安装目录运行工具后再进行 CAD 排查。";
                return;
            }
            section.Value("检查范围", string.Join("、", platform.Libraries));
            using (var api = new WindowsApiProbe())
            {
                var parser = new NativePeReader();
                var analyzer = new NativeDependencyAnalyzer(parser, api, productDir, session.Context.CadDirectory, session.Modules);
                foreach (var name in platform.Libraries)
                {
                    // Checked once per library, so cancellation takes effect between files. The
                    // catch below rethrows it, so it is never recorded as a read error.
                    token.ThrowIfCancellationRequested();
                    var file = RegisterFile(session, productDir, name);
                    try
                    {
                        var bytes = NativePeReader.ReadBytes(file.Path);
                        // Identity is set before parsing, so a file that fails to parse still
                        // carries its size, hash and version.
                        SetIdentity(file, bytes);
                        var image = parser.Read(bytes, true);
                        file.Architecture = image.Architecture;
                        file.CompatibleWithX64 = image.CompatibleWithX64;
                        section.Finding("Architecture", name + " 架构",
                            image.CompatibleWithX64 ? DiagnosticStatus.Passed : DiagnosticStatus.Problem,
                            image.CompatibleWithX64 ? "文件位数满足当前 64 位 CAD 的要求。" : "文件位数与当前 64 位 CAD 不匹配。",
                            image.CompatibleWithX64 ? "" : "请使用完整的产品安装文件修复。",
                            image.Architecture + " · " + file.Path, true);
                        // Every parsed image is added to the analyzer, including x64-incompatible
                        // ones that are not analyzed themselves.
                        analyzer.AddImage(file.Path, image);
                        if (image.CompatibleWithX64)
                        {
                            var deps = analyzer.Analyze(name, image, token);
                            session.Dependencies.AddRange(deps);
                            // Append receives the whole accumulated dependency list after each
                            // library, not just this library's results.
                            DependencyRules.Append(session.Dependencies, section);
                        }
                        // Runs for incompatible images too; it is skipped only when reading or
                        // parsing threw.
                        CompareLoaded(session, section, file);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        RecordReadError(section, file, ex);
                    }
                }
                if (platform.ModernDotNet)
                {
                    // Only on modern .NET platforms. Both files are hashed, but only the
                    // runtimeconfig file contributes requirements.
                    foreach (var name in new[] { "FsAecBaseMgd.runtimeconfig.json", "FsAecBaseMgd.deps.json" })
                    {
                        token.ThrowIfCancellationRequested();
                        var file = RegisterFile(session, productDir, name);
                        try
                        {
                            var bytes = NativePeReader.ReadBytes(file.Path);
                            SetIdentity(file, bytes);
                            file.Architecture = "运行时配置";
                            if (name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                                session.RuntimeRequirements.AddRange(RuntimeConfigReader.Read(bytes, file.Path));
                        }
                        catch (Exception ex) { RecordReadError(section, file, ex); }
                    }
                }
                // Counts every entry in session.Files that is neither missing nor carries an
                // error, including entries added before this call.
                section.Value("已读取文件", session.Files.Count(f => !f.Missing && f.Error.Length == 0).ToString());
            }
        }

        private static NativeFileEvidence RegisterFile(DiagnosticSessionSnapshot session, string directory, string name)
        {
            var file = new NativeFileEvidence { Name = name, Path = Path.Combine(directory, name) };
            session.Files.Add(file);
            return file;
        }

        private static void RecordReadError(DiagnosticSection section, NativeFileEvidence file, Exception ex)
        {
            // Only a file-not-found or directory-not-found error marks the file Missing and a
            // Problem; any other failure, such as a parse or access error, becomes Unknown.
            file.Missing = ex is FileNotFoundException || ex is DirectoryNotFoundException;
            file.Error = ex.Message;
            section.Finding(file.Missing ? "MissingFile" : "FileRead", file.Name,
                file.Missing ? DiagnosticStatus.Problem : DiagnosticStatus.Unknown,
                file.Missing ? "未找到此 CAD 所需的共用程序文件。" : "此程序文件读取或解析未完成。",
                file.Missing ? "请使用完整的产品安装包修复；仍失败时将报告交给技术支持。" : "重新检查；仍失败时将报告交给技术支持核实文件和权限。",
                file.Path + "\n" + ex, true);
        }

        private static void SetIdentity(NativeFileEvidence file, byte[] bytes)
        {
            file.Size = bytes.LongLength;
            // The hash is uppercase hex without separators: BitConverter gives "AB-01" for bytes
            // 0xAB 0x01, and Replace turns it into "AB01".
            using (var sha = SHA256.Create()) file.Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // JSON files get no file version lookup.
            if (!file.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                file.Version = FileVersionInfo.GetVersionInfo(file.Path).FileVersion ?? "";
        }

        private static void CompareLoaded(DiagnosticSessionSnapshot session, DiagnosticSection section, NativeFileEvidence file)
        {
            // Matches on file name only, case-insensitively, and takes the first loaded module
            // with that name.
            var loaded = session.Modules.FirstOrDefault(m => string.Equals(m.Name, file.Name, StringComparison.OrdinalIgnoreCase));
            // Nothing is reported when no module of that name is loaded or when it was loaded from
            // this same path; only a different path triggers a content comparison.
            if (loaded == null || string.Equals(loaded.Path, file.Path, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var bytes = NativePeReader.ReadBytes(loaded.Path);
                using (var sha = SHA256.Create())
                {
                    var value = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                    // The same content loaded from another path is Information, while different
                    // content is a Risk; file.Sha256 is always set here because SetIdentity ran
                    // earlier in the caller.
                    section.Finding("LoadedSource", file.Name + " 实际来源",
                        value == file.Sha256 ? DiagnosticStatus.Information : DiagnosticStatus.Risk,
                        value == file.Sha256 ? "加载路径不同，但当前磁盘文件内容一致。" : "运行中的 CAD 加载了与当前安装内容不同的共用文件。",
                        value == file.Sha256 ? "" : "关闭并重新打开目标 CAD 后再检查；仍不一致时将报告交给技术支持。",
                        loaded.Path + " · SHA-256=" + value, true);
                }
            }
            catch (Exception ex)
            {
                section.Finding("LoadedSource", file.Name + " 实际来源", DiagnosticStatus.Unknown,
                    "实际加载文件的内容读取未完成。", "请将报告交给技术支持核实。",
                    ex.ToString(), true);
            }
        }
    }
}
