/*
 * Keeps the interactive view rectangle `view` (minX, minY, maxX, maxY in CAD units) renderable and
 * converts between mouse pixels and CAD coordinates through a ViewportTransform rebuilt from that
 * rectangle and the current control size. EnableInteraction has to run first; until it sets
 * `interactive`, DrawView and EnsureViewRange return without doing anything. Each frame, DrawView
 * repairs the range and builds an orthographic camera from the transform. It then renders the
 * scene with highlights and paints the selection and report-row borders as scissored clears.
 * Finally it can copy the back buffer to a new PNG before swapping buffers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;
using ThreeJs4Net;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;

namespace DwgPreview.AlbeDor;

// WinForms input, selection, hit-testing and picture-viewer state for the preview host.
internal sealed partial class PreviewViewport
{
    /// <summary>
    /// A box is valid only when it is non-null and its four corner coordinates pass the
    /// finite-bounds check together.
    /// </summary>
    private static bool ValidBounds(Box2 box) =>
        box is not null && DiagnosticNumbers.BoundsState([
            box.Min.X, box.Min.Y, box.Max.X, box.Max.Y], 2) == "finite";

    /// <summary>
    /// `b` is laid out as [minX, minY, maxX, maxY]. The test is full containment with edges
    /// included, so a box spanning 1..2 passes inside a `b` spanning 0..2.
    /// </summary>
    private static bool Contains(double[] b, Box2 box) =>
        box is not null && ValidBounds(box) &&
        box.Min.X >= b[0] && box.Min.Y >= b[1] && box.Max.X <= b[2] && box.Max.Y <= b[3];

    /// <summary>
    /// Touching edges count as overlap: a box whose Max.X equals b[0] still intersects.
    /// </summary>
    private static bool Intersects(double[] b, Box2 box) =>
        ValidBounds(box) &&
        box.Max.X >= b[0] && box.Max.Y >= b[1] && box.Min.X <= b[2] && box.Min.Y <= b[3];

    public void EnableInteraction(string directory)
    {
        outputDirectory = directory;
        // The view starts as a copy of the configured window, so later pans and zooms never write
        // into report.Options.Window.
        view = [.. report.Options.Window];
        interactive = true;
        EnsureViewRange();
        AttachNavigation();
    }

    private double DisplayScale() => Transform().Scale;
    private Vector2 ScreenToCad(Point point)
    {
        var world = Transform().PixelToCad(point.X, point.Y);
        return new(world[0], world[1]);
    }

    /// <summary>
    /// Width and height are clamped to at least 1, so a collapsed control still gives the transform
    /// a positive pixel size.
    /// </summary>
    private ViewportTransform Transform() => new(
        WorldRectangle.FromArray(view), Math.Max(1, ViewWidth), Math.Max(1, ViewHeight));

    private void DrawView(string? capturePath = null)
    {
        // Nothing is drawn before interaction is enabled, before the renderer exists, or while the
        // control has no area.
        if (!interactive || renderer is null || ViewWidth < 1 || ViewHeight < 1) return;
        glControl.MakeCurrent();
        renderer!.setSize(ViewWidth, ViewHeight, true);
        // EnsureViewRange may replace `view`, so the transform has to be built after it and not
        // before.
        EnsureViewRange();
        var transform = Transform();
        transform.RequireRenderProjection();
        // The frustum is given as symmetric half-extents, and the camera position supplies the
        // centre. The camera sits at z=1000 looking toward z=0 with near .01 and far 2000, so
        // geometry on the z=0 plane lies inside the depth range.
        var camera = new OrthographicCamera(
            -transform.HalfWidthWorld,
            transform.HalfWidthWorld, transform.HalfHeightWorld,
            -transform.HalfHeightWorld, .01, 2000);
        camera.position.Set(transform.CenterX, transform.CenterY, 1000);
        camera.LookAt(new(camera.position.X, camera.position.Y, 0));
        camera.updateProjectionMatrix();
        RenderHighlightedView(camera);
        // Overlays are painted after the scene so the render does not cover them. The capture
        // comes before SwapBuffers so it reads the back buffer just drawn.
        DrawOverlays();
        if (capturePath is not null) SaveBackBuffer(capturePath);
        glControl.SwapBuffers();
    }
    private void EnsureViewRange()
    {
        if (!interactive || ViewWidth < 1 || ViewHeight < 1) return;
        // Only an unrenderable view is replaced, by the rectangle PreviewRange.Fit returns for it.
        if (!PreviewRange.CanRender(view, ViewWidth, ViewHeight))
        {
            string? notice = null;
            // Each warning is added once to ViewWarnings, deduplicated into PreviewWarnings, and
            // marks the preview incomplete. Only the last warning seen is raised as a single
            // view_rejected diagnostic.
            view = PreviewRange.Fit([view], warning =>
            {
                if (!report.ViewWarnings.Contains(warning))
                    report.ViewWarnings.Add(warning);
                report.PreviewWarnings = [.. report.PreviewWarnings.Append(warning).Distinct()];
                report.PreviewComplete = false;
                notice = warning;
            }, ViewWidth, ViewHeight);
            if (notice is not null) Diagnostic?.Invoke("view_rejected", notice);
        }
    }

    internal void CaptureViewportFrame(string path)
    {
        // The path must end in .png (any case) and must not exist yet; SaveBackBuffer opens it
        // with CreateNew as well.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || File.Exists(path))
            throw new IOException("Viewport diagnostics require a new PNG path.");
        if (!interactive || renderer is null || ViewWidth < 1 || ViewHeight < 1)
            throw new InvalidOperationException("Viewport is not ready for a frame capture.");
        DrawView(path);
    }

    private void SaveBackBuffer(string path)
    {
        // The bitmap is sized exactly to the viewport, so ReadPixels fills its locked memory with
        // one BGRA byte quad per pixel.
        using var bitmap = new Bitmap(ViewWidth, ViewHeight, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new(0, 0, ViewWidth, ViewHeight),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The unlock sits in finally so the bitmap is released even when the GL read throws.
            GL.ReadPixels(0, 0, ViewWidth, ViewHeight, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                PixelType.UnsignedByte, data.Scan0);
        }
        finally { bitmap.UnlockBits(data); }
        // OpenGL returns rows bottom-up. A 180° rotation plus a horizontal flip amounts to a
        // vertical flip, which puts the image top-down.
        bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        bitmap.Save(stream, ImageFormat.Png);
    }
    private void DrawOverlays()
    {
        if (focusedLineBounds is null && selection is null) return;
        // The scissor enable, sRGB enable, scissor box, colour write mask and clear colour are
        // saved so the finally block can hand the renderer back exactly the state it had.
        bool scissor = GL.GetInteger(GetPName.ScissorTest) != 0;
        bool srgb = GL.GetInteger((GetPName)EnableCap.FramebufferSrgb) != 0;
        var currentScissor = new int[4];
        GL.GetInteger(GetPName.ScissorBox, currentScissor);
        var mask = new int[4];
        GL.GetInteger(GetPName.ColorWritemask, mask);
        var clear = new float[4]; GL.GetFloat(GetPName.ColorClearValue, clear);
        try
        {
            GL.Enable(EnableCap.ScissorTest);
            // sRGB conversion is switched off so the clear colour is written as given, and all
            // colour channels are made writable so the clears reach every channel.
            GL.Disable(EnableCap.FramebufferSrgb);
            GL.ColorMask(true, true, true, true);
            // These are explicit, non-persisted viewport-space strokes: blue boundary
            // for the selection, orange wider frame for report-row focus.
            if (selection is { } box) DrawBorder(box, Color.DodgerBlue, 0, 2);
            if (focusedLineBounds is { } lineFrame) DrawBorder(lineFrame, Color.DarkOrange, 4, 3);
        }
        finally
        {
            GL.ClearColor(clear[0], clear[1], clear[2], clear[3]);
            GL.ColorMask(mask[0] != 0, mask[1] != 0, mask[2] != 0, mask[3] != 0);
            GL.Scissor(currentScissor[0], currentScissor[1],
                currentScissor[2], currentScissor[3]);
            // The enables are restored to their saved states, but only the ones that differ from
            // what the try block set.
            if (!scissor) GL.Disable(EnableCap.ScissorTest);
            if (srgb) GL.Enable(EnableCap.FramebufferSrgb);
        }
    }
    private void DrawBorder(double[] bounds, Color color, int margin, int thickness)
    {
        // If the requested stroke colour would not show against the background, black or white is
        // used instead, following the foreground rule for that background.
        var background = PreviewOptions.ColorValue(report.Options.Background);
        if (!PreviewColorRules.OverlayVisible(
            (uint)(color.ToArgb() & 0xFFFFFF), background))
            color = PreviewColorRules.Foreground(background) == 0 ? Color.Black : Color.White;
        // A rectangle with zero width or height draws no border.
        if (bounds[0] == bounds[2] || bounds[1] == bounds[3]) return;
        GL.ClearColor(color.R / 255f, color.G / 255f, color.B / 255f, 1);
        foreach (var strip in OverlayRasterizer.Border(Transform(),
            WorldRectangle.FromArray(bounds), margin, thickness))
        {
            // Strips are measured from the top of the control, but GL.Scissor measures y from the
            // bottom. In a 100 px tall view, a strip at y=10 with height 3 starts at GL y=87.
            GL.Scissor(strip.X, ViewHeight - strip.Y - strip.Height,
                strip.Width, strip.Height);
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }
    }
}
