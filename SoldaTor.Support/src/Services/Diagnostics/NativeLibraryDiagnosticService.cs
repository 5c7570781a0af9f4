/*
 * Fills one diagnostic section with evidence about the platform's shared libraries and records
 * per-file results in the session. Collect resolves the library directory, stores it on the
 * context, and for each library reads the bytes once, records size, SHA-256 and version, and
 * parses the PE image. It then reports the architecture, feeds the image to a dependency analyzer,
 * and compares it with any copy loaded in the running CAD. On platforms flagged ModernDotNet, two
 * JSON files are also hashed and the runtime configuration is parsed. A failure on one file
 * becomes a finding and the loop continues, while cancellation stops the whole collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using SoldaTor.Support.Constants;
using SoldaTor.Support.Models;
using OpsTools.Models;
using OpsTools.Services.Diagnostics;

namespace SoldaTor.Support.Services.Diagnostics;

/// <summary>
/// Collects identity, PE, and static dependency evidence for the product's shared
/// libraries in the installation directory.
/// </summary>
public sealed class NativeLibraryDiagnosticService
{
    public void Collect(DiagnosticSessionSnapshot session, DiagnosticSection section, CancellationToken token)
    {
        CadPlatformProfile platform = DiagnosticProfiles.Platform(session.Context.PlatformId);
        string directory = ProductInstallLocator.LibraryDirectory(session.Context.InstallRoot, platform);
        // The directory is stored even when empty, so later steps see that no library directory
        // was resolved.
        session.Context.LibraryDirectory = directory;
        // Returns before any file is registered, leaving the section NotRun with a reason instead
        // of adding findings.
        if (directory.Length == 0) { section.State = CollectionState.NotRun; section.NotRunReason = "请从产品安装目录运行工具后再进行 CAD 排查。"; return; }
        section.Value("检查范围", string.Join("、", platform.Libraries));
        using var windows = new WindowsApiProbe();
        var reader = new NativePeReader();
        // One analyzer serves the whole loop, and each parsed image is added to it before its own
        // analysis runs.
        var dependencies = new NativeDependencyAnalyzer(reader, windows, directory, session.Context.CadDirectory, session.Modules);
        foreach (string name in platform.Libraries)
        {
            token.ThrowIfCancellationRequested();
            // The file is registered before reading, so a missing or unreadable file still appears
            // in session.Files with its error.
            NativeFileEvidence file = RegisterFile(session, directory, name);
            // OperationCanceledException is rethrown to end Collect, and any other exception is
            // recorded against this file only.
            try
            {
                byte[] bytes = NativePeReader.ReadBytes(file.Path);
                SetIdentity(file, bytes);
                NativePeImage image = reader.Read(bytes, true);
                file.Architecture = image.Architecture; file.CompatibleWithX64 = image.CompatibleWithX64;
                section.Finding("Architecture", name + " 架构", image.CompatibleWithX64 ? DiagnosticStatus.Passed : DiagnosticStatus.Problem,
                    image.CompatibleWithX64 ? "文件位数满足当前 64 位 CAD 的要求。" : "文件位数与当前 64 位 CAD 不匹配。",
                    image.CompatibleWithX64 ? "" : "请使用完整的产品安装文件修复。",
                    image.Architecture + " · " + file.Path, true);
                dependencies.AddImage(file.Path, image);
                // Dependency analysis runs only for x64-compatible images, but the loaded-copy
                // comparison below runs for every image that parsed.
                if (image.CompatibleWithX64)
                {
                    var found = dependencies.Analyze(name, image, token);
                    session.Dependencies.AddRange(found);
                    // Append receives the whole accumulated session dependency list, not only the
                    // entries found for this library.
                    DependencyRules.Append(session.Dependencies, section);
                }
                CompareLoaded(session, section, file);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { RecordReadError(section, file, ex); }
        }

        if (platform.ModernDotNet)
            foreach (string name in new[] { "FsAecBaseMgd.runtimeconfig.json", "FsAecBaseMgd.deps.json" })
            {
                token.ThrowIfCancellationRequested();
                NativeFileEvidence file = RegisterFile(session, directory, name);
                try
                {
                    byte[] bytes = NativePeReader.ReadBytes(file.Path);
                    SetIdentity(file, bytes);
                    // JSON files are not PE images, so a fixed label stands in for the
                    // architecture.
                    file.Architecture = "运行时配置";
                    // Only the runtimeconfig file is parsed for requirements; the deps file is
                    // only hashed.
                    if (name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                    {
                        session.RuntimeRequirements.AddRange(RuntimeConfigReader.Read(bytes, file.Path));
                    }
                }
                catch (Exception ex) { RecordReadError(section, file, ex); }
            }
        // Counts every session file that is neither missing nor carries an error.
        section.Value("已读取文件", session.Files.Count(f => !f.Missing && f.Error.Length == 0).ToString());
    }

    private static NativeFileEvidence RegisterFile(DiagnosticSessionSnapshot session, string directory, string name)
    {
        var file = new NativeFileEvidence { Name = name, Path = Path.Combine(directory, name) };
        session.Files.Add(file);
        return file;
    }

    private static void RecordReadError(DiagnosticSection section, NativeFileEvidence file, Exception ex)
    {
        // Only file-not-found and directory-not-found count as missing (Problem); other errors
        // such as access or parse failures give Unknown.
        file.Missing = ex is FileNotFoundException or DirectoryNotFoundException;
        file.Error = ex.Message;
        section.Finding(
            file.Missing ? "MissingFile" : "FileRead",
            file.Name,
            file.Missing ? DiagnosticStatus.Problem : DiagnosticStatus.Unknown,
            file.Missing ? "未找到此 CAD 所需的共用程序文件。" : "此程序文件读取或解析未完成。",
            file.Missing ? "请使用完整的产品安装包修复；仍失败时将报告交给技术支持。" : "重新检查；仍失败时将报告交给技术支持核实文件和权限。",
            file.Path + "\n" + ex, true);
    }

    private static void SetIdentity(NativeFileEvidence file, byte[] bytes)
    {
        file.Size = bytes.Length;
        using var sha = SHA256.Create();
        // Produces 64 uppercase hex characters with the dashes removed, the same form
        // CompareLoaded builds, so the two can be compared as plain strings.
        file.Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        // Version resources are read only for non-JSON files; a null FileVersion becomes empty.
        if (!file.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) file.Version = FileVersionInfo.GetVersionInfo(file.Path).FileVersion ?? "";
    }

    private static void CompareLoaded(DiagnosticSessionSnapshot session, DiagnosticSection section, NativeFileEvidence file)
    {
        // Matches the running module by file name, ignoring case. No match, or the same path as
        // the installed file, means there is nothing to compare.
        CadModuleInfo? loaded = session.Modules.FirstOrDefault(m => string.Equals(m.Name, file.Name, StringComparison.OrdinalIgnoreCase));
        if (loaded == null || string.Equals(loaded.Path, file.Path, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            byte[] bytes = NativePeReader.ReadBytes(loaded.Path);
            using var sha = SHA256.Create();
            string hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // Equal hashes mean a different path but identical content (Information); different
            // hashes mean the running CAD uses other content (Risk).
            section.Finding("LoadedSource", file.Name + " 实际来源", hash == file.Sha256 ? DiagnosticStatus.Information : DiagnosticStatus.Risk,
                hash == file.Sha256 ? "加载路径不同，但当前磁盘文件内容一致。" : "运行中的 CAD 加载了与当前安装内容不同的共用文件。",
                hash == file.Sha256 ? "" : "关闭并重新打开目标 CAD 后再检查；仍不一致时将报告交给技术支持。",
                loaded.Path + " · SHA-256=" + hash, true);
        }
        catch (Exception ex)
        {
            // A failure to read the loaded copy gives Unknown with the full exception as technical
            // evidence.
            section.Finding("LoadedSource", file.Name + " 实际来源", DiagnosticStatus.Unknown, "实际加载文件的内容读取未完成。", "请将报告交给技术支持核实。", ex.ToString(), true);
        }
    }
}
