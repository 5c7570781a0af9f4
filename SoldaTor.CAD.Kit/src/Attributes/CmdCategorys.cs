/*
 * Flag enums that tag a command as Wall, Roof or RainAwning work, and as DetailDrawing or Budget
 * output.
 */
using System;

namespace SoldaTor.CAD.Kit.Attributes
{
    [Flags]
    public enum CmdCategoryWallRoof
    {
        None = 0,

        Wall = 1 << 1,

        Roof = 1 << 2,

        /// <summary>
        /// 采光顶
        /// </summary>
        RainAwning = 1 << 3,
    }

    [Flags]
    public enum CmdCategoryDetailOrBudget
    {
        None = 0,

        DetailDrawing = 1 << 0,

        Budget = 1 << 1,
    }
}
