/*
 * WPF value converter that turns a file path into a small Windows shell thumbnail. Convert checks
 * that the value is a string and passes it to ConvertToImage. ConvertToImage gets the shell
 * thumbnail, re-encodes it through PNG into a BitmapImage and returns a Pbgra32 copy. Empty paths,
 * missing files, a null thumbnail or any exception all give null, and ConvertBack throws.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alrato.Core.Converters
{
    public class FileToThumbnailConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string filePath)
            {
                return null; // 绑定值必须是文件路径字符串
            }
            try
            {
                // Any exception from the shell lookup or image decoding is caught below, so the
                // binding gets null instead of an error.
                return ConvertToImage(filePath);
            }
            catch
            {

            }
            return null;   
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();

        public static object ConvertToImage(string filePath)
        {
            // 异常处理：避免文件不存在或格式不支持导致的崩溃
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            using var shellfile = ShellFile.FromFilePath(filePath);
            using var bitmap = shellfile.Thumbnail.SmallBitmap;

            if (bitmap is null)
            {
                return null;
            }

            // 令图片显示出透明效果
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad decodes the whole stream inside EndInit, so the MemoryStream can be
                // disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmapImage.EndInit();

                return new FormatConvertedBitmap(bitmapImage, PixelFormats.Pbgra32, null, 0);
            }
        }
    }
}
