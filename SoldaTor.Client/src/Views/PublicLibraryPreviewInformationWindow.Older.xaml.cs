/*
 * Small detail window for the drawing preview. The preview creates it, refills it through
 * UpdateInformation on every status refresh and closes it on Dispose. The copy button puts the
 * three shown texts on the clipboard, and the close button or Escape closes the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SoldaTor.UI.Wpf.Windows;
using Serilog;

namespace SoldaTor.Client.Views;

/// <summary>
/// 显示公共库图纸状态详情的最小独立窗口。
/// </summary>
public partial class PublicLibraryPreviewInformationWindow : LtClientWindow
{
    /// <summary>
    /// 初始化预览信息窗口。
    /// </summary>
    public PublicLibraryPreviewInformationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 更新图纸名称、状态摘要和诊断详情。
    /// </summary>
    public void UpdateInformation(
        string drawingName,
        string summary,
        string details)
    {
        // Empty inputs fall back to fixed texts, so the copied text never has blank sections.
        DrawingNameText.Text = string.IsNullOrEmpty(drawingName)
            ? "未选择图纸"
            : drawingName;
        SummaryText.Text = summary;
        DiagnosticDetails.Text = string.IsNullOrEmpty(details)
            ? "没有读取详情。"
            : details;
        // Clears the copy feedback so an old "copied" note is not shown for changed content.
        CopyStatusText.Text = string.Empty;
    }

    private void CopyInformation(object sender, RoutedEventArgs args)
    {
        try
        {
            // Copies the displayed texts, fallbacks included, separated by blank lines.
            Clipboard.SetText(
                string.Join(
                    Environment.NewLine + Environment.NewLine,
                    DrawingNameText.Text,
                    SummaryText.Text,
                    DiagnosticDetails.Text));
            CopyStatusText.Text = "已复制。";
        }
        catch (System.Runtime.InteropServices.ExternalException error)
        {
            Log.Warning(error, "复制公共库预览信息时剪贴板不可用");
            CopyStatusText.Text = "暂时无法复制，可选中文字后复制。";
        }
    }

    private void CloseInformation(object sender, RoutedEventArgs args) => Close();

    private void CloseOnEscape(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape) return;
        // Marked handled so the key does not reach other handlers.
        args.Handled = true;
        Close();
    }
}
