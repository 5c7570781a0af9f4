using System;
using System.ComponentModel;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 指令适用状态
    /// </summary>
    [Flags]
    public enum CommandUsage
    {
        /// <summary>
        /// With Flags and implicit numbering, None is 0, Drawing 1 and Model 2, so Drawing|Model is
        /// 3.
        /// </summary>
        [Description("无")]
        None,
        [Description("二维绘图")]
        Drawing,
        [Description("三维模型")]
        Model,
        /// <summary>
        /// Command, Element and Internal commands all run on the 2D drawing editor (their actions
        /// take it as DrawingEditRuntime), so they are registered with the Drawing commands.
        /// </summary>
        [Description("命令")]
        Command = 4,
        [Description("图元")]
        Element = 8,
        [Description("内部")]
        Internal = 16
    }
}
