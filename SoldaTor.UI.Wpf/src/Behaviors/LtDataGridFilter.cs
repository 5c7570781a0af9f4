using System.Windows;
using Alrato.UI.Wpf.Behaviors;

namespace SoldaTor.UI.Wpf.Behaviors;

/// <summary>請求Fs試算-客戶端使用的 DataGrid 即時關鍵字過濾行為。</summary>
public static class LtDataGridFilter
{
    /// <summary>包裝共用 DataGrid 過濾行為的文字屬性路由。</summary>
    public static readonly DependencyProperty FilterTextProperty = DataGridFilter.FilterTextProperty.AddOwner(
        typeof(LtDataGridFilter));

    /// <summary>包裝共用 DataGrid 過濾行為的欄位屬性路由。</summary>
    public static readonly DependencyProperty FilterMemberPathsProperty = DataGridFilter.FilterMemberPathsProperty.AddOwner(
        typeof(LtDataGridFilter));

    /// <summary>讀取 DataGrid 附加即時過濾文字。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <returns>過濾文字。</returns>
    public static string GetFilterText(DependencyObject obj)
    {
        // Returns whatever the shared property holds; this wrapper adds no null or whitespace
        // handling.
        return DataGridFilter.GetFilterText(obj);
    }

    /// <summary>設定 DataGrid 附加即時過濾文字。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <param name="value">過濾文字。</param>
    public static void SetFilterText(DependencyObject obj, string? value)
    {
        // Null is accepted and passed through, leaving its meaning, such as clearing the filter,
        // to the shared behavior.
        DataGridFilter.SetFilterText(obj, value);
    }

    /// <summary>讀取 DataGrid 指定可搜尋欄位屬性路徑。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <returns>以半形逗號分隔的屬性路徑。</returns>
    public static string GetFilterMemberPaths(DependencyObject obj)
    {
        // The result is the raw comma-separated string, for example "Name,Code", not split into
        // paths here.
        return DataGridFilter.GetFilterMemberPaths(obj);
    }

    /// <summary>設定 DataGrid 指定可搜尋欄位屬性路徑。</summary>
    /// <param name="obj">附加屬性目標物件。</param>
    /// <param name="value">以半形逗號分隔的屬性路徑。</param>
    public static void SetFilterMemberPaths(DependencyObject obj, string? value)
    {
        // Paths are forwarded unparsed, so trimming, empty entries and duplicates depend on the
        // shared behavior.
        DataGridFilter.SetFilterMemberPaths(obj, value);
    }
}
