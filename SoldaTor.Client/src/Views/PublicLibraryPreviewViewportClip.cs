/*
 * Clips a native preview window hosted in an HwndHost to the part that is visible inside the
 * nearest enclosing ScrollContentPresenter, because WPF does not clip native child windows. Update
 * looks up the visual tree for the presenter and down it for the host, computes the visible
 * rectangle in device pixels and applies it with SetWindowRgn. The window and region last applied
 * are cached, so a call with nothing changed makes no native calls, and a null region removes a
 * clip set earlier.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SoldaTor.Client.Views;

internal sealed class PublicLibraryPreviewViewportClip
{
    /// <summary>
    /// Handle and region last applied; a null region means no clip is set.
    /// </summary>
    private IntPtr _window;
    private Int32Rect? _region;

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);

    public void Update(FrameworkElement preview)
    {
        if (!preview.IsLoaded || !preview.IsVisible)
            return;

        var scroll = FindScrollPresenter(preview);
        // With no scroll presenter and no clip applied earlier, there is nothing to set or undo.
        if (scroll is null && _region is null)
            return;
        var host = FindNativeHost(preview);
        if (host is null || host.Handle == IntPtr.Zero)
            return;

        var window = host.Handle;
        var region = scroll is null ? null : GetClip(host, scroll);
        if (window == _window && region == _region)
            return;

        // Calls SetWindowRgn either to set a region or, with IntPtr.Zero, to remove a clip set
        // earlier on the same window. If the host window changed and there is no region, it only
        // records the new window.
        if (region.HasValue || (window == _window && _region is not null))
        {
            var value = region.GetValueOrDefault();
            var native = region.HasValue
                ? CreateRectRgn(value.X, value.Y, value.X + value.Width, value.Y + value.Height)
                : IntPtr.Zero;
            // If the region cannot be created, the cache stays unchanged, so the next Update tries
            // again.
            if (region.HasValue && native == IntPtr.Zero)
                return;

            // SetWindowRgn returns 0 on failure, and the region handle is then still ours to
            // delete. On success the system owns it, so it is not deleted here.
            if (SetWindowRgn(window, native, true) == 0)
            {
                if (native != IntPtr.Zero)
                    DeleteObject(native);
                return;
            }
        }

        _window = window;
        _region = region;
    }

    /// <summary>
    /// Returns null when the whole host is visible and Int32Rect.Empty (an empty region that hides
    /// the window) when none of it is. Otherwise edges round inwards: visible 10.2 to 50.7 at scale
    /// 1.5 gives left ceil(15.3)=16 and right floor(76.05)=76, so the width is 60.
    /// </summary>
    private static Int32Rect? GetClip(HwndHost host, ScrollContentPresenter scroll)
    {
        var fullWindow = new Rect(host.RenderSize);
        var visible = Rect.Intersect(fullWindow, scroll.TransformToVisual(host)
            .TransformBounds(new Rect(scroll.RenderSize)));
        if (visible == fullWindow)
            return null;
        if (visible.IsEmpty)
            return Int32Rect.Empty;

        var dpi = VisualTreeHelper.GetDpi(host);
        var left = (int)Math.Ceiling(visible.Left * dpi.DpiScaleX);
        var top = (int)Math.Ceiling(visible.Top * dpi.DpiScaleY);
        var right = (int)Math.Floor(visible.Right * dpi.DpiScaleX);
        var bottom = (int)Math.Floor(visible.Bottom * dpi.DpiScaleY);
        return new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    private static ScrollContentPresenter? FindScrollPresenter(DependencyObject preview)
    {
        for (var parent = VisualTreeHelper.GetParent(preview); parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollContentPresenter scroll)
                return scroll;
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first HwndHost found, including the element itself.
    /// </summary>
    private static HwndHost? FindNativeHost(DependencyObject element)
    {
        if (element is HwndHost host)
            return host;

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            var nested = FindNativeHost(VisualTreeHelper.GetChild(element, index));
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
