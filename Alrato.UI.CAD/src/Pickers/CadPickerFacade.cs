/*
 * Implements the picker facade with AutoCAD's native colour and lineweight dialogs. Each pick
 * method blocks a second pick while one is open, checks that the main window is alive and that the
 * call runs on its thread, and then shows the modal dialog with the caller's initial value and
 * allowed kinds. The chosen value is checked again against the options. Exceptions become Failed
 * results carrying their message, a result other than OK becomes Cancelled, and only a null
 * options argument throws.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Alrato.UI.CAD.Values;
using ColorDialog = Autodesk.AutoCAD.Windows.ColorDialog;

namespace Alrato.UI.CAD.Pickers;

/// <summary>
/// 通过 CAD 原生颜色和线宽对话框实现公开选值门面。
/// </summary>
public sealed class CadPickerFacade : ICadPickerFacade
{
    /// <summary>
    /// Both methods share this flag, so an open colour pick also blocks a lineweight pick. The
    /// finally blocks always clear it.
    /// </summary>
    private bool _open;

    /// <summary>
    /// 默认门面。
    /// </summary>
    public static ICadPickerFacade Default { get; } = new CadPickerFacade();

    /// <summary>
    /// 弹出 CAD 颜色对话框。
    /// </summary>
    /// <param name="options">颜色选值项。</param>
    /// <returns>选值结果。</returns>
    public CadPickerResult<CadColorValue> PickColor(CadColorPickerOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (_open) return CadPickerResult<CadColorValue>.Failed("选值对话框已打开。");
        _open = true;
        try
        {
            ValidateOwner(options.OwnerWindowHandle);
            ColorDialog dialog = new() { IncludeByBlockByLayer = options.AllowByLayerByBlock };
            // The colour-index tab is always shown. The true-colour tab is added only when
            // allowed; otherwise a zero flag leaves it out.
            dialog.SetDialogTabs(ColorDialog.ColorTabs.ColorIndex |
                (options.AllowTrueColor ? ColorDialog.ColorTabs.TrueColor : 0));
            using Color? initial = options.InitialColor?.ToCadColor();
            // The converted initial colour is disposed when the method returns, because of the
            // using declaration above.
            if (initial is not null) dialog.Color = initial;
            if (dialog.ShowDialog() is not DialogResult.OK) return CadPickerResult<CadColorValue>.Cancelled();
            CadColorValue color = CadColorValue.FromCadColor(dialog.Color);
            // The result is checked again against the options, and a disallowed kind gives Failed
            // instead of Confirmed. Since && binds tighter than ||, this reads as (ByLayer/ByBlock
            // not allowed and chosen) or (true colour not allowed and chosen).
            bool forbidden = !options.AllowByLayerByBlock && (color.Kind is CadColorKind.ByLayer or CadColorKind.ByBlock) ||
                !options.AllowTrueColor && color.Kind is CadColorKind.TrueColor;
            return forbidden
                ? CadPickerResult<CadColorValue>.Failed("选中的颜色超出调用方允许范围。")
                : CadPickerResult<CadColorValue>.Confirmed(color);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CadPicker] {ex}");
            return CadPickerResult<CadColorValue>.Failed(ex.Message);
        }
        finally
        {
            _open = false;
        }
    }

    /// <summary>
    /// 弹出 CAD 线宽对话框。
    /// </summary>
    /// <param name="options">线宽选值项。</param>
    /// <returns>选值结果。</returns>
    public CadPickerResult<CadLineweightValue> PickLineweight(CadLineweightPickerOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (_open) return CadPickerResult<CadLineweightValue>.Failed("选值对话框已打开。");
        _open = true;
        try
        {
            ValidateOwner(options.OwnerWindowHandle);
            LineWeightDialog dialog = new() { IncludeByBlockByLayer = options.AllowByLayerByBlock };
            // With no initial lineweight, the dialog keeps its own starting value.
            if (options.InitialLineweight is not null)
                dialog.LineWeight = options.InitialLineweight.ToCadLineWeight();
            if (dialog.ShowDialog() is not DialogResult.OK) return CadPickerResult<CadLineweightValue>.Cancelled();
            CadLineweightValue lineweight = CadLineweightValue.FromCadLineWeight(dialog.LineWeight);
            // A ByLayer or ByBlock result that the options do not allow becomes Failed, as in
            // PickColor.
            return !options.AllowByLayerByBlock && (lineweight.IsByLayer || lineweight.IsByBlock)
                ? CadPickerResult<CadLineweightValue>.Failed("选中的线宽超出调用方允许范围。")
                : CadPickerResult<CadLineweightValue>.Confirmed(lineweight);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CadPicker] {ex}");
            return CadPickerResult<CadLineweightValue>.Failed(ex.Message);
        }
        finally
        {
            _open = false;
        }
    }

    /// <summary>
    /// Win32 imports used by ValidateOwner to check the main window's handle and its thread.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Throws unless the AutoCAD main window handle is non-zero and still a window. A requested
    /// owner of zero means the main window; any other handle must equal it.
    /// GetWindowThreadProcessId returns the thread that created the window, which must be the
    /// current thread. The process id is not used.
    /// </summary>
    private static void ValidateOwner(IntPtr requested)
    {
        IntPtr owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        if (owner == IntPtr.Zero || !IsWindow(owner))
            throw new InvalidOperationException("CAD 主窗口已失效。");
        if (requested != IntPtr.Zero && requested != owner)
            throw new NotSupportedException("此 SDK 的原生对话框仅支持 CAD 主窗口 Owner。");
        uint processId;
        if (GetWindowThreadProcessId(owner, out processId) != GetCurrentThreadId())
            throw new InvalidOperationException("必须在 CAD UI 线程打开对话框。");
    }
}
