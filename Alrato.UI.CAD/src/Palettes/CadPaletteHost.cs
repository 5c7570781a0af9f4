/*
 * Places one WPF element inside an AutoCAD PaletteSet and sets its size, its left or right docking
 * and its focus behaviour when constructed. It passes the palette's Show and Hide state changes on
 * as the Shown and Hidden events. Every public member except Dispose first checks that the call
 * runs on the content's dispatcher thread and that the host is not disposed. Dispose only unhooks
 * the state handler and hides the palette.
 */
using System.Windows;
using Autodesk.AutoCAD.Windows;

namespace Alrato.UI.CAD.Palettes;

/// <summary>
/// 在 CAD 原生 PaletteSet 中承载 WPF 内容。
/// </summary>
public sealed class CadPaletteHost : IDisposable
{
    private readonly FrameworkElement _content;
    private readonly PaletteSet _palette;
    private bool _disposed;

    /// <summary>
    /// 创建可停靠在左右两侧、默认停靠在左侧的原生 Palette，并挂载 WPF 内容。
    /// </summary>
    public CadPaletteHost(
        string title,
        Guid id,
        FrameworkElement content,
        System.Drawing.Size size,
        System.Drawing.Size minimumSize,
        Func<bool> handleEscape)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        if (handleEscape is null) throw new ArgumentNullException(nameof(handleEscape));
        // Construction must run on the content's UI thread, because the element is mounted into
        // the palette here.
        _content.Dispatcher.VerifyAccess();
        _palette = new PaletteSet(title, id);
        try
        {
            _palette.MinimumSize = minimumSize;
            _palette.Size = size;
            _palette.DockEnabled = DockSides.Left | DockSides.Right;
            _palette.Dock = DockSides.Left;
            // The palette starts by keeping focus. RetainFocus and ReleaseFocus switch this later.
            _palette.KeepFocus = true;
            _palette.Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu;
            // The content is added as one visual tab named after the title. The Palette object
            // that is returned is not kept.
            _ = _palette.AddVisual(title, _content);
            _palette.StateChanged += OnStateChanged;
        }
        catch
        {
            // 构造失败时先解除已挂接的事件并隐藏 Palette。
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Palette 显示后触发。
    /// </summary>
    public event EventHandler? Shown;

    /// <summary>
    /// Palette 隐藏后触发；不等同于 Closed。
    /// </summary>
    public event EventHandler? Hidden;

    /// <summary>
    /// 报告 PaletteSet.Visible 当前值。
    /// </summary>
    public bool IsVisible
    {
        get
        {
            // After Dispose, this throws ObjectDisposedException instead of reporting false.
            VerifyAccess();
            return _palette.Visible;
        }
    }

    /// <summary>
    /// 显示 Palette。
    /// </summary>
    public void Show()
    {
        VerifyAccess();
        _palette.Visible = true;
    }

    /// <summary>
    /// 隐藏 Palette。
    /// </summary>
    public void Hide()
    {
        VerifyAccess();
        _palette.Visible = false;
    }

    /// <summary>
    /// 让 Palette 保持焦点。
    /// </summary>
    public void RetainFocus()
    {
        VerifyAccess();
        _palette.KeepFocus = true;
    }

    /// <summary>
    /// 不再让 Palette 保持焦点。
    /// </summary>
    public void ReleaseFocus()
    {
        VerifyAccess();
        _palette.KeepFocus = false;
    }

    /// <summary>
    /// 解除事件并隐藏 Palette；不释放原生 PaletteSet。
    /// </summary>
    public void Dispose()
    {
        // The flag is set first, so a second call does nothing and OnStateChanged ignores any
        // state change that comes in late.
        if (_disposed) return;
        _disposed = true;
        _palette.StateChanged -= OnStateChanged;
        _palette.Visible = false;
    }

    /// <summary>
    /// The thread check runs before the disposed check. A call from the wrong thread therefore
    /// fails on the thread check, even after Dispose.
    /// </summary>
    private void VerifyAccess()
    {
        _content.Dispatcher.VerifyAccess();
        if (_disposed) throw new ObjectDisposedException(nameof(CadPaletteHost));
    }

    /// <summary>
    /// Only the Show and Hide states raise events. Every other state is written to the debug log
    /// only.
    /// </summary>
    private void OnStateChanged(object? sender, PaletteSetStateEventArgs args)
    {
        if (_disposed) return;
        System.Diagnostics.Debug.WriteLine($"[Alrato.UI.CAD] palette {args.NewState}");
        if (args.NewState == StateEventIndex.Show) Shown?.Invoke(this, EventArgs.Empty);
        else if (args.NewState == StateEventIndex.Hide) Hidden?.Invoke(this, EventArgs.Empty);
    }

    private static void Cleanup(Action release, string stage)
    {
        try { release(); }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Alrato.UI.CAD] palette cleanup.{stage}: {ex}");
        }
    }
}
