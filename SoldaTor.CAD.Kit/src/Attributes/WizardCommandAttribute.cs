/*
 * Attribute that carries a command's ribbon data: name, icon, button size, order, its WallOrRoof
 * and DetailOrBudget flags, and group names. The constructor fills every field from its arguments,
 * and GroupNames starts with the one group passed in.
 */
using Autodesk.Windows;
using System;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Attributes
{
    public class WizardCommandAttribute : Attribute
    {
        public int Order { get; set; } = 1;
        /// <summary>
        /// The list is get-only, but its contents can still change, so more group names can be
        /// added after construction.
        /// </summary>
        public List<string> GroupNames { get; } = new List<string>();

        public WizardCommandAttribute(string name, string icon, string groupName,
            int order = 1, RibbonItemSize size = RibbonItemSize.Standard,
            CmdCategoryWallRoof wallOrRoof = CmdCategoryWallRoof.None,
            CmdCategoryDetailOrBudget detailOrBudget = CmdCategoryDetailOrBudget.None)
        {
            Name = name;
            Icon = icon;
            Order = order;
            Size = size;
            DetailOrBudget = detailOrBudget;
            WallOrRoof = wallOrRoof;
            GroupNames.Add(groupName);
        }

        public RibbonItemSize Size { get; set; }

        /// <summary>
        /// The constructor never sets this, so it stays null unless set as a named argument or
        /// assigned later.
        /// </summary>
        public string WizardName { get; set; }

        public CmdCategoryDetailOrBudget DetailOrBudget { get; set; }

        public CmdCategoryWallRoof WallOrRoof { get; set; }

        /// <summary>
        /// 显示的命令名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 图标名称
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// 是否显示文字
        /// </summary>
        public bool ShowText { get; set; } = false;

        /// <summary>
        /// The setter is internal, so only code in this assembly can fill the description.
        /// </summary>
        public string Description { get; internal set; }
    }
}
