/*
 * Allows one editor per source folder by holding an unshared lock file for the lifetime of a
 * lease, and holds back a window's close until an asynchronous leave check agrees.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditorLease : IDisposable
{
    private ResourceEditorLease(FileStream? file) => _file = file;

    private FileStream? _file;

    public static ResourceEditorLease Acquire(string sourceRoot)
    {
        var source = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(source))
            throw new DirectoryNotFoundException("公共库来源目录不存在，请重新读取。");
        LibraryProductIsolation.ValidateLightningDirectory(source);
        var hostRoot = Path.Combine(source, ".soldator");
        Directory.CreateDirectory(hostRoot);
        try
        {
            // FileShare.None makes any second open of the same lock file fail until this lease is
            // disposed.
            return new ResourceEditorLease(new FileStream(Path.Combine(hostRoot,
                "attribute-editor.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None));
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
        {
            // Only the two error codes filtered here become the contract message; other IO
            // failures propagate unchanged.
            throw new ResourceContractException(
                "此来源已在其他库窗口或客户端中编辑。请先保存或取消，并返回浏览或关闭属性窗口。",
                exception);
        }
    }

    /// <summary>
    /// Clearing the field makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { _file?.Dispose(); _file = null; }
}

public static class ResourceEditorWindowClose
{
    public static void Attach(Window window, Func<Task<bool>> canLeave)
    {
        var accepted = false;
        var checking = false;
        window.Closing += async (_, args) =>
        {
            if (accepted) return;
            // The close is cancelled at once because an async handler cannot hold the event open
            // while canLeave runs; further close requests are dropped while a check is pending.
            args.Cancel = true;
            if (checking) return;
            checking = true;
            try
            {
                if (await canLeave())
                {
                    accepted = true;
                    // The close is posted instead of called directly because canLeave may finish
                    // synchronously while Closing is still running; the accepted flag then lets
                    // this close through.
                    _ = window.Dispatcher.BeginInvoke(
                        new Action(window.Close));
                }
            }
            finally { checking = false; }
        };
    }
}
