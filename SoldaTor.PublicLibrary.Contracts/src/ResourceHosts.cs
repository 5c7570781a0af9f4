/*
 * Maps each supported host key to the single file name its asset must carry, and checks a host
 * representation before use. The checks are an exact file name, a lowercase hex SHA-256 digest,
 * and parameters with non-blank keys and defined values. Every failure is raised as a
 * ResourceContractException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SoldaTor.PublicLibrary.Contracts;

public sealed class ResourceRepresentation
{
    public string HostVersion { get; set; }

    public string FileName { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public Dictionary<string, JsonElement> Parameters { get; set; } = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
}

public static class ResourceHosts
{
    public const string Cad = "cad";
    public const string Revit = "revit";
    public const string Rhino = "rhino";

    public static readonly string[] All = new[] { Cad, Revit, Rhino };

    /// <summary>
    /// Any other string, null included, falls to the discard arm and throws; for example "rhino"
    /// yields "model.3dm".
    /// </summary>
    public static string FileName(string host) => host switch
    {
        Cad => "drawing.dwg",
        Revit => "model.rfa",
        Rhino => "model.3dm",
        _ => throw new ResourceContractException("不支持的资源宿主：" + host + "。")
    };

    public static void Validate(string host, ResourceRepresentation representation)
    {
        // FileName(host) is only evaluated for a non-null representation, so an unsupported host
        // throws the unsupported-host message rather than this one.
        if (representation == null || representation.FileName != FileName(host))
        {
            throw new ResourceContractException("宿主资产文件名无效：" + host + "。");
        }

        // The digest needs exactly 64 characters from 0-9 and a-f, so a digest written in
        // uppercase fails here.
        if (representation.Sha256 == null || representation.Sha256.Length != 64 || !representation.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new ResourceContractException("宿主资产 SHA-256 无效：" + host + "。");
        }

        if (representation.Parameters == null || representation.Parameters.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value.ValueKind == JsonValueKind.Undefined))
        {
            throw new ResourceContractException("宿主专有参数无效：" + host + "。");
        }
    }
}
