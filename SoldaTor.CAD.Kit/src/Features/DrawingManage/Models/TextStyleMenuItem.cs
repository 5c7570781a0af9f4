using Autodesk.AutoCAD.DatabaseServices;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///  文字样式菜单项
/// </summary>
public class TextStyleMenuItem
{
    /// <summary>
    ///  文字样式名称
    /// </summary>
    public string TextStyleName { get; set; }

    /// <summary>
    ///  文字样式的 ObjectId
    /// </summary>
    public ObjectId ObjectId { get; set; }
}
