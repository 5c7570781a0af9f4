using System;
using System.Diagnostics;
using System.Windows;
using Serilog;

namespace SoldaTor.Client.Utils;

public static class BrowserHelper
{
    /// <summary>
    /// Opens <paramref name="url"/> in the default browser. When that fails the error is shown;
    /// with <paramref name="allowFallback"/> the address is also put on the clipboard so it can be
    /// pasted into a browser.
    /// </summary>
    public static void OpenExternalUrl(string url, string name, string errorMessage, bool allowFallback = false, ILogger? logger = null)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            (logger ?? Log.Logger).Warning(ex, "打开外部链接失败: {Name} {Url}", name, url);
            var message = errorMessage + "：" + ex.Message;
            if (allowFallback)
            {
                try
                {
                    Clipboard.SetText(url);
                    message += "\n\n" + name + "地址已复制，可粘贴到浏览器打开：\n" + url;
                }
                catch (Exception clipboardError)
                {
                    (logger ?? Log.Logger).Warning(clipboardError, "复制链接失败: {Url}", url);
                    message += "\n\n" + name + "地址：\n" + url;
                }
            }

            MessageBox.Show(message, name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
