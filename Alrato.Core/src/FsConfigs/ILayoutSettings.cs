namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// Minimum sizes for panel layout; the last two members do not apply to walls.
    /// </summary>
    public interface ILayoutSettings
    {
        /// <summary>
        /// 最小板件宽度
        /// </summary>
        double MinPanelWidth { get; }
        /// <summary>
        /// 最小排板长度
        /// </summary>
        double MinPanelLength { get; }
       
        /// <summary>
        /// 是否允许安规过滤影响排板
        /// </summary>
        bool AllowSpecFilter { get; }        

        //墙面没有这些配置项
        bool ReLayoutRegion { get; }//是否允许因为拼宽影响区域排板   

        double MinReLayoutWidth { get; }//最小再排板宽度

    }
}
