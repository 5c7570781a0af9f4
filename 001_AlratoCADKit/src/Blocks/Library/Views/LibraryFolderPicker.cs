using Microsoft.Win32;

using System.Windows;

namespace Alrato.CAD.Kit.Blocks.Library.Views
{
    internal static class LibraryFolderPicker
    {
        internal static string Choose(Window owner)
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "添加本地资源目录",
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so both a cancelled dialog and a null result
            // yield null, and callers must treat null as no folder chosen.
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        }
    }
}
