using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///     前缀配置项模型，用于前缀配置界面的 DataGrid 绑定。
/// </summary>
public partial class PrefixConfigItem : ObservableObject
{
    /// <summary>
    ///     前缀键（唯一标识）
    /// </summary>
    [ObservableProperty] private string _prefixKey = string.Empty;

    /// <summary>
    ///     默认名称
    /// </summary>
    [ObservableProperty] private string _defaultName = string.Empty;

    /// <summary>
    ///     自定义名称
    /// </summary>
    [ObservableProperty] private string _customName = string.Empty;

    /// <summary>
    ///     是否启用
    /// </summary>
    [ObservableProperty] private bool _isEnabled;

    /// <summary>
    ///     显示名称（优先显示自定义名称，如果没有则显示默认名称）
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(this.CustomName) ? this.CustomName : this.DefaultName;

    /// <summary>
    ///     创建深拷贝
    /// </summary>
    public PrefixConfigItem Clone()
    {
        // Copies all four fields into a new instance. They are strings and a bool, so later edits
        // to the copy never reach the original.
        return new PrefixConfigItem
        {
            PrefixKey = this.PrefixKey,
            DefaultName = this.DefaultName,
            CustomName = this.CustomName,
            IsEnabled = this.IsEnabled
        };
    }
}
