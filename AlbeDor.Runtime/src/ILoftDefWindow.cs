using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Loft definition window with the same action, name and uuid members as IExtrudeDefWindow.
    /// </summary>
    public interface ILoftDefWindow:IWindow
    {
        /// <summary>
        /// 当前动作
        /// </summary>
        string CurrentAction { get; set; }
        /// <summary>
        /// 拉伸名称
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// uuid值
        /// </summary>
        string Uuid { get; set; }
    }
}
