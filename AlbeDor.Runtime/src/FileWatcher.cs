/*
 * Watches one file or one directory and reports each change as a FileChangedEventArgs, which can
 * carry the file's text already read. StartWatching builds a FileSystemWatcher, and its change,
 * create, delete and rename events all pass through a debounce for each path. Each new event on a
 * path replaces that path's one-shot Timer, so a burst of events yields one report after
 * DebounceDelay. When the timer fires, the file is read with retries on lock errors, and then
 * FileChanged and FileChangedAsync are raised in that order. Handler exceptions and watcher errors
 * go to FileAccessError.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeDor.Runtime {
    /// <summary>
    /// 文件变更事件参数
    /// </summary>
    public class FileChangedEventArgs : EventArgs {
        /// <summary>
        /// 发生变更的文件路径
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// 文件变更类型
        /// </summary>
        public WatcherChangeTypes ChangeType { get; }

        /// <summary>
        /// 变更时间
        /// </summary>
        public DateTime ChangeTime { get; }

        /// <summary>
        /// 文件是否可以访问（用于处理文件锁定）
        /// </summary>
        public bool IsAccessible { get; set; } = false;

        /// <summary>
        /// 文件内容（可选，仅在成功读取后设置）
        /// </summary>
        public string FileContent { get; set; }

        /// <summary>
        /// 访问错误信息（如果IsAccessible为false）
        /// </summary>
        public Exception AccessException { get; set; }

        /// <summary>
        /// ChangeTime is taken when the object is built. For watched events that is the moment the
        /// debounce timer fires, not the moment of the first file system event.
        /// </summary>
        public FileChangedEventArgs(string filePath, WatcherChangeTypes changeType) {
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            ChangeType = changeType;
            ChangeTime = DateTime.Now;
        }
    }

    /// <summary>
    /// 文件监视器配置选项
    /// </summary>
    public class FileWatcherOptions {
        /// <summary>
        /// 防抖延迟时间（毫秒），用于合并快速连续的变更事件
        /// </summary>
        public int DebounceDelay { get; set; } = 500;

        /// <summary>
        /// 文件访问重试次数
        /// </summary>
        public int RetryCount { get; set; } = 3;

        /// <summary>
        /// 重试延迟时间（毫秒）
        /// </summary>
        public int RetryDelay { get; set; } = 100;

        /// <summary>
        /// 是否自动读取文件内容
        /// </summary>
        public bool AutoReadContent { get; set; } = true;

        /// <summary>
        /// 监视的文件变更类型
        /// </summary>
        public WatcherChangeTypes WatchChangeTypes { get; set; } = 
            WatcherChangeTypes.All;

        /// <summary>
        /// 是否包含子目录
        /// </summary>
        public bool IncludeSubdirectories { get; set; } = false;

        /// <summary>
        /// 文件过滤器（如 "*.txt", "*.dat"）
        /// </summary>
        public string Filter { get; set; } = "*.*";
    }

    /// <summary>
    /// 文件变更监视器（异步特性）
    /// </summary>
    public class FileWatcher : IDisposable {
        /// <summary>
        /// Serializes StartWatching and StopWatching so that a restart cannot interleave with a
        /// teardown. Event handlers and timer callbacks do not take this lock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly FileWatcherOptions _options;
        /// <summary>
        /// Keyed by full path, so each path holds at most one pending timer. An entry is removed by
        /// its own callback when it fires, or all entries at once by StopWatching.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _debounceTimers;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Checked by the event handlers so that events arriving after Dispose are dropped.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Read by IsWatching without taking the lock, which is why the field is volatile.
        /// </summary>
        private volatile bool _isStarted = false;

        /// <summary>
        /// 文件变更事件
        /// </summary>
        public event EventHandler<FileChangedEventArgs> FileChanged;

        /// <summary>
        /// 异步文件变更事件
        /// </summary>
        public event Func<FileChangedEventArgs, Task> FileChangedAsync;

        /// <summary>
        /// 内部错误事件
        /// </summary>
        public event EventHandler<Exception> FileAccessError;

        /// <summary>
        /// 监视状态
        /// </summary>
        public bool IsWatching => _isStarted && (_watcher?.EnableRaisingEvents == true);

        /// <summary>
        /// 监视的路径
        /// </summary>
        public string WatchPath { get; private set; }

        /// <summary>
        /// A null argument gets a default instance: 500 ms debounce, 3 retries 100 ms apart,
        /// content reading on, all change types, no subdirectories and filter *.*.
        /// </summary>
        public FileWatcher(FileWatcherOptions options = null) {
            _options = options ?? new FileWatcherOptions();
            _debounceTimers = new ConcurrentDictionary<string, Timer>();
        }

        /// <summary>
        /// 开始监视文件变更
        /// </summary>
        /// <param name="path">要监视的文件或目录路径</param>
        public void StartWatching(string path) {
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(path)) {
                throw new ArgumentException("路径不能为空", nameof(path));
            }

            lock (_lock) {
                // StopWatching takes the same lock again, which works because a C# lock can be
                // re-entered by the thread that already holds it.
                StopWatching(); // 确保之前的监视已停止

                // Relative paths are resolved against the current directory, so WatchPath is
                // always absolute before the file and directory tests run.
                WatchPath = Path.GetFullPath(path);

                // 确定监视目录和文件过滤器
                string directoryPath;
                string fileFilter;

                // An existing file is watched through its parent directory with the file name as
                // the filter, so only that file raises events. An existing directory uses the
                // configured Filter instead. If the path is neither, the method throws and the
                // watcher stays stopped, because StopWatching has already run.
                if (File.Exists(WatchPath)) {
                    // 监视特定文件
                    directoryPath = Path.GetDirectoryName(WatchPath);
                    fileFilter = Path.GetFileName(WatchPath);
                } else if (Directory.Exists(WatchPath)) {
                    // 监视整个目录
                    directoryPath = WatchPath;
                    fileFilter = _options.Filter;
                } else {
                    throw new FileNotFoundException($"指定的路径不存在: {WatchPath}");
                }

                // NotifyFilter covers name, size and last-write changes. Attribute, security and
                // access-time changes raise no Changed event.
                _watcher = new FileSystemWatcher(directoryPath, fileFilter) {
                    IncludeSubdirectories = _options.IncludeSubdirectories,
                    NotifyFilter = NotifyFilters.FileName |
                                 NotifyFilters.DirectoryName |
                                 NotifyFilters.Size |
                                 NotifyFilters.LastWrite
                };

                // 注册事件处理器
                _watcher.Changed += OnFileSystemEvent;
                _watcher.Created += OnFileSystemEvent;
                _watcher.Deleted += OnFileSystemEvent;
                _watcher.Renamed += OnFileSystemRenamed;
                // Watcher errors, such as an internal buffer overflow, are forwarded straight to
                // FileAccessError without a debounce or a type filter.
                _watcher.Error += OnFileSystemError;

                // 启用事件监视
                _watcher.EnableRaisingEvents = true;
                _isStarted = true;
            }
        }

        /// <summary>
        /// 停止监视文件变更
        /// </summary>
        public void StopWatching() {
            lock (_lock) {
                if (_watcher != null) {
                    // Raising is turned off before Dispose so that no new events start during
                    // teardown.
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }

                // 清理所有防抖定时器
                foreach (var timer in _debounceTimers.Values) {
                    timer?.Dispose();
                }
                _debounceTimers.Clear();

                _isStarted = false;
            }
        }

        /// <summary>
        /// 文件系统事件处理
        /// </summary>
        private void OnFileSystemEvent(object sender, FileSystemEventArgs e) {
            // Events whose type is not in WatchChangeTypes are dropped here, before any timer is
            // created.
            if (_disposed || !ShouldProcessEvent(e.ChangeType)) {
                return;
            }

            // 实现防抖机制
            DebounceFileEvent(e.FullPath, e.ChangeType);
        }

        /// <summary>
        /// 文件重命名事件处理
        /// </summary>
        private void OnFileSystemRenamed(object sender, RenamedEventArgs e) {
            // Renamed is tested as its own type, so a Created | Changed mask ignores renames. The
            // report uses the new path, and the old path gets no event.
            if (_disposed || !ShouldProcessEvent(WatcherChangeTypes.Renamed)) {
                return;
            }

            // 对于重命名事件，我们监视新文件路径
            DebounceFileEvent(e.FullPath, WatcherChangeTypes.Renamed);
        }

        /// <summary>
        /// 文件系统错误处理
        /// </summary>
        private void OnFileSystemError(object sender, ErrorEventArgs e) {
            FileAccessError?.Invoke(this, e.GetException());
        }

        /// <summary>
        /// 防抖机制，避免快速连续的文件变更事件
        /// </summary>
        private void DebounceFileEvent(string filePath, WatcherChangeTypes changeType) {
            // 如果已有定时器，先取消
            if (_debounceTimers.TryGetValue(filePath, out var existingTimer)) {
                existingTimer.Dispose();
            }

            // 创建新的防抖定时器
            var timer = new Timer(async _ => {
                try {
                    // 移除定时器
                    _debounceTimers.TryRemove(filePath, out var removedTimer);
                    removedTimer?.Dispose();

                    // 处理文件变更事件
                    await ProcessFileChangeAsync(filePath, changeType);
                } catch (Exception ex) {
                    FileAccessError?.Invoke(this, ex);
                }
            }, null, _options.DebounceDelay, Timeout.Infinite);

            // The indexer overwrites any earlier entry for the path, which keeps only the newest
            // timer.
            _debounceTimers[filePath] = timer;
        }

        /// <summary>
        /// 处理文件变更事件
        /// </summary>
        private async Task ProcessFileChangeAsync(string filePath, WatcherChangeTypes changeType) {
            var eventArgs = new FileChangedEventArgs(filePath, changeType);

            // 如果配置要求自动读取文件内容
            if (_options.AutoReadContent && changeType != WatcherChangeTypes.Deleted) {
                await TryReadFileWithRetryAsync(eventArgs);
            } else {
                eventArgs.IsAccessible = File.Exists(filePath);
            }

            // 触发同步事件
            try {
                // Synchronous handlers run first and to completion. An exception thrown in one of
                // them skips the later FileChanged subscribers, but FileChangedAsync is still
                // raised.
                FileChanged?.Invoke(this, eventArgs);
            } catch (Exception ex) {
                FileAccessError?.Invoke(this, ex);
            }

            // 触发异步事件
            try {
                if (FileChangedAsync != null) {
                    // Invoking a multicast Func that returns a Task yields only the last
                    // subscriber's Task, so only that subscriber is awaited here.
                    await FileChangedAsync(eventArgs);
                }
            } catch (Exception ex) {
                FileAccessError?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// 带重试机制的文件读取
        /// </summary>
        private async Task TryReadFileWithRetryAsync(FileChangedEventArgs eventArgs) {
            // The loop allows RetryCount + 1 attempts, and only lock-type IOExceptions retry. With
            // 3 retries at 100 ms, a file locked the whole time is tried four times with three
            // waits, then marked inaccessible with the last exception.
            int attempt = 0;

            while (attempt <= _options.RetryCount) {
                try {
                    // A file that is gone before the read ends the loop with IsAccessible false
                    // and no AccessException.
                    if (!File.Exists(eventArgs.FilePath)) {
                        eventArgs.IsAccessible = false;
                        break;
                    }

                    // 尝试读取文件内容
                    eventArgs.FileContent = await ReadFileWithLockCheckAsync(eventArgs.FilePath);
                    eventArgs.IsAccessible = true;
                    break; // 成功读取，退出重试循环

                } catch (IOException ex) when (IsFileLockedException(ex)) {
                    // 文件被锁定，需要重试
                    if (attempt < _options.RetryCount) {
                        await Task.Delay(_options.RetryDelay);
                    } else {
                        eventArgs.IsAccessible = false;
                        eventArgs.AccessException = ex;
                    }
                } catch (UnauthorizedAccessException ex) {
                    // 权限问题，不需要重试
                    eventArgs.IsAccessible = false;
                    eventArgs.AccessException = ex;
                    break;
                } catch (Exception ex) {
                    // 其他异常，不需要重试
                    eventArgs.IsAccessible = false;
                    // Any other exception, including an IOException that is not a lock error, ends
                    // the loop at once with no retry.
                    eventArgs.AccessException = ex;
                    break;
                }

                attempt++;
            }
        }

        /// <summary>
        /// 安全地读取文件内容，检查文件锁定
        /// </summary>
        private async Task<string> ReadFileWithLockCheckAsync(string filePath) {
            // 尝试以共享读取模式打开文件
            using var fileStream = new FileStream(filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read); // 允许其他进程读取

            // Opening with FileShare.Read denies write sharing, so the open fails with a sharing
            // violation while another handle holds write access. That failure is what sends a file
            // still being written into the retry loop.
            using var reader = new StreamReader(fileStream);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// 检查是否应该处理指定的事件类型
        /// </summary>
        private bool ShouldProcessEvent(WatcherChangeTypes changeType) {
            // A change type passes only when all its bits are in WatchChangeTypes. With the
            // default All, every type passes.
            return (_options.WatchChangeTypes & changeType) == changeType;
        }

        /// <summary>
        /// 检查是否为文件锁定异常
        /// </summary>
        private static bool IsFileLockedException(IOException ex) {
            // HResult 0x80070020 = 文件被其他程序使用
            // HResult 0x80070021 = 另一个程序锁定了部分文件
            int hResult = ex.HResult & 0xFFFF;
            // Only the low 16 bits are compared. For example, 0x80070020 & 0xFFFF gives 0x20.
            return hResult == 0x20 || hResult == 0x21;
        }

        /// <summary>
        /// 手动检查文件访问权限
        /// </summary>
        public async Task<FileChangedEventArgs> CheckFileAsync(string filePath) {
            // Runs the same read-with-retry step as a watched change, without any debounce and
            // without raising events. It works whether or not StartWatching has been called.
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(filePath)) {
                throw new ArgumentException("文件路径不能为空", nameof(filePath));
            }

            // The change type is fixed to Changed, and the path is used as given rather than made
            // absolute.
            var eventArgs = new FileChangedEventArgs(filePath, WatcherChangeTypes.Changed);

            if (_options.AutoReadContent) {
                await TryReadFileWithRetryAsync(eventArgs);
            } else {
                eventArgs.IsAccessible = File.Exists(filePath);
            }

            return eventArgs;
        }

        /// <summary>
        /// 检查是否已释放资源
        /// </summary>
        private void ThrowIfDisposed() {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(FileWatcher));
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose() {
            // Further calls skip the teardown because _disposed guards it, and they only repeat
            // SuppressFinalize.
            if (!_disposed) {
                StopWatching();
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~FileWatcher() {
            Dispose();
        }
    }

    /// <summary>
    /// 文件监视器工厂类
    /// </summary>
    public static class FileWatcherFactory {
        /// <summary>
        /// 创建标准的文件监视器
        /// </summary>
        public static FileWatcher CreateFileWatcher(string filePath,
            EventHandler<FileChangedEventArgs> onChanged,
            FileWatcherOptions options = null) {
            // The handler is attached before StartWatching so that no change raised right after
            // start goes unhandled.
            var watcher = new FileWatcher(options);
            watcher.FileChanged += onChanged;
            watcher.StartWatching(filePath);
            return watcher;
        }

        /// <summary>
        /// 创建异步文件监视器
        /// </summary>
        public static FileWatcher CreateAsyncFileWatcher(string filePath,
            Func<FileChangedEventArgs, Task> onChangedAsync,
            FileWatcherOptions options = null) {
            var watcher = new FileWatcher(options);
            watcher.FileChangedAsync += onChangedAsync;
            watcher.StartWatching(filePath);
            return watcher;
        }

        /// <summary>
        /// 创建目录监视器
        /// </summary>
        public static FileWatcher CreateDirectoryWatcher(string directoryPath,
            string filter,
            EventHandler<FileChangedEventArgs> onChanged,
            bool includeSubdirectories = false,
            FileWatcherOptions options = null) {
            // The options object passed in is changed in place: Filter and IncludeSubdirectories
            // are overwritten on that same instance.
            options = options ?? new FileWatcherOptions();
            options.Filter = filter;
            options.IncludeSubdirectories = includeSubdirectories;

            var watcher = new FileWatcher(options);
            watcher.FileChanged += onChanged;
            watcher.StartWatching(directoryPath);
            return watcher;
        }
    }
}
