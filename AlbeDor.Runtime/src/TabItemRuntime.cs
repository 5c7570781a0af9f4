using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Pairs a TabItem with its header, panel and button group controls in the tab control.
    /// </summary>
    public class TabItemRuntime 
    {
        //keep UI update by Item. not vice versa.
        public TabItem Item { get; set; }
        public bool IsSelected { get; set; } = false;
        public bool IsVisible { get; set; }
        public int Index { get; set; } // index of TabControl.      
        public IHeaderItem Header { get; set; }
        //the tabpanel for this pageTab.
        public ITabPanel TabPanel { get; set; }

        //button group controls on tab panel.
        public  List<TabButtonGroupRuntime> ButtonGroupRts { get; set; } 
        public TabButtonGroup GetGroup(string name)
        {
            return null;
        }
        public TabButtonGroupRuntime GetGroupControl(string name) 
        {
            return null;
        }
        public void RemoveGroup(TabButtonGroup buttonGroup) 
        {            
        }
        public void SetGroupVisible(TabButtonGroup buttonGroup, bool visible)
        {
        }
        public void SetGroupDisable(TabButtonGroup buttonGroup, bool disabled)
        {
        }
    }
}
