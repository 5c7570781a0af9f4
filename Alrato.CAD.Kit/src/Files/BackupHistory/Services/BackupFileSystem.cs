/*
 * Holds the on-disk layout names and the low-level helpers a backup store uses on Windows.
 * EnsureDirectories builds a directory chain one checked name at a time and rejects any step that
 * is a reparse point or not a directory. AcquireGate and AcquireSourceLock both retry on sharing
 * or lock violations through IsContention and WaitOrThrow, until they succeed, time out or are
 * cancelled. TryCreateNewDirectory and OpenForDelete call Win32 directly so that a name collision
 * can be detected and a link can be opened without following it. Both pass paths through
 * ToNativePath first.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Alrato.CAD.Kit.Files.BackupHistory.Calculation;
using Microsoft.Win32.SafeHandles;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

/// <summary>底层仓库协议：固定布局、原子发布、释放所有权校验和资源根索引。</summary>
internal static class BackupFileSystem {
    internal const string VersionDirectory="k1";
    internal const string AllocationGateFile="a.lock";
    internal const string SourceIdentityFile="s.json";
    internal const string DrawingFile="drawing.dwg";
    internal const string MetadataFile="entry.json";
    internal const string SourceGateFile="source-gate.lock";
    internal const string IndexFile="known-roots.v1.json";
    internal const string IndexGateFile="known-roots.gate.lock";
    internal const string OwnerFile=".owner";
    internal const int SourceTokenLength=16;
    internal const int EntryTokenLength=16;
    internal const string StagePrefix="~";
    /// <summary>
    /// WaitMilliseconds caps each retry sleep. Paths of LegacyDirectoryLimit characters or more get
    /// the long-path prefix.
    /// </summary>
    private const int SharingViolation=32, LockViolation=33, WaitMilliseconds=25, LegacyDirectoryLimit=248;
    private const uint DeleteAccess=0x00010000, OpenReparsePoint=0x00200000;

    internal static string EnsureDirectories(string root,params string[] parts){
        var current=BackupSourceIdentityRules.NormalizeDirectory(root); Directory.CreateDirectory(current);
        foreach(var part in parts){
            // Each part must be one plain name, so the combined path cannot climb out of or jump
            // past the current directory.
            if(string.IsNullOrWhiteSpace(part)||part is "."or".."||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||part.IndexOfAny(new[]{'/','\\'})>=0)throw new InvalidDataException("备份目录组件无效。 ");
            // The check runs after creation, so an existing link or file already at that name
            // fails instead of being walked through.
            current=Path.Combine(current,part); Directory.CreateDirectory(current); RequirePlainDirectory(current);
        }
        return current;
    }

    internal static void RequirePlainDirectory(string path){
        var attributes=File.GetAttributes(path);
        if((attributes&FileAttributes.Directory)==0||(attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("备份目录是重解析点或不是普通目录：" + path);
    }

    internal static void RequirePlainFile(string path){
        var attributes=File.GetAttributes(path);
        if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new InvalidDataException("备份文件是重解析点或不是普通文件：" + path);
    }

    internal static FileStream AcquireGate(string directory,string fileName,TimeSpan timeout,CancellationToken token){
        var target=Path.Combine(directory,fileName); var timer=Stopwatch.StartNew();
        while(true){
            token.ThrowIfCancellationRequested();
            // FileShare.None makes the open itself the gate, and the caller holds it until it
            // disposes the returned stream. A missing file is created, while an existing link is
            // rejected.
            try{ if(File.Exists(target)) RequirePlainFile(target); return new FileStream(target,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
            catch(IOException error)when(IsContention(error)){ WaitOrThrow(timer,timeout,token,target,error); continue; }
        }
    }

    internal static void AcquireSourceLock(FileStream source,TimeSpan timeout,CancellationToken token){
        var timer=Stopwatch.StartNew();
        while(true){
            token.ThrowIfCancellationRequested();
            // Locking from offset 0 for long.MaxValue bytes covers the whole file, however large
            // it grows.
            try{ source.Lock(0,long.MaxValue); return; }
            catch(IOException error)when(IsContention(error)){ WaitOrThrow(timer,timeout,token,source.Name,error); continue; }
        }
    }

    /// <summary>
    /// The low 16 bits hold the Win32 code, where 80 means file exists and 183 means already
    /// exists.
    /// </summary>
    internal static bool IsNameCollision(IOException error)=>((error.HResult&0xFFFF)is 80 or 183);

    internal static bool TryCreateNewDirectory(string path) {
        // Unlike Directory.CreateDirectory, this call fails on an existing name, so true means
        // this caller made the directory.
        if(CreateDirectory(ToNativePath(path), IntPtr.Zero))return true;
        var error=Marshal.GetLastWin32Error();
        if(error is 80 or 183)return false;
        // Rebuilds a Win32-style HRESULT so that IsNameCollision and IsContention can read the
        // code back. For example, error 5 becomes 0x80070005.
        var hr=unchecked((int)0x80070000|(error&0xFFFF));
        throw new IOException("创建暂存目录失败："+path+"；"+new Win32Exception(error).Message,hr);
    }

    internal static SafeFileHandle OpenForDelete(string path) {
        // Asks only for delete access and opens a reparse point itself rather than its target.
        var handle=CreateFile(ToNativePath(path),DeleteAccess,FileShare.Delete,IntPtr.Zero,FileMode.Open,OpenReparsePoint,IntPtr.Zero);
        if(!handle.IsInvalid)return handle;
        var error=Marshal.GetLastWin32Error();
        handle.Dispose();
        throw new IOException("无法取得历史文件的删除句柄："+path+"；"+new Win32Exception(error).Message,new Win32Exception(error));
    }

    /// <summary>
    /// For example, a UNC path such as \\server\share\x of 248 or more characters becomes
    /// \\?\UNC\server\share\x.
    /// </summary>
    private static string ToNativePath(string path) => path.Length<LegacyDirectoryLimit ? path
        : path.StartsWith(@"\\",StringComparison.Ordinal) ? @"\\?\UNC\"+path[2..] : @"\\?\"+path;

    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,EntryPoint="CreateDirectoryW",SetLastError=true)]
    private static extern bool CreateDirectory(string path,IntPtr securityAttributes);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,EntryPoint="CreateFileW",SetLastError=true)]
    private static extern SafeFileHandle CreateFile(string path,uint access,FileShare share,IntPtr securityAttributes,FileMode mode,uint flags,IntPtr templateFile);

    private static bool IsContention(IOException error)=>((error.HResult&0xFFFF)is SharingViolation or LockViolation);

    private static void WaitOrThrow(System.Diagnostics.Stopwatch timer,TimeSpan timeout,CancellationToken token,string path,IOException error){
        if(timer.Elapsed>=timeout)throw new TimeoutException("等待备份文件协调锁超时："+path,error);
        // Sleeps for the lesser of 25 ms and the time left; with 10 ms left it waits 10 ms.
        // WaitOne returns true on cancellation, which then throws.
        var remaining=timeout-timer.Elapsed; var delay=remaining<TimeSpan.FromMilliseconds(WaitMilliseconds)?remaining:TimeSpan.FromMilliseconds(WaitMilliseconds);
        if(token.WaitHandle.WaitOne(delay))token.ThrowIfCancellationRequested();
    }

    internal static bool IsWithin(string parent,string candidate) {
        var root=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        var value=Path.GetFullPath(candidate);
        // Appending the separator stops C:\a from matching C:\ab. The comparison ignores case, and
        // the parent itself counts as within.
        return string.Equals(root,value,StringComparison.OrdinalIgnoreCase)||value.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }
}
