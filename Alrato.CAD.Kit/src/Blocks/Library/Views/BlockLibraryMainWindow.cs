/*
 * Reads and caches preview images for a block library and wraps each library entry as a bindable
 * row. BlockLibraryRow exposes an entry's name, category and path, and raises change notifications
 * when its Image or PreviewState is set; directories get a fixed vector folder icon instead of a
 * preview. BlockLibraryThumbnails.Read first tries same-name image files beside the DWG, in the
 * order of its extension list, and then falls back to the thumbnail stored inside the DWG. Decoded
 * images are downscaled and frozen so another thread can use them. Results, including "no preview"
 * and failures, are cached under one lock in a bounded first-in-first-out cache keyed by file
 * sizes and write times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alrato.CAD.Kit.Blocks.Library.Models;
using Alrato.CAD.Kit.Blocks.Library.Services;

namespace Alrato.CAD.Kit.Blocks.Library.Views;

/// <summary>
/// Bindable list row; Name and Category switch on Entry.IsDirectory, and a file with an empty
/// Category is shown as "DWG".
/// </summary>
internal sealed class BlockLibraryRow : INotifyPropertyChanged
{
    private ImageSource? _image;
    private string _previewState;

    internal BlockLibraryEntry Entry { get; }
    public string Name => Entry.IsDirectory ? Entry.Name : Entry.DisplayName;
    public string Category => Entry.IsDirectory ? "文件夹" : Entry.Category.Length == 0 ? "DWG" : Entry.Category;
    public string Path => Entry.Path;
    /// <summary>
    /// These setters raise PropertyChanged on every assignment, even when the value does not
    /// change.
    /// </summary>
    public ImageSource? Image { get => _image; set { _image = value; Changed(nameof(Image)); } }
    public string PreviewState { get => _previewState; set { _previewState = value; Changed(nameof(PreviewState)); } }

    internal BlockLibraryRow(BlockLibraryEntry entry)
    {
        Entry = entry;
        // Directories start with a hint to double-click into them; files start in a waiting state
        // until a preview is read.
        _previewState = entry.IsDirectory ? "双击进入目录" : "等待读取预览";
        if (entry.IsDirectory)
        {
            // Default directory icon is a stable vector resource, not a Windows shell thumbnail.
            var drawing = new DrawingGroup();
            // The tab rectangle (8,12 to 42,30) is drawn first, and the body (8,24 to 104,84)
            // overlaps its lower 6 units, so the body hides the tab's bottom edge.
            drawing.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Goldenrod, null,
                new RectangleGeometry(new Rect(8, 12, 34, 18))));
            drawing.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Gold,
                new System.Windows.Media.Pen(System.Windows.Media.Brushes.DarkGoldenrod, 1),
                new RectangleGeometry(new Rect(8, 24, 96, 60))));
            var image = new DrawingImage(drawing);
            // Freezing makes the drawing immutable, so rows can share it and it can be used across
            // threads.
            image.Freeze();
            // Assigned to the field rather than the property, so the constructor raises no
            // PropertyChanged.
            _image = image;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed class BlockLibraryThumbnails
{
    /// <summary>
    /// List order sets precedence: the first existing sidecar that decodes wins, so .png beats .jpg
    /// beside the same DWG.
    /// </summary>
    private static readonly string[] Extensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".tiff", ".tif"
    };
    /// <summary>
    /// Target size in pixels for the longer side of a decoded preview; Decode picks which side.
    /// </summary>
    private const int DecodePixels = 512;
    // Previews larger than this in either dimension are rejected before the full decode.
    private const int MaximumDimension = 16_384;
    /// <summary>
    /// Maximum number of cached results; once exceeded, the oldest key is evicted.
    /// </summary>
    private const int CacheLimit = 80;
    /// <summary>
    /// Keys ignore case, and a null Image with a message is cached too, so a missing or broken
    /// preview is not re-read until its key changes.
    /// </summary>
    private readonly Dictionary<string, (BitmapSource? Image, string Message)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys in insertion order; this drives the first-in-first-out eviction in Remember.
    /// </summary>
    private readonly Queue<string> _order = new();
    private readonly object _gate = new();

    internal void Clear() { lock (_gate) { _cache.Clear(); _order.Clear(); } }

    internal (BitmapSource? Image, string Message) Read(string path, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Key includes the DWG and every same-name sidecar, so any change to them
        // invalidates the cached preview immediately.
        var diagnostics = new List<string>();

        // Returns an empty string when nothing failed, otherwise a newline followed by one line
        // per failure, appended to the final message.
        string Summary() => diagnostics.Count == 0 ? "" : "\n" + string.Join("\n", diagnostics);

        // Writes the full exception to debug output and keeps only the source and message for the
        // user-facing summary.
        void Trace(string source, Exception exception)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Library.Preview] " + source + " " + exception?.ToString());
            diagnostics.Add(source + "：" + exception!.Message);
        }

        try
        {
            var source = new FileInfo(path);
            // A missing DWG returns immediately and is not cached.
            if (!source.Exists)
                return (null, "DWG 已不存在，请刷新目录。");

            // ChangeExtension swaps only the extension, so "lib\chair.dwg" probes "lib\chair.png",
            // "lib\chair.jpg" and so on.
            var sidecars = Extensions
                .Select(extension => new FileInfo(System.IO.Path.ChangeExtension(path, extension)))
                .Where(file => file.Exists)
                .ToArray();
            // For example "lib\chair.dwg:1024:<ticks>|lib\chair.png:2048:<ticks>"; touching,
            // resizing, adding or deleting any sidecar gives a new key.
            string key = path + ":" + source.Length + ":" + source.LastWriteTimeUtc.Ticks + "|" +
                string.Join("|", sidecars.Select(file =>
                    file.FullName + ":" + file.Length + ":" + file.LastWriteTimeUtc.Ticks));
            lock (_gate)
            {
                // Checked again inside the lock so a cancelled read returns no cached result.
                cancellation.ThrowIfCancellationRequested();
                if (_cache.TryGetValue(key, out var cached))
                    return cached;
            }
            foreach (FileInfo sidecar in sidecars)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    // Sharing write and delete lets other processes keep editing or removing the
                    // file while it is being read.
                    using var stream = new FileStream(sidecar.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    // The 16 MiB cap also keeps the int cast of the length below from overflowing.
                    if (stream.Length > 16_777_216L)
                        throw new InvalidDataException("配图超过 16 MiB");
                    byte[] bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Reads in chunks of at most 64 KiB and checks cancellation between them; a
                    // zero-byte read before the buffer is full means the file shrank, so it
                    // throws.
                    while (offset < bytes.Length)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int count = stream.Read(bytes, offset, Math.Min(65_536, bytes.Length - offset));
                        if (count == 0)
                            throw new EndOfStreamException();
                        offset += count;
                    }
                    // The first sidecar that decodes is cached and returned, with earlier sidecar
                    // failures listed after its name.
                    return Remember(key, Decode(bytes), "同名配图：" + sidecar.Name + Summary(), cancellation);
                }
                catch (Exception ex) when (IsPreviewError(ex))
                {
                    // A failed sidecar is recorded, and the loop moves on to the next extension.
                    Trace(sidecar.Name, ex);
                }
            }
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Reached only when no sidecar produced an image.
                byte[]? bytes = DwgThumbnailReader.Read(stream, cancellation);
                // A null result means the DWG has no stored PNG/BMP thumbnail; that outcome is
                // cached with a null image.
                return bytes == null ? Remember(key, null, "文件没有 PNG/BMP 预览。" + Summary(), cancellation)
                    : Remember(key, Decode(bytes), "DWG 已保存的缩略图" + Summary(), cancellation);
            }
            catch (Exception ex) when (IsPreviewError(ex))
            {
                Trace("DWG", ex);
                // DWG read failures are cached as well, so the same unchanged files are not
                // retried on every request.
                return Remember(key, null, "预览不可用。" + Summary(), cancellation);
            }
        }
        catch (Exception ex) when (IsPreviewError(ex))
        {
            // Failures outside both inner handlers, such as while building the key, return a
            // message without caching anything.
            Trace(path, ex);
            return (null, "预览读取失败。" + Summary());
        }
    }

    /// <summary>
    /// Probes only the header with DelayCreation to check the size, then decodes the same bytes
    /// again, scaled down. Setting one decode dimension keeps the aspect ratio: 2000x1000 becomes
    /// 512x256.
    /// </summary>
    private static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var info = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None).Frames[0];
        if (info.PixelWidth > MaximumDimension || info.PixelHeight > MaximumDimension)
            throw new InvalidDataException("预览图片尺寸过大");
        // The probe moved the stream, so it is rewound before the full decode.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        // OnLoad reads all pixels during EndInit, so the using block can dispose the MemoryStream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Portrait images are limited by height; square and landscape images by width.
        if (info.PixelWidth < info.PixelHeight) image.DecodePixelHeight = DecodePixels;
        else image.DecodePixelWidth = DecodePixels;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Stores a result under the lock unless the read was cancelled, then evicts the oldest keys
    /// until at most CacheLimit remain; for example, the 81st new key evicts the first.
    /// </summary>
    private (BitmapSource? Image, string Message) Remember(string key, BitmapSource? image,
        string message, CancellationToken cancellation)
    {
        lock (_gate)
        {
            cancellation.ThrowIfCancellationRequested();
            // Overwriting an existing key keeps its original place in the eviction order.
            if (!_cache.ContainsKey(key)) _order.Enqueue(key);
            _cache[key] = (image, message);
            while (_order.Count > CacheLimit) _cache.Remove(_order.Dequeue());
        }
        return (image, message);
    }

    /// <summary>
    /// Exceptions listed here become a failed preview with a message; any others propagate to the
    /// caller.
    /// </summary>
    private static bool IsPreviewError(Exception exception) =>
        BlockLibraryCatalog.IsFileError(exception) ||
        exception is NotSupportedException or ArgumentException or InvalidOperationException or
            FormatException or System.Runtime.InteropServices.COMException;
}
