/*
 * Holds the toolbox's user preferences: the selected page, collapsed groups, hidden tools and
 * hidden entry ids.
 */
using System.Collections.Generic;

namespace SoldaTor.OperateWizard.Toolsets;

public sealed class CadToolsetsPreferences
{
    public List<string>? HiddenEntryIds { get; set; }

    /// <summary>
    /// Copies every list so that edits to the copy never touch this instance; a null
    /// CollapsedGroups or HiddenTools becomes an empty list, but a null HiddenEntryIds stays null.
    /// </summary>
    internal CadToolsetsPreferences Copy() => new()
    {
        SelectedPage = SelectedPage,
        CollapsedGroups = new List<string>(CollapsedGroups ?? new List<string>()),
        HiddenTools = new List<string>(HiddenTools ?? new List<string>()),
        HiddenEntryIds = HiddenEntryIds is null ? null : new List<string>(HiddenEntryIds),
    };

    public string SelectedPage { get; set; } = "Drafting";

    public List<string> CollapsedGroups { get; set; } = new List<string>();

    public List<string> HiddenTools { get; set; } = new List<string>();
}
