using System.Windows;
using Alrato.UI.Wpf.Behaviors;

namespace SoldaTor.UI.Wpf.Behaviors;

/// <summary>請求Fs試算-客戶端使用的 DataGrid 剪貼簿行為。</summary>
public static class LtDataGridClipboard
{
    /// <summary>包裝共用 DataGrid 剪貼簿行為的屬性路由。</summary>
    public static readonly DependencyProperty EnableCopyProperty = DataGridClipboard.EnableCopyProperty.AddOwner(
        typeof(LtDataGridClipboard));

    /// <summary>讀取 DataGrid 是否啟用複製快捷鍵。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <returns>是否啟用複製快捷鍵。</returns>
    public static bool GetEnableCopy(DependencyObject obj)
    {
        // Reads through the shared accessor because the property is registered on the shared type
        // and only reused here by AddOwner.
        return DataGridClipboard.GetEnableCopy(obj);
    }

    /// <summary>設定 DataGrid 是否啟用複製快捷鍵。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <param name="value">是否啟用複製快捷鍵。</param>
    public static void SetEnableCopy(DependencyObject obj, bool value)
    {
        // Setting through either class writes the same property, so LT and shared XAML stay
        // interchangeable.
        DataGridClipboard.SetEnableCopy(obj, value);
    }
}
