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
        Model
    }
}
