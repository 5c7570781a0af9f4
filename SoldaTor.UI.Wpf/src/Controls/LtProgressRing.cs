using Alrato.UI.Wpf.Controls;

namespace SoldaTor.UI.Wpf.Controls;

/// <summary>請求Fs試算-客戶端使用的 LT 等待進度圈。</summary>
public class LtProgressRing : FsProgressRing
{
    /// <summary>建立等待進度圈實例。</summary>
    public LtProgressRing() { }
}
