/*
 * A named group of buttons shown together on a tab, plus the group's own drop-down buttons.
 */
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class TabButtonGroup
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public List<TabButton> Buttons { get; set; }
        public List<TabButton> DropDowns { get; set; } = new List<TabButton>();         
    }
}
