/*
 * Renders a list of planned reference changes as preview text, with one block per change and a
 * blank line between blocks; each block gives the name, key, reference counts, old and new path,
 * effect and per-insertion details.
 */
using System.Linq;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;

namespace Alrato.CAD.Kit.ExternalReferences.Management.ViewModels;

internal static class XrefManagerText
{
    internal static string Preview(XrefManagementOperation operation, System.Collections.Generic.IReadOnlyList<XrefChange> changes) =>
        string.Join(System.Environment.NewLine + System.Environment.NewLine,
            changes.Select(change => FormatChange(operation, change)));

    private static string FormatChange(XrefManagementOperation operation, XrefChange change)
    {
        // When there are no impact rows, the tail is one message if both counts are zero and
        // another if references exist but no rows were supplied; otherwise the rows start on a new
        // line.
        var impacts = change.ReferenceImpacts.Count == 0
            ? change.DirectReferences + change.IndirectReferences == 0 ? "无。" : "未提供。"
            : "\n" + string.Join(System.Environment.NewLine,
                change.ReferenceImpacts.Select(impact => FormatReference(operation, impact)));
        return change.Name + " [" + change.DefinitionKey + "]；直接引用 " +
               change.DirectReferences + "，间接引用 " + change.IndirectReferences + "\n原：" +
               change.BeforePath + "\n新：" + change.AfterPath + "\n" + change.Effect + "\n本地插入明细：" + impacts;
    }

    private static string FormatReference(XrefManagementOperation operation, XrefReferenceImpact impact)
    {
        // Only Detach adds a suffix, which differs for direct and indirect insertions.
        var severity = operation != XrefManagementOperation.Detach ? ""
            : impact.IsDirect ? "，将删除" : "，保留插入，块内内容受影响";
        return "实体 " + impact.EntityKey + "；" + (impact.OwnerIsLayout ? "布局 " : "本地父块 ") +
               impact.OwnerName + " [" + impact.OwnerKey + "]；" +
               (impact.IsDirect ? "直接插入" : "间接父块插入") + severity;
    }
}
