/*
 * Backs the text style management control. It loads style definitions from a configuration store
 * when TextStyleManager provides one, or else from the user JSON file, keeps one per name and
 * shows them as editable items. The commands turn the items back into style infos, add or update
 * drawing styles through TextStyleManager, then persist them and refresh the shared style
 * dictionary. A flag set only after a successful load gates every command, so a failed load cannot
 * be saved over. Errors are logged and shown in a message box instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Common.TextStyleManage.Models;
using SoldaTor.CAD.Common.TextStyleManage.Utils;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Features.TextStyleManage.Models;
using Serilog;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels;

/// <summary>
/// 文字样式管理控件ViewModel
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public partial class TextStyleManageControlViewModel:ObservableObject
{
    #region Property
    /// <summary>
    /// 菜单项
    /// </summary>
    private List<TextStyleMenuItem> _menuItems=[];

    /// <summary>
    /// 样式信息列表
    /// </summary>
    private List<TextStyleInfo> _textStyleInfoList=[];
    /// <summary>
    /// Null when TextStyleManager has no store; every path then falls back to the user or default
    /// JSON file paths on TextStyleManager.
    /// </summary>
    private readonly TextStyleConfigStore? _configurationStore;
    /// <summary>
    /// Official style names, trimmed and matched case-insensitively; items whose names match get a
    /// read-only name.
    /// </summary>
    private readonly HashSet<string> _officialNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only as the last step of a successful InitSource; CanUseConfiguration and
    /// PrepareCurrentStyles both depend on it.
    /// </summary>
    private bool _isConfigurationLoaded;
    
    /// <summary>
    /// 列表源
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextStyleItem> _textStyleItems = [];
    
    /// <summary>
    /// 选择项
    /// </summary>
    [ObservableProperty]
    public TextStyleItem _selectedItem;

    /// <summary>
    /// 运行总数
    /// </summary>
    [ObservableProperty]
    public int _runningNum;

    /// <summary>
    /// 运行成功
    /// </summary>
    [ObservableProperty]
    public int _runningSuccessNum;

    /// <summary>
    /// 运行失败数
    /// </summary>
    [ObservableProperty]
    public int _runningFailNum;
    #endregion
    
    #region Constructor

    /// <summary>
    /// 构造函数
    /// </summary>
    public TextStyleManageControlViewModel()
    {
        _configurationStore = TextStyleManager.ConfigurationStore;
        InitSource();
    }
    #endregion


    #region Method

    /// <summary>
    /// 初始化源
    /// </summary>
    private void InitSource()
    {
        try
        {
            _textStyleInfoList = _configurationStore?.Load()
                ?? TextStyleConfigUtil.GetStyleInfosFromJsonFile(TextStyleManager.UserConfigPath);
            // Official names are only known through the store, so without one no item is marked
            // read-only for that reason.
            if (_configurationStore != null)
            {
                foreach (var style in _configurationStore.ReadOfficialStyles())
                    _officialNames.Add(style.StyleName.Trim());
            }
            // Keeps the first entry per exact style name; this grouping is case-sensitive, so
            // ["Text", "Text", "text"] becomes ["Text", "text"], unlike the case-insensitive name
            // lookups elsewhere.
            _textStyleInfoList = _textStyleInfoList
                .GroupBy(info => info.StyleName)
                .Select(group => group.First())
                .ToList();
            TextStyleItems = ConvertItemSource(_textStyleInfoList);
            SelectedItem = TextStyleItems.FirstOrDefault();
            TextStyleManager.UpdateTextStyleDictionary(_textStyleInfoList);
            // Any exception above skips this line, leaving all four commands disabled for the life
            // of this instance.
            _isConfigurationLoaded = true;
        }
        catch (Exception innerException)
        {
            Log.Error("初始化界面数据失败: {@Exception}", innerException);
            // The control still opens with whatever was assigned before the failure, but it cannot
            // save or generate.
            MessageBox.Show($"初始化界面数据失败，原因：{innerException.Message}","错误");
        }
    }

    /// <summary>
    /// 将ObservableCollection转为ItemSource
    /// </summary>
    /// <param name="infoList">列表原</param>
    private ObservableCollection<TextStyleItem> ConvertItemSource(List<TextStyleInfo> infoList)
    {
        // 1. 将TextStyleInfo转为TextStyleItem
        var itemsList = infoList.Select(ToTextStyleItem);
        // 2. 统一转为ObserverdCollection
        var retObCollection = new ObservableCollection<TextStyleItem>();
        foreach (var item in itemsList) retObCollection.Add(item);

        // 4. 返回
        return retObCollection;
    }

    /// <summary>
    /// ToTextStyleItem
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    public TextStyleItem ToTextStyleItem(TextStyleInfo info)
        => new()
        {
            TextStyleTag = info.TextStyleTag,
            StyleMeaning = info.StyleMeaning,
            StyleName = info.StyleName,
            FontName = info.FontName,
            IsUseBigFont = info.IsUseBigFont,
            BigFontName = info.BigFontName,
            FontHeight = info.FontHeight,
            FontHeightForPrint = info.FontHeightForPrint,
            XScale = info.XScale,
            FontStyle = info.FontStyle,
            Annotative = info.Annotative,
            PaperOrientation = info.PaperOrientation,
            UpsideDown = info.UpsideDown,
            Backwards = info.Backwards,
            IsVertical = info.IsVertical,
            ObliquingAngle = info.ObliquingAngle,
            IsNameReadOnly = _officialNames.Contains(info.StyleName?.Trim() ?? string.Empty)
                || string.Equals(info.StyleName, "_Standard", StringComparison.OrdinalIgnoreCase),
        };

    /// <summary>
    /// TextStyleItemConvert
    /// </summary>
    /// <param name="itemList"></param>
    /// <returns></returns>
    private List<TextStyleInfo> ConvertStyleInfos(ObservableCollection<TextStyleItem> itemList)
        => itemList.Select(styleInfo => styleInfo.ToTextStyleInfo()).ToList();

    /// <summary>
    /// Shared CanExecute for all four commands.
    /// </summary>
    private bool CanUseConfiguration() => _isConfigurationLoaded;

    private List<TextStyleInfo> PrepareCurrentStyles()
    {
        // Repeats the CanExecute check for callers that reach this without going through a
        // command.
        if (!_isConfigurationLoaded)
            throw new InvalidOperationException("文字样式配置尚未成功加载，不能保存或生成样式。请先修复配置文件后重新打开。");
        var styles = ConvertStyleInfos(TextStyleItems);
        // The store may adjust the list before saving; without a store the converted items are
        // used unchanged.
        return _configurationStore?.PrepareForSave(styles) ?? styles;
    }

    private void SaveCurrentStyles(List<TextStyleInfo> styles)
    {
        // The store returns the list it actually saved, and that list, not the caller's, goes to
        // the dictionary and the cached list.
        if (_configurationStore != null)
            styles = _configurationStore.Save(styles);
        else
            TextStyleConfigUtil.SetJsonFile(styles, TextStyleManager.UserConfigPath);
        TextStyleManager.UpdateTextStyleDictionary(styles);
        _textStyleInfoList = styles;
        // Only the store path rebuilds the items, since the saved list may differ from what is
        // shown; selection is restored by case-insensitive name, else the first item.
        if (_configurationStore != null)
        {
            var selectedName = SelectedItem?.StyleName;
            TextStyleItems = ConvertItemSource(styles);
            SelectedItem = TextStyleItems.FirstOrDefault(item => string.Equals(item.StyleName, selectedName, StringComparison.OrdinalIgnoreCase))
                ?? TextStyleItems.FirstOrDefault();
        }
    }
    #endregion

    #region Command

    /// <summary>
    /// 生成新增
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseConfiguration))]
    private void GenerateAdd()
    {
        try
        {
            // Throws when the configuration is not loaded, which the catch below reports as a
            // generate failure.
            var currentStyles = PrepareCurrentStyles();
            foreach (var styleInfo in currentStyles)
            {
                // Only named styles that are missing from the drawing are created; existing ones
                // are left as they are.
                if (!string.IsNullOrEmpty(styleInfo.StyleName) &&
                    !TextStyleManager.CheckStyleExist(styleInfo.StyleName))
                {
                    TextStyleManager.AddStyleByStyleInfo(styleInfo);
                }
            }
            // The configuration is saved even when no style was added.
            SaveCurrentStyles(currentStyles);
            MessageBox.Show("生成完成,正在保存当前配置。","提示");
        }
        catch (Exception innerException)
        {
            Log.Error("补充生成失败: {@Exception}", innerException);
            MessageBox.Show("补充生成失败", "错误");
        }
    }

    /// <summary>
    /// 生成替换
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseConfiguration))]
    private void GenerateReplace()
    {
        try
        {
            var currentStyles = PrepareCurrentStyles();
            foreach (var styleInfo in currentStyles)
            {
                // The reverse of the add command: only named styles already in the drawing are
                // overwritten, and missing ones are not created.
                if (!string.IsNullOrEmpty(styleInfo.StyleName) &&
                    TextStyleManager.CheckStyleExist(styleInfo.StyleName))
                {
                    TextStyleManager.UpdateStyleByStyleModel(styleInfo);
                }
            }
            SaveCurrentStyles(currentStyles);
            MessageBox.Show("生成完成,正在保存当前配置。", "提示");
        }
        catch (Exception innerException)
        {
            Log.Error("覆盖生成失败: {@Exception}", innerException);
            MessageBox.Show("覆盖生成失败", "错误");
        }
    }

    /// <summary>
    /// 保存配置
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseConfiguration))]
    private void SaveConfig()
    {
        try
        {
            // Saving alone leaves the drawing's styles unchanged and only persists and refreshes
            // the dictionary.
            SaveCurrentStyles(PrepareCurrentStyles());
            MessageBox.Show("保存成功。", "提示");
        }
        catch (Exception innerException)
        {
            Log.Error("保存配置文件失败: {@Exception}", innerException);
            MessageBox.Show("保存配置文件失败", "错误");
        }
    }

    /// <summary>
    /// 恢复默认配置
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseConfiguration))]
    private void RecoverDefault()
    {
        try
        {
            // With a store, RestoreOfficial gets the current items and returns the restored list;
            // without one the default JSON file is reread. Nothing is saved or pushed to the
            // dictionary here, so the result is only on screen until a save or generate command
            // runs.
            _textStyleInfoList = _configurationStore?.RestoreOfficial(
                    ConvertStyleInfos(TextStyleItems))
                ?? TextStyleConfigUtil.GetStyleInfosFromJsonFile(TextStyleManager.DefaultConfigPath);
            TextStyleItems = ConvertItemSource(_textStyleInfoList);
            SelectedItem = TextStyleItems.FirstOrDefault();
        }
        catch (Exception innerException)
        {
            Log.Error("恢复默认失败: {@Exception}", innerException);
            MessageBox.Show("恢复默认失败", "错误");
        }
    }
    #endregion
}
