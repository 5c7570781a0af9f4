/*
 * One top-level tab: its name, display text, shortcut key and ordered button groups.
 */
using System.Collections.Generic;
namespace AlbeDor.Runtime
{
    public class TabItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string ShortcutKey { get; set; }          
        public List<TabButtonGroup> ButtonGroups { get; set; }
    }
}
