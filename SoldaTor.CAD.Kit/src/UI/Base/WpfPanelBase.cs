#nullable enable

using Autodesk.AutoCAD.Windows;
using System;
using System.Windows;

namespace SoldaTor.CAD.Kit.UI.Base;

/// <summary>
/// WPF面板基类 - 封装AutoCAD PaletteSet
/// </summary>
public abstract class WpfPanelBase
{
    /// <summary>
    /// 标识当前是否可以显示
    /// </summary>
    public bool IsEnable
    {
        // While false, both Show and Close do nothing, so the visibility is frozen as it was.
        get;set;
    } = true;

    /// <summary>
    /// 构造函数 - 创建非模态面板，不触发RequestClose
    /// </summary>
    /// <param name="paletteSetName">面板集名称</param>
    /// <param name="paletteGuid">GUID标识</param>
    public WpfPanelBase(string paletteSetName, Guid paletteGuid)
    {
        // 创建非模态PaletteSet，不订阅RequestClose
        PaletteSet = new PaletteSet(paletteSetName, paletteGuid);
        // Subscribes to no close request, so closing is left to AutoCAD's palette behaviour.
        PaletteSetName = paletteSetName;
    }

    /// <summary>
    /// 构造函数 - 使用自动生成的GUID
    /// </summary>
    /// <param name="paletteSetName">面板集名称</param>
    public WpfPanelBase(string paletteSetName)
    {
        // 使用自动生成的GUID创建PaletteSet
        PaletteSet = new PaletteSet(paletteSetName);
        PaletteSetName = paletteSetName;
    }

    /// <summary>
    /// PaletteSet实例
    /// </summary>
    protected PaletteSet PaletteSet
    {
        get; set;
    }

    /// <summary>
    /// PaletteSet名称
    /// </summary>
    private string PaletteSetName
    {
        get; set;
    }

    /// <summary>
    /// 判断当前WPF面板是否可见
    /// </summary>
    /// <returns>如果面板可见则返回true，否则返回false</returns>
    public bool IsVisible => PaletteSet.Visible;

    /// <summary>
    /// 添加WPF面板
    /// </summary>
    /// <param name="panelName">面板名称</param>
    /// <param name="control">WPF控件</param>
    /// <returns>Palette实例</returns>
    public Palette AddWPFPanel(string panelName, UIElement control)
    {
        return AddWPFPanel(panelName, control, null);
    }

    /// <summary>
    /// The Escape callback is accepted but not used in this method.
    /// </summary>
    protected Palette AddWPFPanel(string panelName, UIElement control, Func<bool> tryHandleEscape)
    {
        // 使用AddVisual方法添加WPF控件，不需要转换为System.Windows.Controls.UserControl
        return PaletteSet.AddVisual(panelName, control);
    }

    /// <summary>
    /// 显示PaletteSet
    /// </summary>
    public virtual void Show()
    {
        if (PaletteSet != null && IsEnable)
        {
            PaletteSet.Visible = true;
        }
    }

    /// <summary>
    /// 关闭PaletteSet
    /// </summary>
    public virtual void Close()
    {
        if (PaletteSet != null && IsEnable)
        {
            PaletteSet.Visible = false;
        }
    }
}
