/*
 * Toolbar for the DWG preview that forwards its buttons to internal methods of the preview it was
 * built with, and takes enabled state, a notice dot and a tooltip back through UpdateState. The
 * background menu marks the preset matching the current color when it opens, and applies presets
 * or a color chosen in a WinForms dialog through ApplyBackgroundColor; picker failures go back to
 * the preview for logging and display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using ColorDialog = System.Windows.Forms.ColorDialog;
using IWin32Window = System.Windows.Forms.IWin32Window;
using PreviewControl = DwgPreview.Wpf.PreviewControl;
using Serilog;
using WinFormsColor = System.Drawing.Color;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace SoldaTor.Client.Views;

/// <summary>
/// 公共库 DWG 预览工具栏
/// </summary>
public partial class PublicLibraryDrawingPreviewToolbar : UserControl
{
    /// <summary>紧凑按钮，窄会话条状态下只保留图标。</summary>
    public static readonly DependencyProperty CompactActionsProperty =
        DependencyProperty.Register(nameof(CompactActions), typeof(bool),
            typeof(PublicLibraryDrawingPreviewToolbar));

    private readonly PublicLibraryDrawingPreview _preview;

    public bool CompactActions
    {
        get => (bool)GetValue(CompactActionsProperty);
        set => SetValue(CompactActionsProperty, value);
    }

    public PublicLibraryDrawingPreviewToolbar(PublicLibraryDrawingPreview preview)
    {
        // A toolbar without a preview is rejected at construction.
        _preview = preview ?? throw new ArgumentNullException(nameof(preview));
        InitializeComponent();
    }

    /// <summary>
    /// Called from the preview's UpdateStatus on each status refresh.
    /// </summary>
    internal void UpdateState(bool canFit, bool canReload, bool canChangeBackground, bool hasNotice, string summary)
    {
        FitButton.IsEnabled = canFit;
        ReloadButton.IsEnabled = canReload;
        BackgroundButton.IsEnabled = canChangeBackground;
        StatusDot.Visibility = hasNotice ? Visibility.Visible : Visibility.Collapsed;
        InformationButton.ToolTip = $"预览信息：{summary}";
    }

    private void FitDrawing(object sender, RoutedEventArgs args) => _preview.FitDrawing(sender, args);

    private void ReloadDrawing(object sender, RoutedEventArgs args) => _preview.ReloadDrawing(sender, args);

    private void ShowInformation(object sender, RoutedEventArgs args) => _preview.ShowInformation(sender, args);

    private void OpenBackgroundMenu(object sender, RoutedEventArgs args)
    {
        var menu = BackgroundButton.ContextMenu;
        // The menu is opened by a normal click, so it is anchored below the button explicitly.
        menu.PlacementTarget = BackgroundButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OnBackgroundMenuOpened(object sender, RoutedEventArgs args)
    {
        var current = _preview.BackgroundColor;
        // Colors are compared exactly, so a custom color leaves all three items unchecked.
        MenuDarkGray.IsChecked = current == PublicLibraryDrawingPreview.CadDefaultBackgroundColor;
        MenuBlack.IsChecked = current == WpfColors.Black;
        MenuWhite.IsChecked = current == WpfColors.White;
    }

    private void SelectDarkGrayBackground(object sender, RoutedEventArgs args) =>
        _preview.ApplyBackgroundColor(PublicLibraryDrawingPreview.CadDefaultBackgroundColor);

    private void SelectBlackBackground(object sender, RoutedEventArgs args) =>
        _preview.ApplyBackgroundColor(WpfColors.Black);

    private void SelectWhiteBackground(object sender, RoutedEventArgs args) =>
        _preview.ApplyBackgroundColor(WpfColors.White);

    /// <summary>
    /// Reset applies the same dark gray as the dark gray item.
    /// </summary>
    private void ResetDefaultBackground(object sender, RoutedEventArgs args) =>
        _preview.ApplyBackgroundColor(PublicLibraryDrawingPreview.CadDefaultBackgroundColor);

    private void ChooseCustomBackground(object sender, RoutedEventArgs args)
    {
        try
        {
            var current = _preview.BackgroundColor;
            // The dialog works in RGB only; alpha is dropped going in and the result is rebuilt as
            // opaque with FromRgb.
            using var dialog = new ColorDialog { Color = WinFormsColor.FromArgb(current.R, current.G, current.B), FullOpen = true };
            var owner = Window.GetWindow(this);
            // The WPF window handle is wrapped so the dialog gets that window as its owner;
            // without a window the owner is null.
            IWin32Window? wrappedOwner = owner is null ? null : new DialogOwner(new WindowInteropHelper(owner).Handle);
            // Cancelling leaves the current color unchanged.
            if (dialog.ShowDialog(wrappedOwner) == System.Windows.Forms.DialogResult.OK)
            {
                _preview.ApplyBackgroundColor(WpfColor.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            }
        }
        catch (Exception error)
        {
            // Any exception raised here is handed to the preview, which logs it and shows a
            // non-reloadable error.
            _preview.ReportBackgroundPickerError(error);
        }
    }

    /// <summary>工具栏不持有会销毁预览的操作，仅作为共享对话框的 Win32 父窗口。</summary>
    private sealed class DialogOwner(IntPtr handle) : IWin32Window
    {
        /// <summary>
        /// Holds the handle passed to the primary constructor.
        /// </summary>
        public IntPtr Handle { get; } = handle;
    }
}
