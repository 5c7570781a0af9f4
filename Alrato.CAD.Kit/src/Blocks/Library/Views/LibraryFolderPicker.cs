using Microsoft.Win32;

using System.Windows;

namespace Alrato.CAD.Kit.Blocks.Library.Views
{
    internal static class LibraryFolderPicker
    {
        internal static string Choose(Window owner)
        {
            // .NET Framework's WPF has no folder dialog; the Windows Forms one is shown over the owner.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "添加本地资源目录" };
            var parent = new System.Windows.Forms.NativeWindow();
            parent.AssignHandle(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
            // A cancelled dialog yields null, and callers must treat null as no folder chosen.
            try { return dialog.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null; }
            finally { parent.ReleaseHandle(); }
        }
    }
}
