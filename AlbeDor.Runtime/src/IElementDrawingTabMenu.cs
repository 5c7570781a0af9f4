/*
 * Supplies a tab item, optionally for an element, and a list of tab button groups.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IElementDrawingTabMenu
    {
        TabItem GetTabItem(LcElement ele=null);
        List<TabButtonGroup> GetTabButtonGroups();
    }
}
