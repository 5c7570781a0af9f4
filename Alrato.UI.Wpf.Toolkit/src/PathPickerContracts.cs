using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>路径选择的种类。</summary>
    public enum PathPickerKind
    {
        OpenFile,
        SaveFile,
    }

    /// <summary>路径选择的结果状态。</summary>
    public enum PathPickerStatus
    {
        Selected,
        Cancelled,
        Failed,
    }

    /// <summary>路径选择器。PathInput 未指定选择器时使用 <see cref="WindowsPathPicker"/>。</summary>
    public interface IPathPicker
    {
        PathPickerResult Pick(PathPickerRequest request);
    }

    /// <summary>以 Windows 打开/保存文件对话框选择路径。</summary>
    public sealed class WindowsPathPicker : IPathPicker
    {
        public static WindowsPathPicker Instance { get; } = new WindowsPathPicker();

        private WindowsPathPicker() { }

        public PathPickerResult Pick(PathPickerRequest request)
        {
            FileDialog dialog = request.Kind == PathPickerKind.SaveFile
                ? new SaveFileDialog { OverwritePrompt = true }
                : new OpenFileDialog();
            dialog.Title = request.Title ?? string.Empty;
            dialog.Filter = request.Filter ?? string.Empty;
            dialog.DefaultExt = request.DefaultExtension ?? string.Empty;
            dialog.CheckFileExists = request.RequireExisting;
            if (!string.IsNullOrEmpty(request.CurrentPath))
            {
                try
                {
                    dialog.InitialDirectory = System.IO.Path.GetDirectoryName(request.CurrentPath) ?? string.Empty;
                    dialog.FileName = System.IO.Path.GetFileName(request.CurrentPath);
                }
                catch (ArgumentException)
                {
                    // A current path that is not a valid path only loses its preselection.
                }
            }
            // The dialog is owned by the WPF window holding the requested handle, if there is one.
            Window owner = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(window => new WindowInteropHelper(window).Handle == request.OwnerHandle
                    && request.OwnerHandle != IntPtr.Zero);
            try
            {
                bool? accepted = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
                return accepted == true ? PathPickerResult.Selected(dialog.FileName) : PathPickerResult.Cancelled();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return PathPickerResult.Failed(ex.Message);
            }
        }
    }
}
