using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

/// <summary>
/// Asks the Windows loader of this (64-bit) process where a module resolves and whether it exports
/// a symbol. Modules are mapped without running their entry points and freed on Dispose.
/// </summary>
public sealed class WindowsApiProbe : IDisposable
{
    private const uint DontResolveDllReferences = 0x1, SearchSystem32 = 0x800;
    private readonly Dictionary<string, IntPtr> handles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The file the loader maps for this name, or "" when it finds none.</summary>
    public string Locate(string module)
    {
        var handle = Load(module);
        if (handle == IntPtr.Zero) return "";
        var path = new System.Text.StringBuilder(1024);
        return GetModuleFileName(handle, path, path.Capacity) > 0 ? path.ToString() : module;
    }

    /// <summary>Null when the module can't be mapped; "#N" asks for an ordinal.</summary>
    public bool? HasExport(string module, string symbol)
    {
        var handle = Load(module);
        if (handle == IntPtr.Zero) return null;
        return symbol.StartsWith("#", StringComparison.Ordinal) && ushort.TryParse(symbol.Substring(1), out var ordinal)
            ? GetProcAddress(handle, (IntPtr)ordinal) != IntPtr.Zero
            : GetProcAddress(handle, symbol) != IntPtr.Zero;
    }

    private IntPtr Load(string module)
    {
        if (!handles.TryGetValue(module, out var handle))
            handles[module] = handle = LoadLibraryEx(module, IntPtr.Zero, DontResolveDllReferences | SearchSystem32);
        return handle;
    }

    public void Dispose()
    {
        foreach (var handle in handles.Values.Where(h => h != IntPtr.Zero)) FreeLibrary(handle);
        handles.Clear();
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32", EntryPoint = "GetProcAddress", ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, IntPtr ordinal);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetModuleFileName(IntPtr module, System.Text.StringBuilder path, int size);
    [DllImport("kernel32")]
    private static extern bool FreeLibrary(IntPtr module);
}

/// <summary>
/// Resolves each import of a product file the way the CAD process would find it (already loaded,
/// product directory, CAD directory, system directory, then the loader) and checks the symbols.
/// </summary>
public sealed class NativeDependencyAnalyzer
{
    private readonly NativePeReader reader;
    private readonly WindowsApiProbe windows;
    private readonly string productDirectory, cadDirectory;
    private readonly IReadOnlyList<CadModuleInfo> modules;
    private readonly Dictionary<string, (string Path, NativePeImage Image)> images = new(StringComparer.OrdinalIgnoreCase);

    public NativeDependencyAnalyzer(NativePeReader reader, WindowsApiProbe windows, string productDirectory, string cadDirectory, IReadOnlyList<CadModuleInfo> modules)
    {
        this.reader = reader; this.windows = windows; this.productDirectory = productDirectory; this.cadDirectory = cadDirectory; this.modules = modules;
    }

    /// <summary>Registers an image already read, so imports between product files use it.</summary>
    public void AddImage(string path, NativePeImage image) => images[Path.GetFileName(path)] = (path, image);

    public List<NativeDependencyEvidence> Analyze(string sourceFile, NativePeImage image, CancellationToken token)
    {
        var result = new List<NativeDependencyEvidence>();
        foreach (var import in image.Imports)
        {
            token.ThrowIfCancellationRequested();
            var evidence = new NativeDependencyEvidence { SourceFile = sourceFile, Module = import.Module, Delayed = import.Delayed };
            evidence.RequiredSymbols.AddRange(import.Symbols);
            try { Resolve(evidence); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                evidence.Error = ex.Message;
                evidence.Status = DiagnosticStatus.Unknown;
                evidence.UnknownSymbols.Clear(); evidence.MissingSymbols.Clear();
                evidence.UnknownSymbols.AddRange(evidence.RequiredSymbols);
            }
            result.Add(evidence);
        }
        return result;
    }

    private void Resolve(NativeDependencyEvidence evidence)
    {
        var name = evidence.Module;
        var loaded = modules.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (loaded != null) { Check(evidence, "CAD 进程已加载", loaded.Path); return; }
        if (images.TryGetValue(name, out var known)) { Check(evidence, "产品目录", known.Path, known.Image); return; }
        foreach (var (label, directory) in new[] { ("产品目录", productDirectory), ("CAD 目录", cadDirectory), ("系统目录", Environment.SystemDirectory) })
        {
            if (string.IsNullOrEmpty(directory)) continue;
            var path = Path.Combine(directory, name);
            if (File.Exists(path)) { Check(evidence, label, path); return; }
        }
        // API sets (api-ms-win-*) and KnownDLLs have no file of their own name: ask the loader.
        var located = windows.Locate(name);
        if (located.Length > 0)
        {
            evidence.Resolution = "系统加载器"; evidence.ResolvedPath = located;
            foreach (var symbol in evidence.RequiredSymbols)
            {
                var found = windows.HasExport(name, symbol);
                if (found == false) evidence.MissingSymbols.Add(symbol);
                else if (found == null) evidence.UnknownSymbols.Add(symbol);
            }
            evidence.Status = Rate(evidence);
            return;
        }
        evidence.Resolution = "未找到";
        evidence.Status = evidence.Delayed ? DiagnosticStatus.Risk : DiagnosticStatus.Problem;
    }

    private void Check(NativeDependencyEvidence evidence, string resolution, string path, NativePeImage? image = null)
    {
        evidence.Resolution = resolution; evidence.ResolvedPath = path;
        image ??= reader.Read(NativePeReader.ReadBytes(path), true);
        if (!image.CompatibleWithX64)
        {
            evidence.Error = "依赖文件架构为 " + image.Architecture + "，不能被 64 位 CAD 加载。";
            evidence.Status = DiagnosticStatus.Problem;
            return;
        }
        evidence.MissingSymbols.AddRange(evidence.RequiredSymbols.Where(s => !image.Exports.Contains(s)));
        evidence.Status = Rate(evidence);
    }

    private static DiagnosticStatus Rate(NativeDependencyEvidence evidence) =>
        evidence.MissingSymbols.Count > 0 ? (evidence.Delayed ? DiagnosticStatus.Risk : DiagnosticStatus.Problem)
        : evidence.UnknownSymbols.Count > 0 ? DiagnosticStatus.Unknown
        : DiagnosticStatus.Passed;
}

/// <summary>Turns dependency evidence into section findings, one per source file and module.</summary>
public static class DependencyRules
{
    private const string Code = "Dependency";

    /// <summary>
    /// Called with the whole accumulated list after each file; a dependency that already has a
    /// finding in the section is not added again.
    /// </summary>
    public static void Append(IEnumerable<NativeDependencyEvidence> dependencies, DiagnosticSection section)
    {
        foreach (var dependency in dependencies.Where(d => d.Status is DiagnosticStatus.Problem or DiagnosticStatus.Risk or DiagnosticStatus.Unknown))
        {
            var title = dependency.SourceFile + " → " + dependency.Module;
            if (section.Findings.Any(f => f.Code == Code && f.Title == title)) continue;
            string evidence, advice;
            if (dependency.Resolution == "未找到")
            {
                evidence = "未找到依赖文件 " + dependency.Module + (dependency.Delayed ? "（延迟加载，用到相关功能时才需要）。" : "。");
                advice = IsVcRuntime(dependency.Module) ? "请安装最新的 x64 VC++ 运行库后重新检查。" : "请使用完整的产品安装包修复；仍失败时将报告交给技术支持。";
            }
            else if (dependency.Status == DiagnosticStatus.Unknown)
            {
                evidence = "依赖文件 " + dependency.Module + " 的接口核对未完成。";
                advice = "请将报告交给技术支持核实。";
            }
            else if (dependency.MissingSymbols.Count > 0)
            {
                evidence = dependency.Module + " 缺少 " + dependency.MissingSymbols.Count + " 个所需接口，版本与产品文件不配套。";
                advice = IsVcRuntime(dependency.Module) ? "请安装最新的 x64 VC++ 运行库后重新检查。" : "请确认 " + dependency.Resolution + "中的 " + dependency.Module + " 是与产品配套的版本。";
            }
            else
            {
                evidence = dependency.Error;
                advice = "请使用与 64 位 CAD 配套的依赖文件。";
            }
            var technical = dependency.ResolvedPath
                + (dependency.MissingSymbols.Count > 0 ? "\nMissing=" + string.Join(", ", dependency.MissingSymbols) : "")
                + (dependency.UnknownSymbols.Count > 0 ? "\nUnknown=" + string.Join(", ", dependency.UnknownSymbols) : "")
                + (dependency.Error.Length > 0 ? "\n" + dependency.Error : "");
            section.Finding(Code, title, dependency.Status, evidence, advice, technical.Trim(), !dependency.Delayed);
        }
    }

    private static bool IsVcRuntime(string module)
    {
        var name = module.ToLowerInvariant();
        return name.StartsWith("vcruntime") || name.StartsWith("msvcp") || name.StartsWith("concrt") || name.StartsWith("vcomp")
            || name.StartsWith("mfc") || name.StartsWith("api-ms-win-crt-") || name == "ucrtbase.dll";
    }
}
