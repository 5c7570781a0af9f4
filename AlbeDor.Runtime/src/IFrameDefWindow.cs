using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 图框定义窗口
    /// </summary>
    public interface IFrameDefWindow:IWindow
    {
        /// <summary>
        /// 当前动作
        /// </summary>
        string CurrentAction { get; set; }

        /// <summary>
        /// Bounding box of the frame.
        /// </summary>
        Box2 Box { get; set; }
        /// <summary>
        /// 底边中点
        /// </summary>
        Vector2 BasePoint { get; set; }
        /// <summary>
        /// The elements of the frame.
        /// </summary>
        List<LcElement> Elements { get; set; }
        /// <summary>
        /// 自定义一个名称
        /// </summary>
        string FrameName { get; set; }

        /// <summary>
        /// 窗框属性
        /// </summary>
        Dictionary<string,object> FrameProperties { get; set; }

        /// <summary>
        /// Scale kept as an integer.
        /// </summary>
        int FrameScale { get; set; }
    }
}
