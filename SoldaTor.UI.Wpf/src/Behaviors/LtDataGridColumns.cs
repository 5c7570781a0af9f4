/*
 * Lets XAML turn on a DataGrid column chooser through this type. The property is this class added
 * as an owner of the shared DataGridColumns property, and every accessor here, plus the menu
 * factory, forwards to that shared class, which holds the value and the behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using Alrato.UI.Wpf.Behaviors;

namespace SoldaTor.UI.Wpf.Behaviors;

/// <summary>請求Fs試算-客戶端使用的 DataGrid 欄位顯示選取行為。</summary>
public static class LtDataGridColumns
{
    /// <summary>包裝共用 DataGrid 欄位行為的屬性路由。</summary>
    public static readonly DependencyProperty EnableColumnChooserProperty = DataGridColumns.EnableColumnChooserProperty.AddOwner(
        typeof(LtDataGridColumns));

    /// <summary>讀取 DataGrid 是否啟用欄位顯示選取功能。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <returns>是否啟用欄位顯示選取功能。</returns>
    public static bool GetEnableColumnChooser(DependencyObject obj)
    {
        return DataGridColumns.GetEnableColumnChooser(obj);
    }

    /// <summary>設定 DataGrid 是否啟用欄位顯示選取功能。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <param name="value">是否啟用欄位顯示選取功能。</param>
    public static void SetEnableColumnChooser(DependencyObject obj, bool value)
    {
        // AddOwner returns the same DependencyProperty instance, so the shared setter writes the
        // very value that EnableColumnChooserProperty reads.
        DataGridColumns.SetEnableColumnChooser(obj, value);
    }

    /// <summary>
    /// Internal, so only this assembly can call it; it hands back whatever ContextMenu the shared
    /// code builds for the grid.
    /// </summary>
    internal static ContextMenu CreateColumnChooserMenu(DataGrid grid)
    {
        return DataGridColumns.CreateColumnChooserMenu(grid);
    }
}
