/*
 * Holds tab items registered before the UI is built, rejecting duplicate names. It also provides a
 * default button handler that forwards to WindowHandler.
 */
using System.Collections.Generic;
using System;
using AlbeDor.Runtime.Interface;
using AlbeDor.Core;
using System.Linq;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 一级页面标签
    /// </summary>
    public static class TabMenuCreator
    {
        #region Event handlers

        /// <summary>
        /// Forwards to whoever subscribed to WindowHandler, and does nothing when nobody has.
        /// </summary>
        public static readonly EventHandler DefaultHandler = (s, e) =>
        {
            WindowHandler?.Invoke(s, e);
        };


        public static event EventHandler WindowHandler;
        #endregion

        public static List<TabItem> InitTabItems = new List<TabItem>();

        public static void AddInitTabItem(TabItem tabItem)
        {
            // Names are compared exactly, and a duplicate shows a message box and is not added.
            if (InitTabItems.Any(x => x.Name == tabItem.Name))
            {
                AppRuntime.UISystem.ShowMessageBox("Tab名重复" + tabItem.Name, null, LcMessageBoxButtons.OK, LcMessageBoxIcon.None);
                return;
            }
          
            InitTabItems.Add(tabItem);
        }

        internal static int width = 0;
        internal static List<int> tabItemWidth = new List<int>();

    }
}
