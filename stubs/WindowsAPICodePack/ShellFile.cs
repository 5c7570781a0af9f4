// Stand-in for the Windows API Code Pack's ShellFile (the package is not served): the small
// thumbnail is the icon associated with the file, as System.Drawing gives it, at 16 x 16.
using System;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public sealed class ShellFile : IDisposable
    {
        private ShellFile(string path)
        {
            Path = path;
            Thumbnail = new ShellThumbnail(path);
        }

        public string Path { get; }

        public ShellThumbnail Thumbnail { get; }

        // The stand-in holds no shell object; the thumbnail bitmaps it hands out are the caller's.
        public void Dispose()
        {
        }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The file does not exist.", path);
            return new ShellFile(System.IO.Path.GetFullPath(path));
        }
    }

    public sealed class ShellThumbnail
    {
        private const int SmallSize = 16;
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        public Bitmap SmallBitmap
        {
            get
            {
                using var icon = Icon.ExtractAssociatedIcon(_path);
                if (icon == null)
                    return null;
                using var full = icon.ToBitmap();
                return new Bitmap(full, new Size(SmallSize, SmallSize));
            }
        }
    }
}
