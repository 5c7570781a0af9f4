using AlbeDor.Core;
using System.Drawing;

/// <summary>
/// Display model for one component's detail view, combining local definition data with remote
/// catalog state.
/// </summary>
public class Com_CategoryDetails
{
    public string OpenLocalPath { get; set; } = "打开路径";

    public bool CanOpenLocalPath { get; set; } = true;

    public bool CanLoadComponent { get; set; } = true;

    /// <summary>
    /// This class never disposes ThumbnailImg, so whoever assigns the image keeps responsibility
    /// for its lifetime.
    /// </summary>
    public Image ThumbnailImg { get; set; }
    /// <summary>
    /// 最后修改时间
    /// </summary>
    public string Modifydata { get; set; }
    /// <summary>
    /// 构件名称
    /// </summary>
    public string ComName { get; set; }
    /// <summary>
    /// 构件来源 当前 内置 云端
    /// </summary>
    public string ComSource { get; set; }
    /// <summary>
    /// 专业名称
    /// </summary>
    public string ComMajor { get; set; }
    /// <summary>
    /// 当前版本
    /// </summary>
    public string CurrentVersion { get; set; }
    /// <summary>
    /// 构件库本地安装路径
    /// </summary>
    public string ComPath { get; set; }

    /// <summary>
    /// 构件库远程相对路径
    /// </summary>
    public string ComRelativePath { get; set; }
    /// <summary>
    /// 构件大小
    /// </summary>
    public string ComSize { get; set; }

    /// <summary>
    /// 安装状态
    /// </summary>
    public string InstallStatus { get; set; }

    public RemoteComponentItemInfo RemoteComponentInfo { get; set; }

    public LcComDefJsonDataInfo ComDefJsonDataInfo { get; set; }
}
