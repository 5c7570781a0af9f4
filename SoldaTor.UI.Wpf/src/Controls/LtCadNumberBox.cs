using Alrato.UI.Wpf.Controls;

namespace SoldaTor.UI.Wpf.Controls;

/// <summary>請求Fs試算-客戶端使用的 LT CAD 數值輸入控制項。</summary>
public class LtCadNumberBox : FsNumberBox
{
    /// <summary>決定是否允許保留空白數值。</summary>
    public static readonly System.Windows.DependencyProperty AllowEmptyProperty =
        FsNumberBox.AllowEmptyProperty.AddOwner(typeof(LtCadNumberBox));

    /// <summary>決定滑鼠滾輪是否會改變數值。</summary>
    public static readonly System.Windows.DependencyProperty ChangeValueOnMouseWheelProperty =
        FsNumberBox.ChangeValueOnMouseWheelProperty.AddOwner(typeof(LtCadNumberBox));

    /// <summary>指定格式化顯示時保留的小數位數。</summary>
    public static readonly System.Windows.DependencyProperty DecimalPlacesProperty =
        FsNumberBox.DecimalPlacesProperty.AddOwner(typeof(LtCadNumberBox));

    /// <summary>建立 LT CAD 數值輸入控制項實例。</summary>
    public LtCadNumberBox() { }
}
