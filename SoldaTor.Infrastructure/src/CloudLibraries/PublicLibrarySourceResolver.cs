/*
 * Builds the ordered list of library sources from folders under the workspace root. Local comes
 * first when it exists, then each cloud copy under Cloud whose folder name is a valid space ID and
 * is not a reparse point. A project's saved selection, when present, decides which cloud copies
 * appear and in what order. Without one, all copies are listed in ordinal ID order. Display names
 * come from the client state store when it is readable, else the ID, and each failure caught here
 * is logged and shortens the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// One local folder that the library can read from.
    /// </summary>
    public sealed class PublicLibrarySource
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string RootPath { get; set; } = string.Empty;
        public CloudLibrarySourceKind Kind { get; set; }
        /// <summary>
        /// DisplayName X with Id local gives X (local). An empty Id shows the name alone.
        /// </summary>
        public string DisplayLabel =>
            string.IsNullOrEmpty(Id) ? DisplayName : DisplayName + " (" + Id + ")";
    }

    /// <summary>只合并已存在的本地目录；不调用网络或状态 API。</summary>
    public sealed class PublicLibrarySourceResolver
    {
        private readonly PublicLibraryWorkspaceStore _workspaceStore;
        private readonly ProjectCloudLibrarySelectionStore _projectSelectionStore;
        private readonly CloudLibraryClientStateStore _stateStore;

        public PublicLibrarySourceResolver()
            : this(new PublicLibraryWorkspaceStore(), new ProjectCloudLibrarySelectionStore(),
                new CloudLibraryClientStateStore())
        {
        }

        public PublicLibrarySourceResolver(PublicLibraryWorkspaceStore workspaceStore,
            ProjectCloudLibrarySelectionStore projectSelectionStore, CloudLibraryClientStateStore stateStore)
        {
            _workspaceStore = workspaceStore ?? throw new ArgumentNullException("workspaceStore");
            _projectSelectionStore = projectSelectionStore ?? throw new ArgumentNullException("projectSelectionStore");
            _stateStore = stateStore ?? throw new ArgumentNullException("stateStore");
        }

        public IReadOnlyList<PublicLibrarySource> Resolve(
            string projectDirectory = null, Action<string, Exception> log = null)
        {
            string root;
            // An unreadable workspace configuration yields an empty list instead of an exception.
            try { root = _workspaceStore.GetRootPath(); }
            catch (Exception ex)
            {
                if (log != null) log("公共库工作区配置不可读；本次不读取公共库。", ex);
                return Array.Empty<PublicLibrarySource>();
            }
            return ResolveFromWorkspace(root, projectDirectory, log);
        }

        public IReadOnlyList<PublicLibrarySource> ResolveFromWorkspace(
            string workspaceRoot, string projectDirectory = null, Action<string, Exception> log = null)
        {
            var sources = new List<PublicLibrarySource>();
            // The Local folder needs no ID check and is added whenever it exists.
            string localPath = Path.Combine(workspaceRoot, "Local");
            if (Directory.Exists(localPath))
                sources.Add(new PublicLibrarySource { Id = "local", DisplayName = "本地库", RootPath = localPath, Kind = CloudLibrarySourceKind.Local });

            IReadOnlyList<string> selectedIds = null;
            if (!string.IsNullOrWhiteSpace(projectDirectory))
            {
                // A selection file that fails to load drops all cloud sources for this call,
                // leaving only Local.
                try { selectedIds = _projectSelectionStore.Load(projectDirectory); }
                catch (Exception ex)
                {
                    if (log != null) log("项目公共库配置不可读；本次仅使用本地库。", ex);
                    return sources;
                }
            }

            string cloudRoot = Path.Combine(workspaceRoot, "Cloud");
            if (!Directory.Exists(cloudRoot)) return sources;
            Dictionary<string, string> cloudPaths;
            try
            {
                // Junctions and symbolic links are skipped. Two folder names equal ignoring case
                // make ToDictionary throw, which the catch below handles.
                cloudPaths = Directory.GetDirectories(cloudRoot)
                    .Where(path => CloudLibraryPath.IsValidSpaceId(Path.GetFileName(path)))
                    .Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    .ToDictionary(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                if (log != null) log("无法枚举云端副本；本地库仍可使用。", ex);
                return sources;
            }

            // A null selection lists every cloud folder in ordinal order. An empty selection lists
            // none.
            IReadOnlyList<string> orderedIds = selectedIds
                ?? cloudPaths.Keys.OrderBy(id => id, StringComparer.Ordinal).ToList();
            Dictionary<string, string> names;
            try
            {
                // If the state store is unreadable or holds IDs that repeat ignoring case, the
                // catch falls back to showing IDs.
                names = _stateStore.Load().Spaces.ToDictionary(
                    space => space.Id, space => space.DisplayName, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                if (log != null) log("云端库本机登记不可读；使用目录名显示已有工作副本。", ex);
                names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (string id in orderedIds)
            {
                // Selected IDs with no folder on disk are skipped, so a selection can name spaces
                // that have no local copy.
                if (!cloudPaths.TryGetValue(id, out string path)) continue;
                sources.Add(new PublicLibrarySource
                {
                    Id = id,
                    DisplayName = names.TryGetValue(id, out string displayName) ? displayName : id,
                    RootPath = path,
                    Kind = CloudLibrarySourceKind.Cloud
                });
            }
            return sources;
        }
    }
}
