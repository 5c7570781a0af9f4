/*
 * Sets up the AlbeDor runtime once per process and guards every later call to it. Initialize runs
 * under a lock and checks each required assembly against application-local copies and
 * already-loaded versions. It then points the native DLL search path and PATH at the runtime
 * directory, records the owner thread and directory, and installs an assembly resolver.
 * InitializeSdk then runs the engine start-up steps in a fixed order, resuming after a partial
 * failure. RequireSta is the gate that every entry point calls. RuntimeLayout lists the expected
 * assemblies, modules and resources per engine profile, and RuntimeLocation picks the runtime
 * directory from arguments, files and environment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DwgPreview.AlbeDor;

/// <summary>
/// Process-wide setup of the AlbeDor installation. The first successful Initialize fixes the
/// runtime directory and the owning STA thread for the rest of the process.
/// </summary>
public static class RuntimeBootstrap
{
    private static readonly object InitializationGate = new();
    private static string? runtimeDirectory;
    /// <summary>
    /// Zero means the runtime is not initialized yet, and RequireSta skips the owner check in that
    /// case.
    /// </summary>
    private static int ownerThread;
    private static bool sdkInitialized;
    /// <summary>
    /// Counts the SDK start-up steps that have finished, so a retry continues from the first one
    /// that has not.
    /// </summary>
    private static int sdkStepsDone;

    [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool SetDllDirectory(string? path);

    public static string RuntimeDirectory =>
        runtimeDirectory ?? throw new InvalidOperationException("Runtime not initialized.");

    public static void Initialize(string directory)
    {
        lock (InitializationGate)
            InitializeRuntime(directory);
    }

    private static void InitializeRuntime(string directory)
    {
        RequireSta();
        directory = Path.GetFullPath(directory);
        if (runtimeDirectory is not null)
        {
            // A repeat call with the same directory (compared without regard to case) is a no-op.
            // A different directory is refused.
            if (!directory.Equals(runtimeDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "A process can only use one explicit AlbeDor installation.");
            return;
        }
        // The AcadSharp profile decides which assemblies must exist. For each one, a differing
        // app-local copy or an already-loaded mismatch stops initialization before any process
        // state is changed.
        foreach (var name in RuntimeLayout.AssembliesFor("AcadSharp"))
        {
            var path = Path.Combine(
                RuntimeLayout.FrameworkAssemblies.Contains(name) ? RuntimeEnvironment.GetRuntimeDirectory() : directory, name);
            // ACadSharp.dll is the only assembly that may come from the application directory when
            // the runtime directory lacks it.
            if (name == "ACadSharp.dll" && !File.Exists(path))
                path = Path.Combine(AppContext.BaseDirectory, name);
            if (!File.Exists(path))
                throw new FileNotFoundException("AlbeDor dependency missing.", path);
            var expected = AssemblyName.GetAssemblyName(path);
            var adjacent = Path.Combine(AppContext.BaseDirectory, name);
            // A copy beside the application counts as a conflict only when it is a different file
            // with different contents. An identical copy is tolerated.
            if (File.Exists(adjacent)
                && !Path.GetFullPath(adjacent).Equals(path, StringComparison.OrdinalIgnoreCase)
                && ProbeIo.Hash(adjacent) != ProbeIo.Hash(path))
                throw new FileLoadException("Application-local " + expected.Name
                    + " at '" + adjacent + "' conflicts with the explicit installation. "
                    + "Restart with the matching runtime directory.", adjacent);
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == expected.Name);
            // An assembly already loaded under the same simple name must match both the version
            // and the file hash of the installation copy.
            if (loaded is not null && (loaded.GetName().Version != expected.Version
                || ProbeIo.Hash(loaded.Location) != ProbeIo.Hash(path)))
                throw new FileLoadException(
                    $"Loaded {expected.Name} {loaded.GetName().Version} conflicts with the explicit installation {expected.Version}. Restart with the matching build.");
        }
        // Native AlbeDor dependencies are found through the DLL search directory (Windows only),
        // and through PATH for child processes.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !SetDllDirectory(directory))
            throw new Win32Exception();
        // The runtime directory is prepended, so it wins over existing PATH entries for child
        // processes.
        Environment.SetEnvironmentVariable(
            "PATH", directory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        ownerThread = Environment.CurrentManagedThreadId;
        // The directory is recorded last, so a failed validation leaves the runtime uninitialized
        // and a later call repeats every check.
        runtimeDirectory = directory;
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
    }


    private static Assembly? Resolve(object? sender, ResolveEventArgs args)
    {
        // Only the simple name is used. For example, "AlbeDor.Core, Version=…, Culture=neutral"
        // looks for AlbeDor.Core.dll in the runtime directory. Returning null leaves the request
        // unresolved by this handler.
        var name = new AssemblyName(args.Name);
        var path = Path.Combine(RuntimeDirectory, name.Name + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void InitializeSdk()
    {
        RequireSta();
        if (sdkInitialized) return;
        var application = AppContext.BaseDirectory;
        var fontRoot = Path.Combine(application, "Font");
        // Fonts are read from the application directory, not the runtime directory, and both Shx
        // and TTF subfolders must exist.
        if (!Directory.Exists(Path.Combine(fontRoot, "Shx"))
            || !Directory.Exists(Path.Combine(fontRoot, "TTF")))
            throw new DirectoryNotFoundException("预览程序目录缺少 Font/Shx 或 Font/TTF，请使用完整运行包。");
        // The engine's start in order: diagnostics, fonts, element types and materials, component
        // templates, how each element is drawn, the runtime (the preview has no app or main UI).
        // Each step runs once: most register names a second run finds taken ("Guid of … is
        // repeated"), so a retry resumes at the step that failed.
        Action[] steps =
        [
            () => global::AlbeDor.Diagnostics.Bootstrap.AppDiagnosticsInstaller.Install(new()),
            () => { if (ThreeJs4Net.FontManager.GetAllFont().Count == 0) ThreeJs4Net.FontManager.Initialize(); },
            () => global::AlbeDor.RenderUtils.DocUtils.InitDocEnv([], [], []),
            global::AlbeDor.Core.TemplateManager.Initialize,
            global::AlbeDor.Drawing.Actions.Loader.Initilize,
            () => global::AlbeDor.Runtime.AppRuntime.Initilize(null, null, []),
        ];
        // The counter advances only after a step returns, so an exception leaves it on the failing
        // step. sdkInitialized is set only once all steps have completed.
        for (; sdkStepsDone < steps.Length; sdkStepsDone++) steps[sdkStepsDone]();
        sdkInitialized = true;
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void ValidateDefaultTemplate()
    {
        // The template is looked up next to the loaded AlbeDor.Core assembly, not in the
        // application directory.
        var directory = Path.GetDirectoryName(typeof(global::AlbeDor.Core.LcDocument).Assembly.Location)!;
        var template = Path.Combine(directory, RuntimeLayout.DefaultTemplate);
        if (!File.Exists(template))
            throw new FileNotFoundException("缺少 AlbeDor 默认模板，请使用完整运行包。", template);
        // The file must pass native JSON validation before LoadManager sees it. A load that gives
        // no model space is treated as a corrupt or incompatible template.
        DrawingInput.ValidateNativeJson(template);
        if (global::AlbeDor.Core.LoadManager.Load(template, false, false)?.ModelSpace == null)
            throw new InvalidDataException("AlbeDor 默认模板损坏或不兼容：" + template);
    }

    internal static void RequireSta()
    {
        // The apartment check applies even before initialization. The thread check starts once
        // Initialize has recorded an owner.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("AlbeDor and OpenGL require the owning STA UI thread.");
        if (ownerThread != 0 && ownerThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException(
                "同一进程的 AlbeDor SDK 必须由初始化运行库的同一个 STA UI 线程调用。");
    }
}

internal static class RuntimeLayout
{
    internal const string DefaultTemplate = "Template/LCAD ISO.ldwg";
    internal const string ManifestName = "DwgPreviewRuntime.json";
    internal const string DependenciesManifestName = "DwgPreviewDependencies.json";

    internal static readonly string[] FrameworkAssemblies = Array.Empty<string>();

    internal static readonly string[] RequiredAssemblies =
    [
        "AlbeDor.Core.dll", "AlbeDor.MathLib.dll", "AlbeDor.Runtime.dll",
        "AlbeDor.RenderUtils.dll", "AlbeDor.ImpExpDwg.dll", "AlbeDor.Drawing.Actions.dll",
        "AlbeDor.Drawing.dll", "OpenTK.dll", "OpenTK.WinForms.dll", "ThreeJs4Net.dll",
        "TD_Mgd_24.6_14.dll", "System.Text.Json.dll", "System.Text.Encodings.Web.dll",
        "System.IO.Pipelines.dll",
        "System.Threading.Channels.dll", "IndexRange.dll", "Brotli.Core.dll",
        "System.Text.Encoding.CodePages.dll"
    ];

    internal static readonly string[] ResourceDirectories =
        ["Font", "LineType", "Pat", "Resources", "Material", "MaterialInfor2d", "Template"];

    internal static readonly string[] RequiredResourceFiles =
        [DefaultTemplate];

    /// <summary>
    /// ODA assemblies are kept only when the profile includes ODA, and ACadSharp.dll is added only
    /// when the profile includes AcadSharp.
    /// </summary>
    internal static IEnumerable<string> AssembliesFor(string engineProfile) =>
        RequiredAssemblies
            .Where(name =>
                EngineProfileDefinition.IncludesOda(engineProfile)
                || (name != "AlbeDor.ImpExpDwg.dll"
                    && name != "TD_Mgd_24.6_14.dll"))
            .Concat(EngineProfileDefinition.IncludesAcadSharp(engineProfile)
                ? ["ACadSharp.dll"]
                : []);

    internal static readonly string[] RequiredDynamicModules =
    [
        "TD_DbIO_24.6_14.tx", "TD_DbEntities_24.6_14.tx",
        "TD_DynBlocks_24.6_14.tx", "RecomputeDimBlock_24.6_14.tx",
        "TD_FtFontEngine_24.6_14.tx", "RxRasterServices_24.6_14.tx",
        "WipeOut_24.6_14.tx"
    ];

    /// <summary>
    /// The native .tx modules are needed only for profiles that include ODA, and an empty list is
    /// returned otherwise.
    /// </summary>
    internal static IEnumerable<string> DynamicModulesFor(string engineProfile) =>
        EngineProfileDefinition.IncludesOda(engineProfile)
            ? RequiredDynamicModules
            : [];
}

internal static class RuntimeLocation
{
    /// <summary>
    /// Lookup order: explicit argument, then a manifest or AlbeDor assemblies in the application
    /// directory, then runtime/AlbeDor beside it, then the environment value, then the pointer
    /// file.
    /// </summary>
    internal static string Resolve(string applicationDirectory, string? explicitDirectory,
        string? environmentDirectory)
    {
        applicationDirectory = Path.GetFullPath(applicationDirectory);
        // A null argument means "not given". A given but blank value is an error rather than a
        // reason to fall through.
        if (explicitDirectory is not null)
        {
            if (string.IsNullOrWhiteSpace(explicitDirectory))
                throw new ArgumentException("--runtime 不能为空。");
            return Path.GetFullPath(explicitDirectory);
        }
        // The application directory qualifies if it holds the manifest or any of the required
        // AlbeDor.* assemblies.
        if (File.Exists(Path.Combine(applicationDirectory, RuntimeLayout.ManifestName))
            || RuntimeLayout.RequiredAssemblies
                .Where(name => name.StartsWith("AlbeDor.", StringComparison.Ordinal))
                .Any(name => File.Exists(Path.Combine(applicationDirectory, name))))
            return applicationDirectory;

        var sibling = Path.Combine(applicationDirectory, "runtime", "AlbeDor");
        if (Directory.Exists(sibling)) return sibling;

        if (!string.IsNullOrWhiteSpace(environmentDirectory)) return Path.GetFullPath(environmentDirectory);
        var pointer = Path.Combine(applicationDirectory, "AlbeDorRuntime.txt");
        if (File.Exists(pointer))
        {
            // The pointer file's trimmed text may be relative; it is resolved against the
            // application directory. An empty file falls through to the error.
            var text = File.ReadAllText(pointer).Trim();
            if (text.Length > 0) return PreviewCompatibility.GetFullPath(text, applicationDirectory);
        }
        throw new DirectoryNotFoundException("预览包缺少 AlbeDor 运行库；开发时可用 --runtime 指定目录。");
    }
}
