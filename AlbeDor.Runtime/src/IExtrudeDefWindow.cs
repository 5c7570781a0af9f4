using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public interface IExtrudeDefWindow:IWindow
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
        /// <summary>
        /// 上缩放值
        /// </summary>
        double TopScale { get; set; }
        /// <summary>
        /// Bottom scale, paired with TopScale.
        /// </summary>
        double BottomScale { get; set; }
    }
}
