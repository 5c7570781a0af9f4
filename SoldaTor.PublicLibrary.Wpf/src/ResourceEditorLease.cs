/*
 * Holds an exclusive lock file inside a source directory, so that only one editor in any process
 * works on that source at a time. The lease lasts until Dispose closes the stream.
 */
using System;
using System.IO;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>跨进程编辑租约。</summary>
public sealed class ResourceEditorLease : IDisposable
{
    private FileStream? _file;
    private ResourceEditorLease(FileStream file) => _file = file;

    public static ResourceEditorLease Acquire(string sourceRoot)
    {
        var root = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("公共库来源目录不存在，请重新读取。");
        LibraryProductIsolation.ValidateLightningDirectory(root);
        var stage = Path.Combine(root, ".soldator");
        Directory.CreateDirectory(stage);
        try
        {
            // FileShare.None makes any other open of the same lock file fail while this stream is
            // alive.
            return new ResourceEditorLease(new FileStream(Path.Combine(stage, "attribute-editor.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33)
        {
            // Only IOExceptions whose low HResult word is 32 or 33 become this message, with the
            // original kept as inner exception; others propagate.
            throw new ResourceContractException("此来源已在其他库窗口或客户端中编辑。请先保存或取消，并返回浏览或关闭属性窗口。", error);
        }
    }

    public void Dispose()
    {
        _file?.Dispose();
        // A second Dispose then does nothing.
        _file = null;
    }
}
