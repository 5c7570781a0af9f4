/*
 * Shows the drawing name, path, read summary and diagnostic details of the panel preview, with
 * buttons to copy them, request a reload or close. UpdateInformation fills in placeholders for
 * empty values and returns early when nothing changed, so repeated calls keep the scroll position
 * and the copy message. Reload clicks are passed on through ReloadRequested. A close started by
 * the user hands focus back to the owner, but CloseWithPreview does not.
 */
using System;
using Serilog;
using SoldaTor.Client.Utils;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace SoldaTor.Client.Views;

/// <summary>
/// A small non-modal viewer for the panel preview's scrollable read status.
/// </summary>
public partial class PublicLibraryPreviewInformationWindow
{
    /// <summary>
    /// True only during CloseWithPreview, which suppresses the focus restore in OnClosing.
    /// </summary>
    private bool _closingWithPreview;

    public PublicLibraryPreviewInformationWindow()
    {
        InitializeComponent();
    }

    public event RoutedEventHandler? ReloadRequested;

    public void UpdateInformation(string drawingName, string drawingPath,
        string summary, string details, bool canReload)
    {
        // Applied before the early return below, so the reload state updates even when the texts
        // are unchanged.
        ReloadPreviewButton.IsEnabled = canReload;

        drawingName = string.IsNullOrEmpty(drawingName) ? "未选择图纸" : drawingName;
        drawingPath = string.IsNullOrEmpty(drawingPath) ? "未指定 DWG 文件" : drawingPath;
        details = string.IsNullOrEmpty(details) ? "没有额外的读取详情。" : details;
        // Compared after the placeholders are substituted; summary has no placeholder, so an empty
        // summary is shown as empty.
        if (DrawingNameText.Text == drawingName && DrawingPathText.Text == drawingPath &&
            SummaryText.Text == summary && DiagnosticDetails.Text == details)
        {
            return;
        }

        DrawingNameText.Text = drawingName;
        DrawingPathText.Text = drawingPath;
        SummaryText.Text = summary;
        DiagnosticDetails.Text = details;
        // New content scrolls the summary back to the top and hides any earlier copy message.
        SummaryScrollViewer.ScrollToHome();
        CopyStatusText.Text = string.Empty;
        CopyStatusText.Visibility = Visibility.Collapsed;
    }

    private void CopyInformation(object sender, RoutedEventArgs args)
    {
        try
        {
            // Four labelled sections, each a heading line followed by its text, separated by blank
            // lines.
            Clipboard.SetText(string.Join(Environment.NewLine + Environment.NewLine,
                ["资料" + Environment.NewLine + DrawingNameText.Text,
                 "DWG 文件" + Environment.NewLine + DrawingPathText.Text,
                 "预览状态" + Environment.NewLine + SummaryText.Text,
                 "详细信息" + Environment.NewLine + DiagnosticDetails.Text]));
            CopyStatusText.Text = "已复制完整预览信息。";
        }
        catch (ExternalException exception)
        {
            Log.Warning(exception, "复制公共库预览信息时剪贴板不可用");
            CopyStatusText.Text = "暂时无法复制，请选中详情后复制。";
        }

        CopyStatusText.Visibility = Visibility.Visible;
    }

    private void ReloadPreview(object sender, RoutedEventArgs args)
    {
        ReloadRequested?.Invoke(this, args);
    }

    internal void CloseWithPreview()
    {
        _closingWithPreview = true;
        try
        {
            Close();
        }
        finally
        {
            _closingWithPreview = false;
        }
    }

    protected override void OnClosing(CancelEventArgs args)
    {
        base.OnClosing(args);
        // Checked after base.OnClosing so that a cancellation by other handlers is respected. The
        // restore is deferred and runs only if the window actually closed.
        if (!_closingWithPreview && !args.Cancel && Owner is { } owner)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (!IsVisible)
                    OwnedWindowFocus.Restore(owner);
            });
        }
    }

    private void CloseInformation(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void CloseOnEscape(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape)
            return;

        args.Handled = true;
        Close();
    }
}
