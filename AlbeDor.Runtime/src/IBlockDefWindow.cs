using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IBlockDefWindow:IWindow
    {
        /// <summary>
        /// 当前动作
        /// </summary>
        string CurrentAction { get; set; }
        /// <summary>
        /// 底边中点
        /// </summary>
        Vector2 BasePoint { get; set; }
        /// <summary>
        /// The elements that make up the block definition.
        /// </summary>
        List<LcElement> Elements { get; set; }
        /// <summary>
        /// 自定义一个名称
        /// </summary>
        string BlockName { get; set; }
        /// <summary>
        /// 是否替代
        /// </summary>
        bool IsReplace { get; set; }
        /// <summary>
        /// Shows a message to the user.
        /// </summary>
        void ShowMessage();
    }
}
