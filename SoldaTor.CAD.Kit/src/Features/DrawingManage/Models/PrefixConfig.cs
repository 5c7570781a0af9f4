/*
 * Data model for five user-editable prefixes. Each PrefixConfigItem carries a key, a default name,
 * an optional custom name and an enabled flag, and PrefixConfig holds the list that is written to
 * and read from JSON. DisplayName falls back to the default name whenever the custom name is
 * blank. Both classes can copy themselves, so an editor can work on a copy and discard it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///  前缀配置项（单个前缀的配置）
/// </summary>
public partial class PrefixConfigItem : ObservableObject
{
    /// <summary>
    ///  前缀键（CustomPrefix_1 ~ CustomPrefix_5）
    /// </summary>
    [ObservableProperty]
    private string _prefixKey = string.Empty;

    /// <summary>
    ///  默认名称
    /// </summary>
    [ObservableProperty]
    private string _defaultName = string.Empty;

    /// <summary>
    ///  自定义名称（如果为空则使用默认名称）
    /// </summary>
    [ObservableProperty]
    private string _customName = string.Empty;

    /// <summary>
    ///  是否启用此前缀
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    ///  显示的名称（如果自定义名称为空则使用默认名称）
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CustomName) ? DefaultName : CustomName;

    /// <summary>
    ///  克隆本实例（用于取消编辑时的数据恢复）
    /// </summary>
    public PrefixConfigItem Clone()
    {
        // A new instance is built from the four stored values; DisplayName needs no copy because
        // it is computed.
        return new PrefixConfigItem
        {
            PrefixKey = PrefixKey,
            DefaultName = DefaultName,
            CustomName = CustomName,
            IsEnabled = IsEnabled
        };
    }
}

/// <summary>
///  前缀配置（包含所有前缀的配置信息）
/// </summary>
public class PrefixConfig
{
    /// <summary>
    ///  前缀项列表
    /// </summary>
    public List<PrefixConfigItem> Items { get; set; } = new();

    /// <summary>
    ///  创建默认配置
    /// </summary>
    public static PrefixConfig CreateDefault()
    {
        // Five items, all enabled with blank custom names, so their DisplayName values run from
        // 前缀1 to 前缀5; the count of five matches what the loader accepts from file.
        return new PrefixConfig
        {
            Items = new List<PrefixConfigItem>
            {
                new() { PrefixKey = "CustomPrefix_1", DefaultName = "前缀1", IsEnabled = true },
                new() { PrefixKey = "CustomPrefix_2", DefaultName = "前缀2", IsEnabled = true },
                new() { PrefixKey = "CustomPrefix_3", DefaultName = "前缀3", IsEnabled = true },
                new() { PrefixKey = "CustomPrefix_4", DefaultName = "前缀4", IsEnabled = true },
                new() { PrefixKey = "CustomPrefix_5", DefaultName = "前缀5", IsEnabled = true }
            }
        };
    }

    /// <summary>
    ///  克隆本实例（用于取消编辑时的数据恢复）
    /// </summary>
    public PrefixConfig Clone()
    {
        // Each item is cloned, so editing the copy leaves the original items untouched.
        return new PrefixConfig
        {
            Items = Items.Select(item => item.Clone()).ToList()
        };
    }
}
