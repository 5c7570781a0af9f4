using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>
/// Locates and caches design project context starting from a DWG path.
/// </summary>
public sealed class ProjectRootLocator
{
    // Keys are normalized DWG folders; values are the nearest enclosing folder that holds the project file.
    // Folders without a project are not cached.
    private readonly ConcurrentDictionary<string, string> _projectRootsByDrawingDirectory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lookup, removal and insertion must act as one step, so the concurrent dictionary is still
    /// guarded by this lock.
    /// </summary>
    private readonly object _syncRoot = new();

    /// <summary>
    /// Finds the nearest enclosing project root for the supplied DWG path, starting at the DWG folder.
    /// A cached root is reused only while its project file still exists.
    /// </summary>
    /// <param name="dwgPath">The path to a DWG file.</param>
    /// <returns>The full path to the project root, or null if no project file is found.</returns>
    public string? FindProjectRoot(string dwgPath)
    {
        string drawingDirectory = ProjectPaths.GetFullProjectRoot(ProjectPaths.GetDrawingDirectory(dwgPath));
        lock (_syncRoot)
        {
            // A cached root is trusted only while its project file exists; a deleted or moved
            // project falls through to a fresh search.
            if (_projectRootsByDrawingDirectory.TryGetValue(drawingDirectory, out string? cached) &&
                File.Exists(ProjectPaths.GetProjectFilePath(cached)))
            {
                return cached;
            }
            // The stale entry is dropped before searching, so a failed search leaves no entry
            // behind.
            _projectRootsByDrawingDirectory.TryRemove(drawingDirectory, out _);
            string? current = ProjectPaths.FindProjectRoot(drawingDirectory);
            if (current != null) _projectRootsByDrawingDirectory[drawingDirectory] = current;
            return current;
        }
    }

    /// <summary>
    /// Invalidates cached project roots for DWG folders at or below the specified path.
    /// </summary>
    /// <param name="path">The path to invalidate. Directory paths are matched as a subtree; file paths use the subtree of the file's folder.</param>
    public void Invalidate(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        string directory = GetInvalidationDirectory(path);
        lock (_syncRoot)
        {
            // Keys are copied to an array before removal so the dictionary is not changed while it
            // is being enumerated.
            foreach (string cachedDirectory in _projectRootsByDrawingDirectory.Keys
                .Where(drawingDirectory => ProjectPaths.IsPathWithinRoot(directory, drawingDirectory)).ToArray())
            {
                _projectRootsByDrawingDirectory.TryRemove(cachedDirectory, out _);
            }
        }
    }

    /// <summary>
    /// Clears all cached project root locations.
    /// </summary>
    public void Clear()
    {
        lock (_syncRoot)
        {
            _projectRootsByDrawingDirectory.Clear();
        }
    }

    /// <summary>
    /// Converts a changed filesystem path into the smallest containing folder whose cached contexts must be rechecked.
    /// </summary>
    private static string GetInvalidationDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        // An existing folder is used as is; a path that no longer exists is judged by its
        // extension.
        if (Directory.Exists(fullPath)) return ProjectPaths.GetFullProjectRoot(fullPath);
        string? parent = Path.GetDirectoryName(fullPath);
        // A path with no extension is taken to be a folder, which can over-match a deleted
        // extensionless file but never under-match.
        if (string.IsNullOrWhiteSpace(Path.GetExtension(fullPath)) || parent == null)
            return ProjectPaths.GetFullProjectRoot(fullPath);
        return ProjectPaths.GetFullProjectRoot(parent);
    }
}
