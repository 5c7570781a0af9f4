/*
 * Lists the library sources available on this machine, in priority order, for browsing and
 * publishing. The workspace root comes from PublicLibraryWorkspaceStore, and its "Local" folder is
 * listed first when it exists. Cloud copies follow, taken from folders under "Cloud" whose names
 * are valid space IDs. They are filtered by the project's selection from
 * ProjectCloudLibrarySelectionStore when a project is given, and named from
 * CloudLibraryClientStateStore. Each read failure is reported through the optional log callback
 * and cuts the list short instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// 只读共享库来源。
    /// </summary>
    public sealed class PublicLibrarySource
    {
        /// <summary>
        /// 含来源标识的显示标签。
        /// </summary>
        public string DisplayLabel => string.IsNullOrEmpty(Id) ? DisplayName : $"{DisplayName} ({Id})";

        /// <summary>
        /// 获取或设置 Id。
        /// </summary>
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// 获取或设置 DisplayName。
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// 获取或设置 RootPath。
        /// </summary>
        public string RootPath { get; set; } = string.Empty;
        /// <summary>
        /// 获取或设置 Kind。
        /// </summary>
        public CloudLibrarySourceKind Kind { get; set; }
    }

    /// <summary>
    /// 解析本机可用的公共库来源。
    /// </summary>
    public sealed class PublicLibrarySourceResolver
    {
        private readonly PublicLibraryWorkspaceStore _workspaceStore;
        private readonly ProjectCloudLibrarySelectionStore _projectSelectionStore;
        private readonly CloudLibraryClientStateStore _stateStore;

        /// <summary>
        /// 创建公共库来源解析器。
        /// </summary>
        public PublicLibrarySourceResolver()
            : this(new PublicLibraryWorkspaceStore(), new ProjectCloudLibrarySelectionStore(), new CloudLibraryClientStateStore())
        {
        }

        /// <summary>
        /// 使用明确存储创建公共库来源解析器。
        /// </summary>
        /// <param name="workspaceStore">工作区目录配置存储。</param>
        /// <param name="projectSelectionStore">项目亲和订阅集合存储。</param>
        /// <param name="stateStore">账户当前活动邀请状态存储。</param>
        public PublicLibrarySourceResolver(PublicLibraryWorkspaceStore workspaceStore,
            ProjectCloudLibrarySelectionStore projectSelectionStore,
            CloudLibraryClientStateStore stateStore)
        {
            _workspaceStore = workspaceStore ?? throw new ArgumentNullException(nameof(workspaceStore));
            _projectSelectionStore = projectSelectionStore ?? throw new ArgumentNullException(nameof(projectSelectionStore));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        }

        /// <summary>
        /// 解析可浏览、可筛选和可发布的真实公共库来源。
        /// 用户本地库始终优先；缺失共享来源时不阻断本地库。
        /// </summary>
        /// <param name="projectDirectory">当前进程进入受控上下文的项目目录；为空时使用全部已有云端副本。</param>
        /// <param name="log">可选只读诊断回调；不得传入服务器、账户或下载地址。</param>
        /// <returns>按优先顺序排列的来源。</returns>
        public IReadOnlyList<PublicLibrarySource> Resolve(string projectDirectory = null,
            Action<string, Exception> log = null)
        {
            string rootPath;
            try
            {
                // If the root cannot be read, nothing is listed, not even the local library.
                rootPath = _workspaceStore.GetRootPath();
            }
            catch (Exception ex)
            {
                log?.Invoke("公共库工作区配置不可读；本次不读取公共库。", ex);
                return Array.Empty<PublicLibrarySource>();
            }

            var result = new List<PublicLibrarySource>();
            var localPath = Path.Combine(rootPath, "Local");
            // The local library has the fixed ID "local". Its DisplayLabel is the display name
            // followed by "(local)".
            if (Directory.Exists(localPath))
            {
                result.Add(new PublicLibrarySource
                {
                    Id = "local",
                    DisplayName = "本地库",
                    RootPath = localPath,
                    Kind = CloudLibrarySourceKind.Local
                });
            }

            IReadOnlyList<string> selectedIds = null;
            if (!string.IsNullOrWhiteSpace(projectDirectory))
            {
                try
                {
                    // A null result, meaning the project has no selection file, falls through to
                    // "all cloud copies". An empty selection yields no cloud sources.
                    selectedIds = _projectSelectionStore.Load(projectDirectory);
                }
                catch (Exception ex)
                {
                    log?.Invoke("项目公共库配置不可读；本次仅使用本地库。", ex);
                    // A broken project selection stops after the local entry, so copies the
                    // project did not choose are never shown.
                    return result;
                }
            }

            var cloudRoot = Path.Combine(rootPath, "Cloud");
            if (!Directory.Exists(cloudRoot))
            {
                return result;
            }

            Dictionary<string, string> activeById;
            try
            {
                // Folder names that are not valid space IDs, and reparse points, are skipped. Keys
                // compare case-insensitively, so two folders differing only by case throw here and
                // the result stays local-only.
                activeById = Directory.GetDirectories(cloudRoot)
                    .Where(path => CloudLibraryPath.IsValidSpaceId(Path.GetFileName(path)))
                    .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    .ToDictionary(path => Path.GetFileName(path), path => path, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                log?.Invoke("无法枚举云端副本；本地库仍可使用。", ex);
                return result;
            }

            // With a selection, the file's order is kept and missing folders are dropped.
            // Selection ["b","a"] over folders a, b, c gives b, then a. Without one, all folders
            // are sorted ordinally: a, b, c.
            var ids = selectedIds ?? activeById.Keys.OrderBy(id => id, StringComparer.Ordinal).ToList();
            Dictionary<string, string> localNamesById;
            try
            {
                // Display names come from the client state. Duplicate IDs or any read error fall
                // back to the empty map below.
                localNamesById = _stateStore.Load().Spaces.ToDictionary(
                    space => space.Id,
                    space => space.DisplayName,
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                log?.Invoke("云端库本机登记不可读；使用目录名显示已有工作副本。", ex);
                // With no names available, each cloud source shows its space ID as its display
                // name.
                localNamesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            foreach (var id in ids)
            {
                // Selected IDs that have no matching folder on disk are skipped silently.
                if (activeById.TryGetValue(id, out var sourceRootPath))
                {
                    result.Add(new PublicLibrarySource
                    {
                        Id = id,
                        DisplayName = localNamesById.TryGetValue(id, out var displayName) ? displayName : id,
                        RootPath = sourceRootPath,
                        Kind = CloudLibrarySourceKind.Cloud
                    });
                }
            }

            return result;
        }
    }
}
