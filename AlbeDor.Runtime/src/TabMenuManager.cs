/*
 * Singleton that keeps the tab definitions and their UI runtimes in step with an ITabMenuControl.
 * InitTabMenuManager must run before Instance is used, and the constructor gives the control a
 * back-reference to this manager. AddTab asks the control to build the tab, records the item and
 * its runtime in two parallel lists, then builds each button group through the tab's panel.
 * RemoveTab undoes this, and the button-group methods add or remove single groups on an existing
 * tab.
 */
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace AlbeDor.Runtime
{
    //create for TabItem Add remove toggle UI. not instant create
    public class TabMenuManager : ITabManager
    {
        public static TabMenuManager Instance { get; private set; }
        public static void InitTabMenuManager(ITabMenuControl tabMenuControl)
        {
            // Only the first call creates the manager, and later calls are ignored even with a
            // different control.
            if (Instance == null)
                Instance = new TabMenuManager(tabMenuControl);
        }

        List<TabItem> tabItems { get; } = new List<TabItem>();
        private ReadOnlyCollection<TabItem> readonlyTabItems;

        List<TabItemRuntime> tabItemRts { get; } = new List<TabItemRuntime>();
        private ReadOnlyCollection<TabItemRuntime> readonlyTabItemCtrls;
        public ITabMenuControl Control { get; }
        private TabMenuManager(ITabMenuControl tabMenuControl)
        {
            tabMenuControl.TabMgr = this;
            this.Control = tabMenuControl;
            
        }
        public ReadOnlyCollection<TabItem> TabItems
        {
            get
            {
                // The read-only wrapper is made once and is a live view of tabItems, so later adds
                // and removes show through it.
                if (readonlyTabItems == null)
                {
                    readonlyTabItems = new ReadOnlyCollection<TabItem>(tabItems);
                }
                return readonlyTabItems;
            }
        }

        public ReadOnlyCollection<TabItemRuntime> TabItemControls
        {
            get
            {
                if (readonlyTabItemCtrls == null)
                {
                    readonlyTabItemCtrls = new ReadOnlyCollection<TabItemRuntime>(tabItemRts);
                }
                return readonlyTabItemCtrls;
            }
        }

        public TabItemRuntime GetTabControl(string tabName)
        {
            // Matches by tab name and returns the first runtime found, or null.
            return tabItemRts.FirstOrDefault(item => item.Item.Name == tabName);
        }

        public TabItemRuntime AddTab(TabItem tabItem)
        {
            //creator tab button.  default. ribbon tab button or toolbar button.
            TabItemRuntime tabItemRt = Control.CreateTab(tabItem);
            tabItems.Add(tabItem);
            tabItemRts.Add(tabItemRt);

            // A tab without groups is still recorded, and its ButtonGroupRts stays null.
            if (tabItem.ButtonGroups == null || tabItem.ButtonGroups.Count == 0)
                return tabItemRt;


            //init tabITem button runtimes.
            tabItemRt.ButtonGroupRts = new List<TabButtonGroupRuntime>();
            for(int i=0;i< tabItem.ButtonGroups.Count;i++)
            {
                TabButtonGroup buttonGroup = tabItem.ButtonGroups[i];
                AddButtonGroup(buttonGroup, tabItemRt);
            };
            return tabItemRt;
        }

        public TabItemRuntime AddButtonGroup(TabButtonGroup btnGroup, TabItemRuntime itemRt)
        {
            TabButtonGroupRuntime tabButtonGroupRt = new TabButtonGroupRuntime();
            // The panel creates the group's runtime. The item's list is created on first use, so
            // AddTabButtonGroup works on tabs that started without groups.
            tabButtonGroupRt = itemRt.TabPanel.CreateButtonGroup(btnGroup);
            if (itemRt.ButtonGroupRts == null)
                itemRt.ButtonGroupRts = new List<TabButtonGroupRuntime>();
            itemRt.ButtonGroupRts.Add(tabButtonGroupRt);
            return itemRt;
        }
        public void RemoveButtonGroup(TabButtonGroup btnGroup, TabItemRuntime itemRt)
        {
            // Groups are matched by reference. The group must be present, because its TableLayout
            // is read before any check.
            var tabButtonGroupRt = itemRt.ButtonGroupRts.FirstOrDefault(x => x.ButtonGroup == btnGroup);
            itemRt.TabPanel.RemoveButtonGroup(tabButtonGroupRt.TableLayout);
            if (itemRt.ButtonGroupRts.Contains(tabButtonGroupRt))
                itemRt.ButtonGroupRts.Remove(tabButtonGroupRt);
        }
        public void RemoveTab(TabItem item)
        {
            // The control is asked to remove the tab first, even when the item is not tracked
            // here. Both parallel lists are then cleaned.
            Control.RemoveTab(item);
            var ctrl = tabItemRts.FirstOrDefault(x => x.Item == item);
            if (tabItems.Contains(item))
                tabItems.Remove(item);
            if (ctrl != null && tabItemRts.Contains(ctrl))
                tabItemRts.Remove(ctrl);
        }        
        public void SetTabVisible(TabItem item, bool visible)
        {

        }
        public TabItem GetSelectedTab()
        { 
            return null;
        }
        public void SetTabSelected(TabItem item)
        {
            // Selection is delegated entirely to the control.
            Control.SetTabSelected(item);
        }
        public TabItem GetTabItem(string name)
        {
            return tabItems.FirstOrDefault(x => x.Name == name);
        }
        public void AddTabButtonGroup(TabItem tabItem, TabButtonGroup btnGroup)
        {
            // An untracked tab item is ignored silently.
            var itemRt = tabItemRts.FirstOrDefault(x => x.Item == tabItem);
            if (itemRt != null)
                AddButtonGroup(btnGroup, itemRt);
        }
        public void RemoveTabButtonGroup(TabItem tabItem, TabButtonGroup btnGroup)
        {
            var itemRt = tabItemRts.FirstOrDefault(x => x.Item == tabItem);
            if (itemRt != null)
                RemoveButtonGroup(btnGroup, itemRt);
        }
    }
}
