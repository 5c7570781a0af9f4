/*
 * Holds a rule's node reference as exactly one of two sources: a library binding that must name a
 * node, or a local manual definition id. Validate enforces that choice, Matches compares two
 * validated references, and Clone copies one through JSON serialization after validating it.
 */
using SoldaTor.PublicLibrary.Contracts;
using System;
using System.Reflection;
using System.Text.Json;

namespace SoldaTor.Infrastructure.CloudLibraries;

/// <summary>保存一个公共库节点资源或一个本地手工定义。</summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class CadRuleNodeReference
{
    /// <summary>非空时事项固定一个公共库节点资源。</summary>
    public CadDrawingResourceBinding LibraryBinding { get; set; }
    /// <summary>为空时仍使用既有本地手工定义标识。</summary>
    public string DrawingDefinitionId { get; set; }

    public void Validate()
    {
        // True when both sources are null or both are set, and both cases are rejected.
        if ((LibraryBinding == null) == (DrawingDefinitionId == null))
        {
            throw new ResourceContractException("规则必须明确关联公共库资源或手工节点定义。");
        }
        if (LibraryBinding != null)
        {
            LibraryBinding.Validate();
            if (LibraryBinding.Node == null)
            {
                throw new ResourceContractException("公共库规则缺少节点资源身份。");
            }
        }
        else if (!Guid.TryParseExact(DrawingDefinitionId, "N", out Guid guid) || guid.ToString("N") != DrawingDefinitionId)
        {
            throw new ResourceContractException("规则中的手工节点定义标识无效。");
        }
    }

    /// <summary>两个互斥来源是否指向同一节点资源或同一本地定义。</summary>
    public bool Matches(CadRuleNodeReference other)
    {
        if (other == null)
        {
            return false;
        }
        // Both sides are validated, so an invalid reference throws instead of returning false. Two
        // bindings match when Verify raises no ResourceContractException.
        Validate();
        other.Validate();
        if (LibraryBinding == null)
        {
            return other.LibraryBinding == null && DrawingDefinitionId == other.DrawingDefinitionId;
        }
        if (other.LibraryBinding == null)
        {
            return false;
        }
        try
        {
            LibraryBinding.Verify(other.LibraryBinding);
            return true;
        }
        catch (ResourceContractException)
        {
            return false;
        }
    }

    public CadRuleNodeReference Clone()
    {
        Validate();
        return JsonSerializer.Deserialize<CadRuleNodeReference>(JsonSerializer.Serialize(this));
    }
}
