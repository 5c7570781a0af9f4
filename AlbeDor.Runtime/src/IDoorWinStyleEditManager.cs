using AlbeDor.Core;
using AlbeDor.MathLib;
using Newtonsoft.Json.Linq;
using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 门样式
    /// </summary>
    public interface IDoorWinStyleEditManager:IWindow
    {
        /// <summary>
        /// 初始化
        /// </summary>
        event Action OnInit;
        /// <summary>
        /// 确认点击
        /// </summary>
        event Action OnConfirm;
        /// <summary>
        /// 设置为默认
        /// </summary>
        event Action SetDefaultLayer;
        /// <summary>
        /// 重新设置构件主窗口宽、高、埋深度
        /// </summary>
        event Action<(double width,double height,double bottom,double bottomLeft)> ResetWidthHeight;
        /// <summary>
        /// 关闭
        /// </summary>
        void CloseControl();
        /// <summary>
        /// 加载参数
        /// </summary>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="name"></param>
        void LoadParams(double height, double width, string name,string doorWinName, DocumentRuntime docRt, bool hostIsCornerOrBanner, long styleId,long style);
        /// <summary>
        /// 获取全局统一更换样式 
        /// </summary>
        bool IsGlobalChangeStyle { get; }
        /// <summary>
        /// 宽
        /// </summary>
        double Width { get; set; }
        /// <summary>
        /// 高
        /// </summary>
        double Height { get; set; }
        /// <summary>
        /// 样本名称
        /// </summary>
        string DoorWinName { get; set; }
        /// <summary>
        /// 载入默认图层设置
        /// </summary>
        void LoadDefaultLayerSetting();
        /// <summary>
        /// 实际宽度
        /// </summary>
        double ActualWidth { get; }
        /// <summary>
        /// 实际高度
        /// </summary>
        double ActualHeight { get; }
    }
}
