/*
 * Builds the "cadcraft" toolbox layout by mirroring the static catalog's pages and groups, mapping
 * each tool to an entry bound to its native command id.
 */
using System.Linq;

namespace SoldaTor.OperateWizard.Toolsets;

/// <summary>
/// CADCraft command-layout seed.
/// </summary>
public static class CadCraftToolboxTemplate
{
    /// <summary>
    /// Group ids already carry the page name, so the tool "line" in group "Drafting/Draw" gets the
    /// entry id "cadcraft/Drafting/Draw/line".
    /// </summary>
    public static ToolboxLayout Create() => new(
        "cadcraft",
        "CADCraft 原版",
        CadToolsetsCatalog.Pages.Select(page => new ToolboxPage(
            page.Id,
            page.Title,
            page.Groups.Select(group => new ToolboxGroup(
                group.Id,
                group.Title,
                group.Tools.Select(tool => new ToolboxEntry(
                    $"cadcraft/{group.Id}/{tool.Id}",
                    ToolboxCommandCatalog.GetCommandId(ToolboxCommandSource.AutoCadNative, tool.Id),
                    tool.IsLarge)))))));
}
