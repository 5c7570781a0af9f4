/*
 * Loads the profile's custom window icon as a frozen WPF image, returning null whenever there is
 * no icon or it can't be used so callers keep the built-in one. Path checks are left to
 * ViewerProfile.ResolveWindowIconPath; rejections there and decode failures here become logged
 * warnings, not exceptions, and only a null profile throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FeishuDocViewer
{
    internal static class ViewerWindowIcon
    {
        public static ImageSource TryLoad(ViewerProfile profile, string viewerBaseDirectory)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            string iconPath;
            try
            {
                iconPath = profile.ResolveWindowIconPath(viewerBaseDirectory);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is InvalidDataException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException ||
                exception is SecurityException)
            {
                ViewerLog.Warning("已忽略无效的自定义窗口图标“" + profile.WindowIconPath + "”: " + exception.Message);
                // A rejected path is logged with the raw configured value, not the resolved one.
                return null;
            }
            if (iconPath == null)
            {
                return null;
            }

            try
            {
                using (FileStream stream = new FileStream(iconPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad caching decodes the pixels now so the image outlives the stream
                    // closed by the using block; for a multi-frame .ico the frame with the largest
                    // pixel area wins, e.g. 256x256 over 32x32.
                    BitmapFrame icon = BitmapDecoder
                        .Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                        .Frames
                        .OrderByDescending(candidate => candidate.PixelWidth * candidate.PixelHeight)
                        .First();
                    // Freezing makes the image read-only so it can be used from threads other than
                    // the one that loaded it.
                    icon.Freeze();
                    return icon;
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is FormatException ||
                exception is InvalidOperationException ||
                exception is NotSupportedException)
            {
                ViewerLog.Warning("无法加载自定义窗口图标“" + profile.WindowIconPath + "”，继续使用内置图标: " + exception.Message);
                return null;
            }
        }
    }
}
