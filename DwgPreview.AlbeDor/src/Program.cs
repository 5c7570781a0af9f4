/*
 * Opens a drawing for preview in a Windows Forms window after checking the command line and
 * starting the AlbeDor runtime. Before a drawing is read, DrawingSnapshot copies it into a new
 * directory and checks the copy against SHA-256 hashes taken before and after copying.
 * PreparedPreviewInput builds that snapshot on a worker task, reads the copy with AcadSharp only
 * when the session asks for it, and records stage timings. OverlayRasterizer turns drawing bounds
 * into up to four pixel strips that draw a border clipped to the viewport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DwgPreview.AlbeDor.Adapters;

namespace DwgPreview.AlbeDor;

internal static class Program
{
    /// <summary>
    /// Opens the drawing named last on the command line in a preview window. "--runtime DIR" names
    /// the AlbeDor runtime directory; without it the runtime is looked up beside the program.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Only one argument (the drawing) or three with "--runtime" first are accepted; for
        // example "--runtime C:\rt a.dwg" passes, while two arguments or "-x C:\rt a.dwg" print
        // usage and exit with code 2.
        if (args.Length is not (1 or 3) || args.Length == 3 && args[0] != "--runtime")
        {
            Console.Error.WriteLine("usage: DwgPreview.AlbeDor [--runtime DIR] DRAWING");
            return 2;
        }
        Application.EnableVisualStyles();
        // The runtime is initialized before the session loads; the explicit directory is null when
        // "--runtime" was not given.
        RuntimeBootstrap.Initialize(RuntimeLocation.Resolve(AppContext.BaseDirectory,
            args.Length == 3 ? args[1] : null, Environment.GetEnvironmentVariable("DWG_PREVIEW_ALBEDOR_DIRECTORY")));
        using var session = AlbeDorPreviewSession.Load(new PreviewRequest(args[args.Length - 1],
            Path.Combine(Path.GetTempPath(), "DwgPreview", Guid.NewGuid().ToString("N"))));
        // Using declarations dispose in reverse order, so the form is disposed before the session
        // that owns the hosted control.
        using var form = new Form { Text = Path.GetFileName(session.SourcePath), Width = 1280, Height = 800 };
        form.Controls.Add(session.Control);
        Application.Run(form);
        return 0;
    }
}

/// <summary>
/// Records the absolute source path, the snapshot directory, the copied file and the hash that both
/// files must keep.
/// </summary>
internal sealed record DrawingSnapshot(string SourcePath, string Directory, string CopyPath, string Sha256)
{
    internal static DrawingSnapshot Create(string sourcePath, string directory, string? expectedSha256, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        sourcePath = Path.GetFullPath(sourcePath);
        directory = Path.GetFullPath(directory);
        var extension = DrawingInput.ExtensionOf(sourcePath);
        // The path must not exist as a directory or a file, so every snapshot starts empty and the
        // CreateNew open below cannot meet a leftover copy.
        if (System.IO.Directory.Exists(directory) || File.Exists(directory))
            throw new IOException("预览快照目录必须是新目录。");

        // This hash is the reference for every later check. When expectedSha256 is given, it is
        // compared without regard to case and must match before anything is created.
        var before = HashFile(sourcePath, cancellationToken);
        if (expectedSha256 != null &&
            !string.Equals(before, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("源图纸与要求的版本不同。");

        System.IO.Directory.CreateDirectory(directory);
        var copyPath = Path.Combine(directory, "Input" + extension);
        using (var source = new CancellableReadStream(
            sourcePath, FileShare.Read | FileShare.Write | FileShare.Delete, cancellationToken))
        using (var destination = new FileStream(
            copyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }
        // If a writer changed the source during the copy, the copy or the source no longer hashes
        // to the reference and the snapshot is refused.
        if (HashFile(copyPath, cancellationToken) != before ||
            HashFile(sourcePath, cancellationToken) != before)
            throw new IOException("复制期间源图纸已改变，请重新打开。");
        return new DrawingSnapshot(sourcePath, directory, copyPath, before);
    }

    internal static string HashFile(string path, CancellationToken cancellationToken = default)
    {
        using var stream = new CancellableReadStream(
            path, FileShare.Read | FileShare.Write | FileShare.Delete, cancellationToken);
        return PreviewCompatibility.Sha256(stream);
    }

    /// <summary>
    /// Either file can be rechecked at any later time against the hash stored at creation.
    /// </summary>
    internal void Verify(CancellationToken cancellationToken = default)
    {
        if (HashFile(SourcePath, cancellationToken) != Sha256 ||
            HashFile(CopyPath, cancellationToken) != Sha256)
            throw new InvalidDataException("源图纸或预览副本已改变，请重新打开。");
    }
}

internal sealed record PreparedPreviewInput(
    DrawingSnapshot Snapshot,
    IPreparedCadInput? Parsed,
    double ElapsedMs,
    IReadOnlyDictionary<string, double> Timings)
{
    internal static Task<PreparedPreviewInput> CreateAsync(
        PreviewRequest request,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Paths become absolute before Task.Run, so they resolve against the current directory at
        // call time, and the failure context reports full paths.
        request = request with
        {
            SourcePath = Path.GetFullPath(request.SourcePath),
            SnapshotDirectory = Path.GetFullPath(request.SnapshotDirectory),
        };
        return Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            var timings = new Dictionary<string, double>();
            DrawingSnapshot? snapshot = null;
            // Holds the step in progress, so a failure is reported as "snapshot_create" or
            // "acadsharp_read".
            var stage = "snapshot_create";
            try
            {
                progress.Report("正在复制并校验图纸…");
                snapshot = DrawingSnapshot.Create(
                    request.SourcePath, request.SnapshotDirectory, request.ExpectedSourceSha256,
                    cancellationToken);
                timings["snapshot_create"] = stopwatch.Elapsed.TotalMilliseconds;
                var parseStopwatch = Stopwatch.StartNew();
                IPreparedCadInput? prepared = null;
                if (AlbeDorPreviewSession.NeedsAcadSharp(request.SourcePath, request.PreferredEngine))
                {
                    stage = "acadsharp_read";
                    progress.Report("正在读取图纸…");
                    prepared = AcadSharpCadAdapter.ReadInput(snapshot.CopyPath, cancellationToken);
                }
                // "reader" covers only the optional AcadSharp read. When it is skipped, this is
                // near zero and Parsed stays null.
                timings["reader"] = parseStopwatch.Elapsed.TotalMilliseconds;
                cancellationToken.ThrowIfCancellationRequested();
                return new PreparedPreviewInput(
                    snapshot, prepared, stopwatch.Elapsed.TotalMilliseconds, timings);
            }
            catch (Exception exception)
            {
                // Every exception, including cancellation, gets the source path, the snapshot hash
                // if one was made, and the stage attached. A bare throw then rethrows it with its
                // stack intact.
                FailureContext.Attach(exception, new FailureContext(
                    request.SourcePath, snapshot?.Sha256, request.SnapshotDirectory, null,
                    request.PreferredEngine, null, stage, null, null, null));
                throw;
            }
        }, cancellationToken);
    }
}

internal readonly record struct OverlayStrip(int X, int Y, int Width, int Height);

internal static class OverlayRasterizer
{
    internal static OverlayStrip[] Border(ViewportTransform transform, WorldRectangle bounds, int margin, int thickness)
    {
        if (margin < 0) throw new ArgumentOutOfRangeException(nameof(margin));
        if (thickness < 1) throw new ArgumentOutOfRangeException(nameof(thickness));

        // The corner pairing MinX with MaxY supplies the smaller pixel coordinates. Floor and
        // Ceiling widen the box outward: minimum (10.4, 20.7), maximum (50.2, 60.1) and margin 2
        // give x=8, y=18, width 51+2-8=45 and height 61+2-18=45.
        var minimum = transform.CadToPixel(bounds.MinX, bounds.MaxY);
        var maximum = transform.CadToPixel(bounds.MaxX, bounds.MinY);
        var x = Math.Floor(minimum[0]) - margin;
        var y = Math.Floor(minimum[1]) - margin;
        var width = Math.Max(1, Math.Ceiling(maximum[0]) + margin - x);
        var height = Math.Max(1, Math.Ceiling(maximum[1]) + margin - y);
        var result = new List<OverlayStrip>();

        // Clips a strip to 0..WidthPixels and 0..HeightPixels and drops it when nothing remains,
        // so sides off screen add no strip and the result can hold fewer than four.
        static void Add(double x, double y, double w, double h, ViewportTransform t, List<OverlayStrip> strips)
        {
            var left = Math.Max(0, x);
            var top = Math.Max(0, y);
            var right = Math.Min(t.WidthPixels, x + w);
            var bottom = Math.Min(t.HeightPixels, y + h);
            if (right <= left || bottom <= top)
                return;

            strips.Add(new((int)left, (int)top, (int)(right - left), (int)(bottom - top)));
        }

        // Thickness is capped at the box size so strips stay inside it; for example a width of 1
        // with thickness 3 gives vertical strips 1 pixel wide.
        var horizontalHeight = Math.Min(thickness, (double)height);
        var verticalWidth = Math.Min(thickness, (double)width);
        // Strips are added as top, bottom, left, right. The side strips span the full height, so
        // they overlap the top and bottom strips at the corners.
        Add(x, y, width, horizontalHeight, transform, result);
        Add(x, y + height - horizontalHeight, width, horizontalHeight, transform, result);
        Add(x, y, verticalWidth, height, transform, result);
        Add(x + width - verticalWidth, y, verticalWidth, height, transform, result);
        return result.ToArray();
    }
}
