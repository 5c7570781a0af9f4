/*
 * PrefixConfig holds the ordered prefix items, with the position in Items fixing which prefix each
 * item controls. CreateDefault builds the five-item set that PrefixConfigManager.LoadConfig
 * accepts and falls back to. Clone copies each item through its own Clone, so editing the copy
 * leaves the original list and items untouched. TextStyleMenuItem pairs a text style name with the
 * database ObjectId used to reach that style.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///     前缀配置数据模型。
/// </summary>
public class PrefixConfig
{
    /// <summary>
    ///     前缀项列表
    /// </summary>
    public List<PrefixConfigItem> Items { get; set; } = new();

    /// <summary>
    ///     创建默认配置
    /// </summary>
    public static PrefixConfig CreateDefault()
    {
        // Keys CustomPrefix_1 to CustomPrefix_5 all start enabled. CustomName stays empty, so each
        // DisplayName shows its default name such as "前缀1".
        return new PrefixConfig
        {
            Items = new List<PrefixConfigItem>
            {
                new()
                {
                    PrefixKey = "CustomPrefix_1",
                    DefaultName = "前缀1",
                    IsEnabled = true
                },
                new()
                {
                    PrefixKey = "CustomPrefix_2",
                    DefaultName = "前缀2",
                    IsEnabled = true
                },
                new()
                {
                    PrefixKey = "CustomPrefix_3",
                    DefaultName = "前缀3",
                    IsEnabled = true
                },
                new()
                {
                    PrefixKey = "CustomPrefix_4",
                    DefaultName = "前缀4",
                    IsEnabled = true
                },
                new()
                {
                    PrefixKey = "CustomPrefix_5",
                    DefaultName = "前缀5",
                    IsEnabled = true
                }
            }
        };
    }

    /// <summary>
    ///     创建深拷贝
    /// </summary>
    public PrefixConfig Clone()
    {
        // The new list holds new items, so adding, removing or editing on the copy does not affect
        // this config.
        return new PrefixConfig
        {
            Items = this.Items.Select(item => item.Clone()).ToList()
        };
    }
}

/// <summary>
///     文本样式菜单项
/// </summary>
public class TextStyleMenuItem
{
    /// <summary>
    ///     文本样式名称
    /// </summary>
    public string? TextStyleName { get; set; }

    /// <summary>
    ///     文本样式对象ID，用于操作数据库中的文本样式对象
    /// </summary>
    public ObjectId ObjectId { get; set; }
}
