/*
 * Defines the data recorded for one diagnostic run: the fixed list of report sections, the context
 * describing what was checked, and a snapshot that holds both together with the collected
 * evidence. The DataMember Order values fix the serialized member order. A newly constructed
 * snapshot starts with a fresh run id, the start time and the sections from
 * DiagnosticSections.Create.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace OpsTools.Models;

public static class DiagnosticSections
{
    public const string System = "system";
    public const string Hardware = "hardware";
    public const string CadInventory = "cad-inventory";
    public const string Cad = "cad";
    public const string DotNet = "dotnet";
    public const string WebView2 = "webview2";
    public const string Libraries = "libraries";

    /// <summary>
    /// True only for the two CAD load sections, which are also the only two that Create gives a
    /// not-run reason.
    /// </summary>
    public static bool IsCad(string id)
        => id == Cad || id == Libraries;

    /// <summary>
    /// Returns new section objects on each call, so every snapshot gets its own copies to fill in.
    /// </summary>
    public static DiagnosticSection[] Create()
        => new[]
        {
            new DiagnosticSection { Id = DotNet, Title = ".NET 运行环境" },
            new DiagnosticSection { Id = WebView2, Title = "WebView2" },
            new DiagnosticSection { Id = CadInventory, Title = "已安装 CAD" },
            new DiagnosticSection { Id = System, Title = "系统信息" },
            new DiagnosticSection { Id = Hardware, Title = "硬件信息" },
            new DiagnosticSection { Id = Cad, Title = "CAD 加载排查",
                                     NotRunReason = "本轮未执行 CAD 加载排查。" },
            new DiagnosticSection { Id = Libraries, Title = "CAD 共用文件",
                                     NotRunReason = "本轮未执行 CAD 加载排查。" },
        };
}

[DataContract]
public sealed class DiagnosticContext
{
    /// <summary>
    /// These defaults describe the general check with no platform chosen, matching the "general"
    /// product profile.
    /// </summary>
    [DataMember(Order = 0)] public string ProductId { get; set; } = "general";
    [DataMember(Order = 1)] public string ProductName { get; set; } = "环境检查";
    [DataMember(Order = 2)] public string PlatformId { get; set; } = "";
    [DataMember(Order = 3)] public string LibraryDirectory { get; set; } = "";
    [DataMember(Order = 4)] public string CadDirectory { get; set; } = "";
    [DataMember(Order = 5)] public CadProcessInfo Process { get; set; }
    [DataMember(Order = 6)] public bool CadRequested { get; set; }
    [DataMember(Order = 7)] public string InstallRoot { get; set; } = "";

    [DataMember(Order = 8)] public string IdentitySource { get; set; } = "";

    [DataMember(Order = 9)] public string IdentityError { get; set; } = "";
    [DataMember(Order = 10)] public bool RequiresFramework48 { get; set; }
    [DataMember(Order = 11)] public bool UsesWebView2 { get; set; }

    [DataMember(Order = 12)] public string CadName { get; set; } = "";
}

[DataContract]
public sealed class DiagnosticSessionSnapshot
{
    /// <summary>
    /// Initializers supply these defaults when a snapshot is constructed. StartedAt uses the
    /// round-trip "O" format, which keeps the offset and fractional seconds.
    /// </summary>
    [DataMember(Order = 0)] public string SchemaVersion { get; set; } = "5";
    /// <summary>
    /// The "N" format gives 32 hexadecimal digits with no hyphens.
    /// </summary>
    [DataMember(Order = 1)] public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    [DataMember(Order = 2)] public string ToolVersion { get; set; } = "";
    [DataMember(Order = 3)] public string StartedAt { get; set; } = DateTimeOffset.Now.ToString("O");
    [DataMember(Order = 4)] public string FinishedAt { get; set; } = "";
    [DataMember(Order = 5)] public bool Canceled { get; set; }
    [DataMember(Order = 6)] public DiagnosticContext Context { get; set; } = new();
    /// <summary>
    /// Filled with the sections in the order Create lists them.
    /// </summary>
    [DataMember(Order = 7)] public List<DiagnosticSection> Sections { get; set; }
        = new(DiagnosticSections.Create());
    [DataMember(Order = 8)] public List<CadModuleInfo> Modules { get; set; } = new();
    [DataMember(Order = 9)] public List<NativeFileEvidence> Files { get; set; } = new();
    [DataMember(Order = 10)] public List<NativeDependencyEvidence> Dependencies { get; set; } = new();
    [DataMember(Order = 11)] public List<RuntimeRequirement> RuntimeRequirements { get; set; } = new();
    [DataMember(Order = 12)] public string ToolPath { get; set; } = "";
    [DataMember(Order = 13)] public string ToolArchitecture { get; set; } = "";
}
