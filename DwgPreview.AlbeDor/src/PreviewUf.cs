/*
 * Makes a hash-checked copy of a drawing in a new directory and builds pixel strips for a
 * rectangular border overlay. Create hashes the source, optionally matches it to an expected
 * SHA-256, copies it to "Input" plus its extension, then rehashes both files. Verify later
 * rechecks both files against that stored hash. Border maps a world rectangle through the viewport
 * transform, widens it by a margin and splits it into edge strips clipped to the viewport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace DwgPreview.AlbeDor;

internal sealed record DrawingSnapshot(string SourcePath, string Directory, string CopyPath, string Sha256)
{
    internal static DrawingSnapshot Create(string sourcePath, string directory, string? expectedSha256)
    {
        sourcePath = Path.GetFullPath(sourcePath); directory = Path.GetFullPath(directory);
        string extension = DrawingInput.ExtensionOf(sourcePath);
        // The snapshot directory must not exist yet, whether as a directory or a file, so no older
        // files can mix into it.
        if (System.IO.Directory.Exists(directory) || File.Exists(directory)) throw new IOException("预览快照目录必须是新目录。");
        string before = HashFile(sourcePath);
        if (expectedSha256 is not null && !string.Equals(before, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("源图纸与要求的版本不同。");
        System.IO.Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, "Input" + extension);
        // Other processes may keep writing or deleting the source while it is read, so the hashes
        // on the next lines check the result.
        using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(target);
        // Rehashing both the copy and the source catches a change made to the source during the
        // copy.
        if (HashFile(destination) != before || HashFile(sourcePath) != before) throw new IOException("复制期间源图纸已改变，请重新打开。");
        return new DrawingSnapshot(sourcePath, directory, destination, before);
    }
    internal static string HashFile(string path) { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return PreviewCompatibility.Sha256(stream); }
    internal void Verify() { if (HashFile(SourcePath) != Sha256 || HashFile(CopyPath) != Sha256) throw new InvalidDataException("源图纸或预览副本已改变，请重新打开。"); }
}

internal readonly record struct OverlayStrip(int X, int Y, int Width, int Height);
internal static class OverlayRasterizer
{
    internal static OverlayStrip[] Border(ViewportTransform transform, WorldRectangle bounds, int margin, int thickness)
    {
        if (margin < 0) throw new ArgumentOutOfRangeException(nameof(margin));
        if (thickness < 1) throw new ArgumentOutOfRangeException(nameof(thickness));
        // The MinX/MaxY corner gives the left and top pixel, and the MaxX/MinY corner gives the
        // right and bottom pixel.
        var upper = transform.CadToPixel(bounds.MinX, bounds.MaxY); var lower = transform.CadToPixel(bounds.MaxX, bounds.MinY);
        double left = Math.Floor(upper[0]) - margin, top = Math.Floor(upper[1]) - margin;
        // Example: corners (10.4, 20.6) and (50.2, 60.1) with margin 2 give left 8, top 18, width
        // 51+2-8=45, height 61+2-18=45.
        double width = Math.Max(1, Math.Ceiling(lower[0]) + margin - left), height = Math.Max(1, Math.Ceiling(lower[1]) + margin - top);
        var result = new List<OverlayStrip>();
        // Thickness is capped at the box size, so opposite strips never extend past the box.
        double horizontal = Math.Min(thickness, width), vertical = Math.Min(thickness, height);
        Add(left, top, width, vertical); Add(left, top + height - vertical, width, vertical); Add(left, top, horizontal, height); Add(left + width - horizontal, top, horizontal, height);
        return result.ToArray();
        // Each strip is clipped to the viewport, and a strip left with no area is dropped, so from
        // zero to four strips come back.
        void Add(double x, double y, double w, double h) { double left = Math.Max(0, x), top = Math.Max(0, y), right = Math.Min(transform.WidthPixels, x + w), bottom = Math.Min(transform.HeightPixels, y + h); if (right > left && bottom > top) result.Add(new OverlayStrip((int)left, (int)top, (int)(right - left), (int)(bottom - top))); }
    }
}
