using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

/// <summary>
/// Reads the frameworks a *.runtimeconfig.json asks for: "framework" and "frameworks" are required
/// from the machine; "includedFrameworks" (self-contained) are carried by the package.
/// </summary>
public static class RuntimeConfigReader
{
    public static List<RuntimeRequirement> Read(byte[] bytes, string path)
    {
        RuntimeConfig config;
        using (var stream = new MemoryStream(bytes))
            config = (RuntimeConfig)new DataContractJsonSerializer(typeof(RuntimeConfig)).ReadObject(stream);
        var options = config?.RuntimeOptions ?? throw new InvalidDataException("运行时声明缺少 runtimeOptions：" + path);
        var result = new List<RuntimeRequirement>();
        void Add(Framework? framework, bool provided)
        {
            if (framework == null) return;
            result.Add(new RuntimeRequirement
            {
                Name = framework.Name ?? "", Version = framework.Version ?? "",
                RollForward = framework.RollForward ?? options.RollForward ?? "",
                ProvidedByPackage = provided, Source = path
            });
        }
        Add(options.Framework, false);
        foreach (var framework in options.Frameworks ?? new List<Framework>()) Add(framework, false);
        foreach (var framework in options.IncludedFrameworks ?? new List<Framework>()) Add(framework, true);
        return result;
    }

    [DataContract]
    private sealed class RuntimeConfig
    {
        [DataMember(Name = "runtimeOptions")] public Options? RuntimeOptions { get; set; }
    }

    [DataContract]
    private sealed class Options
    {
        [DataMember(Name = "rollForward")] public string? RollForward { get; set; }
        [DataMember(Name = "framework")] public Framework? Framework { get; set; }
        [DataMember(Name = "frameworks")] public List<Framework>? Frameworks { get; set; }
        [DataMember(Name = "includedFrameworks")] public List<Framework>? IncludedFrameworks { get; set; }
    }

    [DataContract]
    private sealed class Framework
    {
        [DataMember(Name = "name")] public string? Name { get; set; }
        [DataMember(Name = "version")] public string? Version { get; set; }
        [DataMember(Name = "rollForward")] public string? RollForward { get; set; }
    }
}
