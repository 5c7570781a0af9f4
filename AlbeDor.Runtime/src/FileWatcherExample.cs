/*
 * Console demonstrations of FileWatcher. Each example builds a watcher through FileWatcherFactory
 * or directly from FileWatcherOptions, then subscribes handlers that print fields of
 * FileChangedEventArgs. Most examples keep watching until Enter is read, and leaving the using
 * block or calling Dispose then stops the watcher. Handlers run on timer threads while the main
 * thread waits on the console. RunAllExamples runs only the manual-check and lock-conflict
 * examples, in that order, because those two create their own test files first.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AlbeDor.Compatibility;

namespace AlbeDor.Runtime {
    /// <summary>
    /// 文件监视器使用示例
    /// 展示如何在AlbeDor中使用FileWatcher类
    /// </summary>
    public static class FileWatcherExample {
        /// <summary>
        /// 基本使用示例
        /// </summary>
        public static void BasicFileWatchingExample() {
            Console.WriteLine("=== 基本文件监视示例 ===");

            // StartWatching needs this file to exist; otherwise the factory call throws
            // FileNotFoundException before the using block is entered.
            string configFilePath = @"C:\Temp\config.json";

            // 使用工厂方法创建文件监视器
            using (var watcher = FileWatcherFactory.CreateFileWatcher(configFilePath, OnConfigFileChanged)) {
                Console.WriteLine($"开始监视文件: {configFilePath}");
                Console.WriteLine("按 Enter 键停止监视...");
                // Change events arrive on timer threads while this call blocks. Leaving the block
                // disposes the watcher, which also drops any change still waiting in its debounce
                // window.
                Console.ReadLine();
            }
        }

        /// <summary>
        /// 异步文件监视示例
        /// </summary>
        public static async Task AsyncFileWatchingExample() {
            Console.WriteLine("=== 异步文件监视示例 ===");

            string logFilePath = @"C:\Temp\application.log";

            // 创建异步文件监视器
            using (var watcher = FileWatcherFactory.CreateAsyncFileWatcher(logFilePath, OnLogFileChangedAsync)) {
                Console.WriteLine($"开始异步监视文件: {logFilePath}");
                Console.WriteLine("按 Enter 键停止监视...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// 高级配置示例
        /// </summary>
        public static void AdvancedConfigurationExample() {
            Console.WriteLine("=== 高级配置示例 ===");

            // 创建高级配置选项
            var options = new FileWatcherOptions {
                DebounceDelay = 1000,        // 防抖时间1秒
                RetryCount = 5,              // 最大重试5次
                RetryDelay = 200,            // 重试间隔200ms
                AutoReadContent = true,      // 自动读取文件内容
                WatchChangeTypes = WatcherChangeTypes.Created | WatcherChangeTypes.Changed
            };

            // With this mask, Deleted and Renamed events are dropped. A change is reported 1 s
            // after the last event on the path, and a locked file is tried up to six times, 200 ms
            // apart.
            string dataFilePath = @"C:\Temp\important-data.xml";

            using (var watcher = new FileWatcher(options)) {
                watcher.FileChanged += OnFileChanged;
                // Receives handler exceptions and watcher errors. Read failures do not arrive
                // here; they land in the AccessException of the event args.
                watcher.FileAccessError += OnFileAccessError;

                watcher.StartWatching(dataFilePath);

                Console.WriteLine($"高级文件监视已启动");
                Console.WriteLine($"按 Enter 键停止监视...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// 目录监视示例
        /// </summary>
        public static void DirectoryWatchingExample() {
            Console.WriteLine("=== 目录监视示例 ===");

            // The folder is created first because StartWatching throws for a path that does not
            // exist.
            string watchDir = @"C:\Temp\WatchedFolder";

            // 确保目录存在
            Directory.CreateDirectory(watchDir);

            // 创建目录监视器，只监视.txt文件，包含子目录
            using (var watcher = FileWatcherFactory.CreateDirectoryWatcher(
                watchDir,
                "*.txt",
                OnDirectoryFileChanged,
                includeSubdirectories: true)) {

                // Only *.txt files in the folder and its subfolders are reported, because the
                // filter is applied by the underlying FileSystemWatcher.
                Console.WriteLine($"开始监视目录: {watchDir}");
                Console.WriteLine("在目录中创建、修改或删除 .txt 文件来测试监视功能");
                Console.WriteLine("按 Enter 键停止监视...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// 文件访问冲突处理示例
        /// </summary>
        public static async Task FileAccessConflictExample() {
            Console.WriteLine("=== 文件访问冲突处理示例 ===");

            // The file is written before StartWatching so that the path resolves as a file and
            // only that file is watched.
            string testFilePath = @"C:\Temp\locked-file.txt";

            // 创建测试文件
            await FrameworkCompatibility.WriteAllTextAsync(testFilePath, "Initial content");

            // 配置监视器，增加重试次数
            var options = new FileWatcherOptions {
                RetryCount = 10,
                RetryDelay = 100,
                AutoReadContent = true
            };

            // The using declaration keeps the watcher alive until the method returns, which is
            // after the final ReadLine.
            using var watcher = new FileWatcher(options);

            watcher.FileChanged += (sender, args) => {
                Console.WriteLine($"文件变更检测: {Path.GetFileName(args.FilePath)}");
                Console.WriteLine($"  - 变更类型: {args.ChangeType}");
                Console.WriteLine($"  - 文件可访问: {args.IsAccessible}");

                if (args.IsAccessible && !string.IsNullOrEmpty(args.FileContent)) {
                    // Math.Min caps the preview at 50 characters, so shorter content is printed
                    // whole.
                    Console.WriteLine($"  - 文件内容: {args.FileContent.Substring(0, Math.Min(50, args.FileContent.Length))}...");
                }

                if (args.AccessException != null) {
                    Console.WriteLine($"  - 访问错误: {args.AccessException.Message}");
                }
            };

            watcher.FileAccessError += (sender, ex) => {
                Console.WriteLine($"文件访问错误: {ex.Message}");
            };

            watcher.StartWatching(testFilePath);

            Console.WriteLine("启动文件锁定测试...");

            // 模拟文件被锁定的情况
            var lockTask = Task.Run(async () => {
                // Timeline: the lock is taken at about 2 s and released at about 4 s, and the main
                // flow writes at 3 s, inside that window.
                await Task.Delay(2000);

                // 锁定文件写入，模拟被其他程序锁定
                Console.WriteLine("模拟文件被其他进程锁定...");
                // FileMode.Create truncates the file, and FileShare.None refuses every other open
                // while the stream lives, including the watcher's FileShare.Read reader.
                using var fileStream = new FileStream(testFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(fileStream);

                await writer.WriteLineAsync("Locked content - should trigger retry mechanism");
                await writer.FlushAsync();

                await Task.Delay(2000); // 保持锁定2秒
                Console.WriteLine("文件锁定解除");
            });

            // Waiting 3 s places the next write inside the lock window, so an IOException is the
            // expected outcome.
            await Task.Delay(3000);

            // 尝试在文件被锁定时更新内容
            try {
                await FrameworkCompatibility.WriteAllTextAsync(testFilePath, "Updated content after lock");
            } catch (IOException ex) {
                Console.WriteLine($"写入失败，等待锁定解除后重试: {ex.Message}");
                // Awaiting lockTask waits until the stream is closed and the lock is released,
                // then the same write is repeated.
                await lockTask;
                await FrameworkCompatibility.WriteAllTextAsync(testFilePath, "Updated content after lock");
            }

            Console.WriteLine("按 Enter 键停止监视...");
            Console.ReadLine();
        }

        /// <summary>
        /// 手动文件检查示例
        /// </summary>
        public static async Task ManualFileCheckExample() {
            Console.WriteLine("=== 手动文件检查示例 ===");

            string testFilePath = @"C:\Temp\manual-check.txt";

            // 创建测试文件
            await FrameworkCompatibility.WriteAllTextAsync(testFilePath, "Test content for manual check");

            // No StartWatching call is needed, because CheckFileAsync reads the file directly with
            // the default retry settings.
            using var watcher = new FileWatcher();

            // 手动检查文件访问权限
            var checkResult = await watcher.CheckFileAsync(testFilePath);

            Console.WriteLine("手动检查结果:");
            Console.WriteLine($"  - 文件路径: {checkResult.FilePath}");
            Console.WriteLine($"  - 文件可访问: {checkResult.IsAccessible}");
            // ChangeTime here is the moment CheckFileAsync built the result, not the time of any
            // file change.
            Console.WriteLine($"  - 检查时间: {checkResult.ChangeTime}");

            if (checkResult.IsAccessible && !string.IsNullOrEmpty(checkResult.FileContent)) {
                Console.WriteLine($"  - 文件内容: {checkResult.FileContent}");
            }
        }

        /// <summary>
        /// 多文件监视示例
        /// </summary>
        public static void MultipleFileWatchingExample() {
            Console.WriteLine("=== 多文件监视示例 ===");

            // 同时监视配置文件和日志文件
            var configWatcher = FileWatcherFactory.CreateFileWatcher(
                @"C:\Temp\app-config.json",
                (sender, args) => Console.WriteLine($"配置文件变更: {args.ChangeType}")
            );

            // Three independent watchers run side by side, each with its own FileSystemWatcher,
            // timers and default options.
            var logWatcher = FileWatcherFactory.CreateFileWatcher(
                @"C:\Temp\app.log",
                (sender, args) => Console.WriteLine($"日志文件变更: {args.ChangeType}")
            );

            // No subdirectory flag is passed, so the factory default of false applies and only
            // *.dat files directly in the folder are reported.
            var dataWatcher = FileWatcherFactory.CreateDirectoryWatcher(
                @"C:\Temp\DataFiles",
                "*.dat",
                (sender, args) => Console.WriteLine($"数据文件变更: {Path.GetFileName(args.FilePath)} - {args.ChangeType}")
            );

            Console.WriteLine("多个文件监视器已启动");
            Console.WriteLine("按 Enter 键停止所有监视...");
            Console.ReadLine();

            // 清理资源
            configWatcher.Dispose();
            // These watchers are not in using blocks, so each one is disposed explicitly to stop
            // its watching and cancel its timers.
            logWatcher.Dispose();
            dataWatcher.Dispose();
        }

        // === 事件处理方法 ===

        private static void OnConfigFileChanged(object sender, FileChangedEventArgs args) {
            // Called after the debounce delay. Content is present only when the watcher read it
            // and the file was accessible.
            Console.WriteLine($"配置文件发生变更:");
            Console.WriteLine($"  - 文件: {Path.GetFileName(args.FilePath)}");
            Console.WriteLine($"  - 变更类型: {args.ChangeType}");
            // The custom format prints the time to the millisecond.
            Console.WriteLine($"  - 时间: {args.ChangeTime:HH:mm:ss.fff}");

            if (args.IsAccessible && !string.IsNullOrEmpty(args.FileContent)) {
                Console.WriteLine($"  - 内容长度: {args.FileContent.Length} 字符");

                // 模拟配置解析
                ProcessConfigFile(args.FileContent);
            } else if (args.AccessException != null) {
                Console.WriteLine($"  - 读取失败: {args.AccessException.Message}");
            }
        }

        /// <summary>
        /// Matches the Func&lt;FileChangedEventArgs, Task&gt; shape of FileChangedAsync, so the
        /// watcher awaits it after any FileChanged handlers.
        /// </summary>
        private static async Task OnLogFileChangedAsync(FileChangedEventArgs args) {
            Console.WriteLine($"日志文件异步变更处理:");
            Console.WriteLine($"  - 文件: {Path.GetFileName(args.FilePath)}");
            Console.WriteLine($"  - 变更类型: {args.ChangeType}");

            if (args.IsAccessible && !string.IsNullOrEmpty(args.FileContent)) {
                // 模拟异步日志处理
                await ProcessLogFileAsync(args.FileContent);
            }
        }

        /// <summary>
        /// When the file vanished before reading, IsAccessible is false but AccessException is
        /// null, so the message after the colon prints empty.
        /// </summary>
        private static void OnFileChanged(object sender, FileChangedEventArgs args) {
            Console.WriteLine($"文件变更: {Path.GetFileName(args.FilePath)} - {args.ChangeType}");

            if (args.IsAccessible) {
                Console.WriteLine($"  文件可以正常访问");
            } else {
                Console.WriteLine($"  文件访问失败: {args.AccessException?.Message}");
            }
        }

        private static void OnFileAccessError(object sender, Exception ex) {
            Console.WriteLine($"文件访问错误: {ex.Message}");
        }

        private static void OnDirectoryFileChanged(object sender, FileChangedEventArgs args) {
            Console.WriteLine($"目录文件变更:");
            Console.WriteLine($"  - 文件: {Path.GetFileName(args.FilePath)}");
            Console.WriteLine($"  - 路径: {args.FilePath}");
            Console.WriteLine($"  - 变更类型: {args.ChangeType}");
            Console.WriteLine($"  - 可访问: {args.IsAccessible}");
        }

        // === 辅助方法 ===

        private static void ProcessConfigFile(string content) {
            try {
                // 模拟配置文件处理逻辑
                Console.WriteLine("  正在处理配置更新...");

                // string.Contains is ordinal and case-sensitive, so only lowercase debug matches.
                if (content.Contains("debug")) {
                    Console.WriteLine("  检测到调试模式配置");
                }
            } catch (Exception ex) {
                Console.WriteLine($"  配置处理失败: {ex.Message}");
            }
        }

        private static async Task ProcessLogFileAsync(string content) {
            try {
                // 模拟异步日志处理
                Console.WriteLine("  开始异步处理日志内容...");

                // 模拟异步操作
                await Task.Delay(100);

                // 统计包含错误的日志行数
                var lines = content.Split('\n');
                // Counts lines, not occurrences, with case ignored. For example, the lines "Error
                // a" and "x ERROR ERROR" give a count of 2.
                int errorCount = 0;
                foreach (var line in lines) {
                    if (FrameworkCollectionExtensions.Contains(line, "ERROR", StringComparison.OrdinalIgnoreCase)) {
                        errorCount++;
                    }
                }

                Console.WriteLine($"  日志分析完成，发现 {errorCount} 个错误");
            } catch (Exception ex) {
                Console.WriteLine($"  日志处理失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 运行所有示例
        /// </summary>
        public static async Task RunAllExamples() {
            Console.WriteLine("开始运行 FileWatcher 所有示例...\n");

            // The folder is created first because both examples write their test files into it.
            try {
                // 创建测试目录
                Directory.CreateDirectory(@"C:\Temp");

                // 手动检查示例
                Console.WriteLine("1. 手动文件检查示例");
                await ManualFileCheckExample();
                Console.WriteLine("\n" + new string('-', 50) + "\n");

                // 文件访问冲突示例
                Console.WriteLine("2. 文件访问冲突处理示例");
                // This example ends with a ReadLine, so the run pauses for Enter before the
                // separator is printed.
                await FileAccessConflictExample();
                Console.WriteLine("\n" + new string('-', 50) + "\n");

                Console.WriteLine("其他示例需要手动运行以进行交互测试");

            } catch (Exception ex) {
                // Any exception from either example stops the run and is printed, not rethrown.
                Console.WriteLine($"示例运行失败: {ex.Message}");
            }
        }
    }
}
