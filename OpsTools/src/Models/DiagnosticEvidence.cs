using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OpsTools.Models;

/// <summary>
/// Severity of a finding or a runtime. The report styles (.Passed, .Risk, .Problem) use these
/// names as CSS classes.
/// </summary>
public enum DiagnosticStatus
{
    Information,
    Passed,
    Risk,
    Problem,
    Unknown
}

/// <summary>How far a section's collection got. A section that was never run stays NotRun.</summary>
public enum CollectionState
{
    NotRun,
    Completed,
    Failed,
    Canceled
}

public static class DiagnosticLabels
{
    public static string Status(DiagnosticStatus status) => status switch
    {
        DiagnosticStatus.Passed => "通过",
        DiagnosticStatus.Risk => "建议核实",
        DiagnosticStatus.Problem => "需要处理",
        DiagnosticStatus.Unknown => "检查未完成",
        _ => "信息"
    };

    public static string State(CollectionState state) => state switch
    {
        CollectionState.Completed => "已完成",
        CollectionState.Failed => "检查未完成",
        CollectionState.Canceled => "已取消",
        _ => "未执行"
    };
}

/// <summary>One collected part of a check session: values, findings, runtimes and CAD installations.</summary>
[DataContract]
public sealed class DiagnosticSection
{
    [DataMember(Order = 0)] public string Id { get; set; } = "";
    [DataMember(Order = 1)] public string Title { get; set; } = "";
    [DataMember(Order = 2)] public CollectionState State { get; set; }
    [DataMember(Order = 3)] public string StartedAt { get; set; } = "";
    [DataMember(Order = 4)] public string FinishedAt { get; set; } = "";
    [DataMember(Order = 5)] public string NotRunReason { get; set; } = "";
    [DataMember(Order = 6)] public string Error { get; set; } = "";
    [DataMember(Order = 7)] public List<DiagnosticValue> Values { get; set; } = new();
    [DataMember(Order = 8)] public List<DiagnosticFinding> Findings { get; set; } = new();
    [DataMember(Order = 9)] public List<RuntimeEvidence> Runtimes { get; set; } = new();
    [DataMember(Order = 10)] public List<CadInstallation> CadInstallations { get; set; } = new();

    public string StateText => DiagnosticLabels.State(State);

    public void Value(string name, string value) => Values.Add(new DiagnosticValue { Name = name, Value = value ?? "" });

    /// <summary>A required finding counts in the summary; an optional one is shown only with its section.</summary>
    public void Finding(string code, string title, DiagnosticStatus status, string evidence, string advice, string technical, bool required) =>
        Findings.Add(new DiagnosticFinding
        {
            Code = code, Title = title, Status = status, Evidence = evidence ?? "", Advice = advice ?? "",
            TechnicalEvidence = technical ?? "", AffectsSummary = required
        });
}

[DataContract]
public sealed class DiagnosticFinding
{
    [DataMember(Order = 0)] public string Code { get; set; } = "";
    [DataMember(Order = 1)] public string Title { get; set; } = "";
    [DataMember(Order = 2)] public DiagnosticStatus Status { get; set; }
    [DataMember(Order = 3)] public string Evidence { get; set; } = "";
    [DataMember(Order = 4)] public string Advice { get; set; } = "";
    [DataMember(Order = 5)] public string TechnicalEvidence { get; set; } = "";
    /// <summary>Findings built directly (not through DiagnosticSection.Finding) count in the summary.</summary>
    [DataMember(Order = 6)] public bool AffectsSummary { get; set; } = true;

    public string StatusText => DiagnosticLabels.Status(Status);
}

[DataContract]
public sealed class DiagnosticValue
{
    [DataMember(Order = 0)] public string Name { get; set; } = "";
    [DataMember(Order = 1)] public string Value { get; set; } = "";
}

/// <summary>
/// One runtime found (or looked for) on this machine. Id is "net48", "webview2", "vcredist",
/// "core-N" or "desktop-N"; the help command maps it to a download page.
/// </summary>
[DataContract]
public sealed class RuntimeEvidence
{
    [DataMember(Order = 0)] public string Id { get; set; } = "";
    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public string Version { get; set; } = "";
    [DataMember(Order = 3)] public DiagnosticStatus Status { get; set; }
    [DataMember(Order = 4)] public string Scope { get; set; } = "";
    [DataMember(Order = 5)] public string Error { get; set; } = "";
    [DataMember(Order = 6)] public bool Installed { get; set; }
    [DataMember(Order = 7)] public bool InstallationAvailable { get; set; }
    [DataMember(Order = 8)] public bool IsReferenceInventory { get; set; }
    /// <summary>Everything found, as read (all versions, registry values).</summary>
    [DataMember(Order = 9)] public string Inventory { get; set; } = "";
    [DataMember(Order = 10)] public string Path { get; set; } = "";

    public string StatusText => DiagnosticLabels.Status(Status);
}

/// <summary>One framework a runtimeconfig.json names.</summary>
[DataContract]
public sealed class RuntimeRequirement
{
    [DataMember(Order = 0)] public string Name { get; set; } = "";
    [DataMember(Order = 1)] public string Version { get; set; } = "";
    [DataMember(Order = 2)] public string RollForward { get; set; } = "";
    /// <summary>True for a framework the package carries itself (includedFrameworks).</summary>
    [DataMember(Order = 3)] public bool ProvidedByPackage { get; set; }
    [DataMember(Order = 4)] public string Source { get; set; } = "";
}

[DataContract]
public sealed class CadInstallation
{
    [DataMember(Order = 0)] public string Brand { get; set; } = "";
    [DataMember(Order = 1)] public string Name { get; set; } = "";
    [DataMember(Order = 2)] public string Version { get; set; } = "";
    [DataMember(Order = 3)] public string Directory { get; set; } = "";
    [DataMember(Order = 4)] public string RegistryView { get; set; } = "";
    [DataMember(Order = 5)] public bool DirectoryExists { get; set; }
    [DataMember(Order = 6)] public string Source { get; set; } = "";

    public string DirectoryState => DirectoryExists ? "存在" : "不存在";
}

/// <summary>A running CAD session. ProcessId 0 is the "no running session" choice.</summary>
[DataContract]
public sealed class CadProcessInfo
{
    [DataMember(Order = 0)] public int ProcessId { get; set; }
    /// <summary>UTC start time in round-trip format; with ProcessId it identifies the session.</summary>
    [DataMember(Order = 1)] public string StartTime { get; set; } = "";
    [DataMember(Order = 2)] public string DisplayName { get; set; } = "未选择运行中的 CAD";

    public CadProcessInfo Copy() => new() { ProcessId = ProcessId, StartTime = StartTime, DisplayName = DisplayName };

    public override string ToString() => DisplayName;
}

[DataContract]
public sealed class CadModuleInfo
{
    [DataMember(Order = 0)] public string Name { get; set; } = "";
    [DataMember(Order = 1)] public string Version { get; set; } = "";
    [DataMember(Order = 2)] public string Path { get; set; } = "";
}

[DataContract]
public sealed class NativeFileEvidence
{
    [DataMember(Order = 0)] public string Name { get; set; } = "";
    [DataMember(Order = 1)] public string Path { get; set; } = "";
    [DataMember(Order = 2)] public long Size { get; set; }
    [DataMember(Order = 3)] public string Sha256 { get; set; } = "";
    [DataMember(Order = 4)] public string Version { get; set; } = "";
    [DataMember(Order = 5)] public string Architecture { get; set; } = "";
    [DataMember(Order = 6)] public bool CompatibleWithX64 { get; set; }
    [DataMember(Order = 7)] public bool Missing { get; set; }
    [DataMember(Order = 8)] public string Error { get; set; } = "";
}

/// <summary>One imported module of one product file, where it resolved and which symbols it lacks.</summary>
[DataContract]
public sealed class NativeDependencyEvidence
{
    [DataMember(Order = 0)] public string SourceFile { get; set; } = "";
    [DataMember(Order = 1)] public string Module { get; set; } = "";
    [DataMember(Order = 2)] public bool Delayed { get; set; }
    [DataMember(Order = 3)] public DiagnosticStatus Status { get; set; }
    [DataMember(Order = 4)] public string Resolution { get; set; } = "";
    [DataMember(Order = 5)] public string ResolvedPath { get; set; } = "";
    [DataMember(Order = 6)] public List<string> RequiredSymbols { get; set; } = new();
    [DataMember(Order = 7)] public List<string> MissingSymbols { get; set; } = new();
    [DataMember(Order = 8)] public List<string> UnknownSymbols { get; set; } = new();
    [DataMember(Order = 9)] public string Error { get; set; } = "";
}

public sealed class WindowsVersionEvidence
{
    public int BuildNumber { get; set; }
    /// <summary>"x64", "x86", "arm64"; empty when it could not be read.</summary>
    public string Architecture { get; set; } = "";
    public string Error { get; set; } = "";
}
