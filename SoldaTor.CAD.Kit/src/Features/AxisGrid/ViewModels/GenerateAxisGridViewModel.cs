/*
 * Backs the axis grid dialog. For each direction it holds the spacing text, numbering mode, start
 * label and label position, plus flags for which directions to generate and an extension length.
 * The static constructor registers these properties with Tracker. The instance constructor loads
 * saved values, and Confirm saves them, so the settings carry over between openings. Confirm and
 * Cancel set the window's DialogResult and IsConfirmed for the caller.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Alrato.Core.PersistenceManager;
using Serilog;
using SoldaTor.CAD.AecEntity.Utils;

namespace SoldaTor.CAD.Kit.Features.AxisGrid.ViewModels;

/// <summary>
/// 轴网参数对话框的 ViewModel
/// </summary>
public sealed partial class GenerateAxisGridViewModel : ObservableObject
{
    #region 静态构造函数 - 配置参数持久化

    /// <summary>
    /// Runs once before the first instance, so the configuration exists before Tracker.Apply is
    /// called. The fixed id makes every instance share one stored record, and only the listed
    /// properties are saved; IsConfirmed is not.
    /// </summary>
    static GenerateAxisGridViewModel()
    {
        Tracker.Configure<GenerateAxisGridViewModel>()
            .Id(_ => "GenerateAxisGridViewModel")
            .Properties(w => new
            {
                w.XSpacingText,
                w.XNumberingMode,
                w.XStartNumber,
                w.XNumberPosition,
                w.YSpacingText,
                w.YNumberingMode,
                w.YStartNumber,
                w.YNumberPosition,
                w.GenerateXAxis,
                w.GenerateYAxis,
                w.ExtensionLength
            });
    }

    #endregion

    public GenerateAxisGridViewModel()
    {
        // 加载轴网参数配置
        try
        {
            // If loading fails, the failure is logged and the field initializer defaults stay in
            // place.
            Tracker.Apply(this);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "加载轴网参数配置时发生错误，使用默认值");
        }
    }

    #region 计算结果

    /// <summary>
    /// 是否确认执行
    /// </summary>
    public bool IsConfirmed { get; private set; }

    #endregion

    #region 命令

    /// <summary>
    /// Comma-separated bay widths, which by default are five bays of 3000. The toolkit generates
    /// public properties such as XSpacingText from these fields.
    /// </summary>
    [ObservableProperty] private string _xSpacingText = "3000,3000,3000,3000,3000";
    [ObservableProperty] private AxisNumberingMode _xNumberingMode;
    [ObservableProperty] private string _xStartNumber = "1";
    [ObservableProperty] private AxisNumberPosition _xNumberPosition;
    [ObservableProperty] private string _ySpacingText = "3000,3000,3000";
    /// <summary>
    /// Y defaults to letter numbering from "A", while X starts at "1".
    /// </summary>
    [ObservableProperty] private AxisNumberingMode _yNumberingMode = AxisNumberingMode.Letters;
    [ObservableProperty] private string _yStartNumber = "A";
    [ObservableProperty] private AxisNumberPosition _yNumberPosition;

    [ObservableProperty] private bool _generateXAxis = true;
    [ObservableProperty] private bool _generateYAxis = true;
    [ObservableProperty] private double _extensionLength = 1000.0;

    /// <summary>
    /// With a null window nothing happens: nothing is saved and IsConfirmed keeps its value.
    /// </summary>
    [RelayCommand]
    private void Confirm(Window? window)
    {
        if (window != null)
        {
            try
            {
                // Saves before closing. A save failure is only logged, and the dialog still closes
                // as confirmed.
                Tracker.Persist(this);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "保存轴网参数配置时发生错误");
            }

            window.DialogResult = true;
            IsConfirmed = true;
        }
    }

    [RelayCommand]
    private void Cancel(Window? window)
    {
        if (window != null)
        {
            window.DialogResult = false;
        }

        // Unlike Confirm, this clears IsConfirmed even when no window is passed.
        IsConfirmed = false;
    }

    #endregion

    #region 解析方法

    /// <summary>
    /// 解析间距文本（逗号分隔）
    /// </summary>
    public double[] ParseSpacings(string spacingText)
    {
        return AxisLineHelper.ParseSpacings(spacingText);
    }

    #endregion
}
