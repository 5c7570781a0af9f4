/*
 * Sets up and checks public library workspaces: it validates a folder chosen as a workspace root,
 * prepares its Local folder, imports the bundled standard sample into an empty Local, and creates
 * a default workspace once per user. Path checks run through NormalizeWorkspaceRoot,
 * InspectLocalTarget, RejectManagedAncestor and FindParentWorkspace, which refuse folders lying
 * inside another workspace's Local, Cloud or Recovery folder. Both the import and first-run setup
 * copy the standard data into a staging directory beside the target, verify it against an embedded
 * hash manifest and the resource catalog, and only then save or move it. A marker file records
 * that first-run setup has been handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using static SoldaTor.Infrastructure.FsAppShared;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.CloudLibraries;

public sealed class DefaultPublicLibraryInitializer
{
    private readonly PublicLibraryWorkspaceStore _workspace;
    private readonly string _standardRoot;
    private readonly string _defaultRoot;
    private readonly string _markerPath;
    private readonly Action<string> _validateWritablePath;

    /// <summary>
    /// Filled by a successful sample import or default initialization. Paths that return early or
    /// throw leave the previous value in place.
    /// </summary>
    public IReadOnlyList<string> PresentationWarnings { get; private set; } = Array.Empty<string>();

    public DefaultPublicLibraryInitializer(
        PublicLibraryWorkspaceStore workspace,
        string standardRoot,
        string defaultRoot,
        string markerPath,
        Action<string>? validateWritablePath = null)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _standardRoot = Path.GetFullPath(standardRoot ?? throw new ArgumentNullException(nameof(standardRoot)));
        // Trailing separators are trimmed so that GetDirectoryName and GetFileName in
        // EnsureInitialized yield the real parent and folder name rather than an empty name.
        _defaultRoot = Path.GetFullPath(defaultRoot ?? throw new ArgumentNullException(nameof(defaultRoot)))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _markerPath = Path.GetFullPath(markerPath ?? throw new ArgumentNullException(nameof(markerPath)));
        // Without a supplied validator only the product-isolation check runs; ForCurrentUser also
        // passes a check against the install directory.
        _validateWritablePath = validateWritablePath ?? LibraryProductIsolation.ValidateLightningDirectory;
    }

    /// <summary>
    /// The marker lives under the user's application data folder. Its existence makes every later
    /// EnsureInitialized call return false at once.
    /// </summary>
    public static DefaultPublicLibraryInitializer ForCurrentUser(PublicLibraryWorkspaceStore? workspace = null)
    {
        return new DefaultPublicLibraryInitializer(
            workspace ?? new PublicLibraryWorkspaceStore(),
            InstallerPath.StandardLibraryPath,
            PublicLibraryWorkspaceStore.DefaultRootPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor", "UserProfiles", "PublicLibraryInitialization.done"),
            ValidateCurrentUserDirectory);
    }

    /// <summary>
    /// Missing folders are not allowed here, so a nonexistent workspace throws rather than
    /// returning false.
    /// </summary>
    public bool CanImportStandardSample(string workspaceRoot)
    {
        return InspectLocalTarget(workspaceRoot, out _, allowMissing: false, suggestParent: false).EmptyLocal;
    }

    /// <summary>
    /// Also fails if a file occupies the Cloud or Recovery slot of the resolved root.
    /// </summary>
    public (string WorkspaceRoot, string LocalPath, bool Existing, bool EmptyLocal) InspectWorkspace(
        string candidatePath,
        string? currentWorkspaceRoot = null,
        bool allowMissing = false)
    {
        var result = InspectLocalTarget(candidatePath, out _, currentWorkspaceRoot, allowMissing, false);
        CheckCloudDirectorySlots(result.WorkspaceRoot);
        return result;
    }

    /// <summary>
    /// Missing folders are accepted. When the candidate is the Local, Cloud or Recovery folder of a
    /// workspace, the parent is inspected instead and the original path comes back through
    /// selectedChildPath.
    /// </summary>
    internal (string WorkspaceRoot, string LocalPath, bool Existing, bool EmptyLocal) InspectSelection(
        string? candidatePath,
        string? currentWorkspaceRoot,
        out string? selectedChildPath)
    {
        var result = InspectLocalTarget(candidatePath, out selectedChildPath, currentWorkspaceRoot, true, true);
        CheckCloudDirectorySlots(result.WorkspaceRoot);
        return result;
    }

    /// <summary>
    /// Returns the normalized root, its Local path, whether the root existed when checked, and
    /// whether Local counts as empty under IsEmptyLocal.
    /// </summary>
    private (string WorkspaceRoot, string LocalPath, bool Existing, bool EmptyLocal) InspectLocalTarget(
        string? candidatePath,
        out string? selectedChildPath,
        string? currentWorkspaceRoot = null,
        bool allowMissing = false,
        bool suggestParent = false)
    {
        selectedChildPath = null;
        var workspaceRoot = NormalizeWorkspaceRoot(candidatePath);
        var localPath = Path.Combine(workspaceRoot, "Local");
        try
        {
            var attributes = GetAttributesIfExists(workspaceRoot);
            if (attributes is { } exists && (exists & FileAttributes.Directory) == 0)
                throw new IOException("工作区路径指向文件，请选择文件夹：" + workspaceRoot);
            if (attributes is { })
            {
                // Reading the first entry makes an unreadable folder fail here, and the access
                // error is turned into the IOException below.
                using (var entries = Directory.EnumerateFileSystemEntries(workspaceRoot).GetEnumerator())
                    entries.MoveNext();
            }

            // Checks every ancestor up to the drive root. For example, a folder under
            // W\Cloud\space is rejected when W\Cloud is recognized as a workspace's Cloud folder.
            RejectManagedAncestor(Path.GetDirectoryName(workspaceRoot), workspaceRoot, currentWorkspaceRoot);
            var parent = FindParentWorkspace(workspaceRoot, currentWorkspaceRoot);
            if (parent is not null)
            {
                if (!suggestParent)
                    throw new InvalidOperationException($"“{workspaceRoot}”是公共库里的资料文件夹。请选择上一级公共库文件夹：“{parent}”。");
                selectedChildPath = workspaceRoot;
                // The recursive call passes suggestParent false, so redirection goes up at most
                // one level and the inner selectedChildPath is discarded.
                return InspectLocalTarget(parent, out _, currentWorkspaceRoot, allowMissing, false);
            }
            // This check follows parent detection, so a missing Local or Cloud folder can still be
            // redirected to its parent workspace.
            if (attributes is null && !allowMissing)
                throw new DirectoryNotFoundException("工作区目录不存在：" + workspaceRoot);
            // When the resolved physical path differs from the typed one, the resolved path itself
            // and its ancestors are checked too. This covers a link that points into another
            // workspace.
            var canonical = PhysicalLibraryPath.Resolve(workspaceRoot);
            if (!string.Equals(canonical, workspaceRoot, StringComparison.OrdinalIgnoreCase))
                RejectManagedAncestor(canonical, workspaceRoot, currentWorkspaceRoot);
            _validateWritablePath(workspaceRoot);
            if (PhysicalLibraryPath.Overlaps(workspaceRoot, _standardRoot))
                throw new InvalidOperationException("工作区不能与随软件提供的标准资料目录重叠。");
            // Existing reflects the attributes read at the start, not any later state.
            return (workspaceRoot, localPath, attributes is { }, IsEmptyLocal(localPath));
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new IOException("无法读取工作区或本地库，请检查访问权限：" + workspaceRoot, exception);
        }
    }

    internal void PrepareEmptyLocal(string localPath)
    {
        // Emptiness is checked again because Local may have changed since the selection was
        // inspected.
        if (!IsEmptyLocal(localPath)) throw new InvalidOperationException("所选位置已有本地资料，请重新检查。");
        CreateLocalFolders(localPath);
    }

    public void PrepareLocalForMaintenance(string workspaceRoot)
    {
        // Local is validated separately, because a path below a valid root may still be rejected
        // by the validator.
        var local = InspectLocalTarget(workspaceRoot, out _, allowMissing: true).LocalPath;
        _validateWritablePath(local);
        CreateLocalFolders(local);
    }

    public static void ValidateCloudWriteLocation(string workspaceRoot)
    {
        var normalized = NormalizeWorkspaceRoot(workspaceRoot);
        // The walk starts at the root itself, and no current workspace is passed, so only the
        // on-disk layout decides.
        RejectManagedAncestor(normalized, normalized, null);
    }

    private static void CreateLocalFolders(string localPath)
    {
        // CreateDirectory succeeds on existing folders, so this also fills in missing kind folders
        // without touching existing ones.
        Directory.CreateDirectory(localPath);
        foreach (var item in ResourceLayout.Kinds)
            Directory.CreateDirectory(Path.Combine(localPath, ResourceLayout.Root(item)));
    }

    /// <summary>
    /// Sequence: inspect, copy the standard data into a uniquely named hidden folder inside the
    /// root, validate it, re-check that Local is still empty, take the optional editor lease, open
    /// a local session, check once more, then save. The staging folder is removed afterward.
    /// </summary>
    public StandardSampleImportResult ImportStandardSample(string workspaceRoot, Func<string, IDisposable>? acquireEditorLease = null)
    {
        var inspection = InspectLocalTarget(workspaceRoot, out _);
        var resolvedWorkspaceRoot = inspection.WorkspaceRoot;
        var localPath = inspection.LocalPath;
        if (!inspection.EmptyLocal) throw new InvalidOperationException("本地库中已有资料或未完成的操作，不能导入标准样例；原资料未改变。");
        if (!Directory.Exists(_standardRoot)) throw new DirectoryNotFoundException("随软件提供的标准公共库资料不存在，请修复安装：" + _standardRoot);
        // The GUID name keeps concurrent imports apart. The parent comparison ensures the combined
        // path really sits directly under the root.
        var staged = Path.GetFullPath(Path.Combine(resolvedWorkspaceRoot, ".lightning-sample-" + Guid.NewGuid().ToString("N")));
        if (!string.Equals(Path.GetDirectoryName(staged), resolvedWorkspaceRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("标准样例暂存目录不在预期的工作区内。");
        _validateWritablePath(staged);
        var createdStage = false;
        Exception? failure = null;
        Exception? cleanupFailure = null;
        try
        {
            // CreateDirectory would succeed silently on an existing folder, so a pre-existing
            // entry must be rejected before createdStage is set.
            if (Directory.Exists(staged) || File.Exists(staged))
                throw new IOException("标准样例暂存位置已存在，请重试。");
            Directory.CreateDirectory(staged);
            createdStage = true;
            // Checked after creation so that cleanup never follows a link planted at the staging
            // name.
            if ((File.GetAttributes(staged) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("标准样例暂存目录不能是链接：" + staged);
            CopyStandardData(staged);
            var store = new ResourceStore(validateRoot: _validateWritablePath);
            // The sample must pass ReadValidSample before Local is touched. Metadata is read into
            // memory, while assets are passed as paths inside the staging folder, which stays
            // until finally.
            var standardResources = ReadValidSample(store, staged).Resources
                .Select(record => new ResourceSaveRequest(record.Resource, Metadata: File.ReadAllBytes(record.MetadataPath),
                    Assets: record.Assets.ToDictionary(pair => pair.Key, pair => pair.Value.Path))).ToList();

            // Catches content written into Local during the copy and validation above.
            if (!IsEmptyLocal(localPath))
                throw new InvalidOperationException("准备样例期间本地库出现资料，请重新检查；原资料未改变。");
            Directory.CreateDirectory(localPath);
            // The lease is taken before the session opens. Disposal runs in reverse order, closing
            // the session before releasing the lease.
            using var scopedLease = acquireEditorLease?.Invoke(localPath);
            using var session = store.Open("local", localPath);
            // 锁之后再检查一次：打开目录或碰巧出现的资料都必须让本次登记完全放弃。
            if (!IsEmptyLocal(localPath) || session.RecoveryWarnings.Count != 0)
                throw new InvalidOperationException("准备样例期间本地库出现资料或待恢复的操作；原资料未改变。");
            PresentationWarnings = session.Save(standardResources).PresentationWarnings;
        }
        catch (PathTooLongException exception)
        {
            // The wrapped exception is stored in failure so that a cleanup error in finally can be
            // reported together with it.
            failure = new IOException("工作区路径过长，无法安全导入标准样例。请选择较短的目录后重试。", exception);
            throw failure;
        }
        catch (DirectoryNotFoundException exception)
        {
            failure = new IOException("标准样例或工作区目录无法访问，也可能是路径过长。请检查目录，或选择较短的目录后重试。", exception);
            throw failure;
        }
        catch (Exception exception)
        {
            // failure is recorded so finally knows the import did not finish; throw keeps the
            // original stack.
            failure = exception;
            throw;
        }
        finally
        {
            // 成功登记后保留 Local。只清理本次确认创建的独立暂存目录。
            if (createdStage && Directory.Exists(staged))
            {
                // When the import failed, a cleanup error is combined with the original into an
                // AggregateException. After success, the cleanup error is only returned in the
                // result.
                try
                {
                    // The location and link checks are repeated before the recursive delete, so a
                    // staging path that now resolves elsewhere or became a link is left alone.
                    if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(staged)), resolvedWorkspaceRoot, StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(staged) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("拒绝清理不安全的标准样例暂存目录：" + staged);
                    Directory.Delete(staged, true);
                }
                catch (Exception exception)
                {
                    if (failure is not null) throw new AggregateException("导入未完成，且标准样例暂存目录未能清理：" + staged, failure, exception);
                    cleanupFailure = exception;
                }
            }
        }
        // The staging path is reported only when it could not be removed, so the caller can tell
        // the user where leftovers remain.
        return new StandardSampleImportResult(localPath, cleanupFailure is null ? null : staged, cleanupFailure, PresentationWarnings);
    }

    /// <summary>
    /// Returns true only when this call created the default workspace. It returns false when the
    /// marker exists, a workspace is already configured or present, or another process created the
    /// target first.
    /// </summary>
    public bool EnsureInitialized()
    {
        if (File.Exists(_markerPath)) return false;
        if (HasExistingWorkspace())
        {
            // 已有配置或目录的用户接受现有库，不物理迁移或覆盖它。
            RecordHandled();
            return false;
        }
        if (!Directory.Exists(_standardRoot))
            throw new DirectoryNotFoundException("随软件提供的标准公共库资料不存在，请修复安装：" + _standardRoot);

        var parent = Path.GetDirectoryName(_defaultRoot) ?? throw new InvalidOperationException("默认公共库工作区没有有效的父目录。");
        var name = Path.GetFileName(_defaultRoot);
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("默认公共库工作区不能是磁盘根目录。");
        _validateWritablePath(_defaultRoot);
        Directory.CreateDirectory(parent);

        // 先在目标父目录内物化并校验完整工作区，再整体重命名。这样不会留下
        // 只复制了一半或样例校验失败的默认公共库。
        var staging = Path.GetFullPath(Path.Combine(parent, "." + name + ".lightning-init-" + Guid.NewGuid().ToString("N")));
        // Guards against a name that would place the staging folder outside the parent, which
        // would stop the later Move from being a rename within one folder.
        if (!string.Equals(Path.GetDirectoryName(staging), parent, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("默认公共库暂存目录不在预期的工作区父目录内。");
        _validateWritablePath(staging);
        var moved = false;
        try
        {
            var localRoot = Path.Combine(staging, "Local");
            Directory.CreateDirectory(localRoot);
            // The standard data goes into staging\Local, so after the move the default root
            // already has the workspace layout.
            CopyStandardData(localRoot);
            ReadValidSample(new ResourceStore(validateRoot: _validateWritablePath), localRoot);

            // Re-checked after the slow copy, because a configuration or folder may have appeared
            // meanwhile. The staging folder is then removed in finally.
            if (File.Exists(_markerPath) || HasExistingWorkspace())
            {
                RecordHandled();
                return false;
            }
            try
            {
                Directory.Move(staging, _defaultRoot);
                moved = true;
            }
            catch (IOException) when (Directory.Exists(_defaultRoot) || File.Exists(_defaultRoot))
            {
                RecordHandled();
                return false;
            }

            // The workspace is already in place, so a failure to rebuild names and descriptions is
            // reported as a warning instead of undoing the move.
            try
            {
                using var session = new ResourceStore(validateRoot: _validateWritablePath).Open("local", Path.Combine(_defaultRoot, "Local"));
                PresentationWarnings = session.RebuildPresentation();
            }
            catch (Exception exception)
            {
                PresentationWarnings = new[] { "标准样例已准备，名称与说明未更新：" + exception.Message };
            }
            try { RecordHandled(); }
            catch (Exception exception) { throw new IOException("默认公共库已创建，但初始化记录保存失败；请检查用户配置目录。", exception); }
            return true;
        }
        finally
        {
            // moved stays false on every path that keeps the staging folder unused, including
            // exceptions. The location and link checks are repeated before the recursive delete.
            if (!moved && Directory.Exists(staging))
            {
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(staging)), parent, StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("拒绝清理不安全的公共库暂存目录：" + staging);
                Directory.Delete(staging, true);
            }
        }
    }

    private bool HasExistingWorkspace()
    {
        // A file at the default root also counts, so setup never overwrites or moves over it.
        return _workspace.HasExplicitConfiguration || Directory.Exists(_defaultRoot) || File.Exists(_defaultRoot);
    }

    /// <summary>
    /// Strips surrounding spaces and quotes, expands to a full path and trims trailing separators.
    /// For example, "D:\Libs\" gives D:\Libs, while D:\ trims to D: and equals its trimmed root, so
    /// it is rejected.
    /// </summary>
    private static string NormalizeWorkspaceRoot(string? candidatePath)
    {
        var value = candidatePath?.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("工作区路径不能为空，请输入或选择有效的本机目录。");
        string fullPath;
        try { fullPath = Path.GetFullPath(value); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new IOException("工作区路径无效，请检查盘符和文件夹名称：" + value, exception); }
        var fullTrimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootTrimmed = Path.GetPathRoot(fullPath)?
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(fullTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("不能将磁盘根目录作为公共库工作区。");
        return fullTrimmed;
    }

    /// <summary>
    /// Walks from the given path up to the filesystem root and throws at the first level that
    /// FindParentWorkspace recognizes as a workspace's data folder.
    /// </summary>
    private static void RejectManagedAncestor(string? ancestor, string selectedRoot, string? currentRoot)
    {
        while (ancestor is not null)
        {
            // 允许工作区下已有的公开与隔离挂载，但不允许选择 Cloud 内部或其它
            // 仍属于公共库工作区的目录，否则旧 Cloud 会污染新的本地库。
            if (FindParentWorkspace(ancestor, currentRoot) is { } parent)
                throw new InvalidOperationException($"“{selectedRoot}”位于公共库的资料目录内。请选择公共库文件夹“{parent}”或其他位置。");
            ancestor = Path.GetDirectoryName(ancestor);
        }
    }

    /// <summary>
    /// Only folders named Local, Cloud or Recovery (any case) can be data folders. The parent
    /// counts as their workspace when it is the current workspace, when the Local folder has
    /// library layout, or when Cloud holds a valid space with that layout. A folder that holds its
    /// own Local is treated as a workspace, not a data folder.
    /// </summary>
    private static string? FindParentWorkspace(string root, string? currentRoot)
    {
        var name = Path.GetFileName(root);
        var isLocal = string.Equals(name, "Local", StringComparison.OrdinalIgnoreCase);
        if (!isLocal && !string.Equals(name, "Cloud", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(name, "Recovery", StringComparison.OrdinalIgnoreCase)) return null;
        var parent = Path.GetDirectoryName(root);
        if (string.Equals(parent, currentRoot?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return parent;
        if (Directory.Exists(Path.Combine(root, "Local"))) return null;
        // For Cloud or Recovery, the sibling Local folder decides. For example, W\Recovery returns
        // W when W\Local holds every kind folder.
        if (HasLibrarySourceLayout(isLocal ? root : Path.Combine(parent, "Local"))) return parent;
        var cloud = Path.Combine(parent, "Cloud");
        return Directory.Exists(cloud)
            && Directory.EnumerateDirectories(cloud).Any(space => CloudLibraryPath.IsValidSpaceId(Path.GetFileName(space))
                && HasLibrarySourceLayout(space)) ? parent : null;
    }

    /// <summary>
    /// True when every kind folder exists, or when any existing one contains a folder with a valid
    /// id and a resource.json file.
    /// </summary>
    private static bool HasLibrarySourceLayout(string root)
    {
        var containers = ResourceLayout.Kinds
            .Select(kind => Path.Combine(root, ResourceLayout.Root(kind)))
            .Where(Directory.Exists).ToArray();
        return containers.Length == ResourceLayout.Kinds.Length
            || containers.Any(folder => Directory.EnumerateDirectories(folder).Any(record => ResourceLayout.IsValidId(Path.GetFileName(record))
                && File.Exists(Path.Combine(record, "resource.json"))));
    }

    private static void ValidateCurrentUserDirectory(string path)
    {
        LibraryProductIsolation.ValidateLightningDirectory(path);
        if (PhysicalLibraryPath.Overlaps(path, InstallerPath.RootPath))
            throw new InvalidOperationException("请选择安装目录之外的公共库工作区。");
    }

    /// <summary>
    /// The catalog must be valid and hold at least one resource of every kind. The message lists at
    /// most the first three catalog errors.
    /// </summary>
    private static ResourceCatalog ReadValidSample(ResourceStore store, string local)
    {
        var catalog = store.Read("local", local);
        if (!catalog.IsValid || ResourceLayout.Kinds.Any(kind => catalog.Resources.All(item => item.Resource.Kind != kind)))
            throw new InvalidDataException("随软件提供的标准公共库资料不完整或校验失败：" + string.Join("；", catalog.Errors.Take(3)));
        return catalog;
    }

    /// <summary>
    /// A missing Local is empty and a linked Local is not. Files occupying kind-folder slots throw.
    /// Otherwise only directories may appear: .soldator with allowed contents, and kind folders
    /// holding nothing but managed shortcuts.
    /// </summary>
    private static bool IsEmptyLocal(string local)
    {
        var localSlot = CheckDirectorySlot(local, "本地库路径");
        if (localSlot is null) return true;
        if ((localSlot.Value & FileAttributes.ReparsePoint) != 0) return false;
        foreach (var kind in ResourceLayout.Kinds)
            _ = CheckDirectorySlot(Path.Combine(local, ResourceLayout.Root(kind)), "资料目录");
        foreach (var path in Directory.EnumerateFileSystemEntries(local))
        {
            var name = Path.GetFileName(path);
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                return false;
            if (string.Equals(name, ".soldator", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var metadata in Directory.EnumerateFileSystemEntries(path))
                {
                    var metadataName = Path.GetFileName(metadata);
                    var metadataAttributes = File.GetAttributes(metadata);
                    if ((metadataAttributes & FileAttributes.ReparsePoint) != 0) return false;
                    if ((metadataAttributes & FileAttributes.Directory) != 0)
                    {
                        // Transaction and recovery folders are skipped without looking inside, and
                        // pending work in them is caught later through the session's recovery
                        // warnings.
                        if (string.Equals(metadataName, "transactions", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(metadataName, "recovery", StringComparison.OrdinalIgnoreCase))
                            continue;
                        return false;
                    }
                    // Presentation metadata files are always allowed. The two lock files are
                    // allowed only when zero-length, and any other file makes Local non-empty.
                    if (!ResourceStore.IsPresentationMetadataFile(metadata)
                        && (!string.Equals(metadataName, "resources.lock", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(metadataName, "attribute-editor.lock", StringComparison.OrdinalIgnoreCase) || new FileInfo(metadata).Length != 0))
                        return false;
                }
                continue;
            }
            var kind = ResourceLayout.Kinds.FirstOrDefault(value => string.Equals(ResourceLayout.Root(value), name, StringComparison.OrdinalIgnoreCase));
            // A folder that matches no kind root, or a kind folder with any child that is not a
            // managed shortcut, means Local holds data.
            if (kind is null || Directory.EnumerateFileSystemEntries(path).Any(child => !ResourceStore.IsManagedDirectoryShortcut(local, kind, child))) return false;
        }
        return true;
    }

    private static void CheckCloudDirectorySlots(string root)
    {
        _ = CheckDirectorySlot(Path.Combine(root, "Cloud"), "云端副本目录");
        _ = CheckDirectorySlot(Path.Combine(root, "Recovery"), "备份目录");
    }

    /// <summary>
    /// Returns null when the path is missing, the attributes when it is a directory, and throws
    /// when a file occupies it. Access errors become an IOException naming the label.
    /// </summary>
    private static FileAttributes? CheckDirectorySlot(string path, string label)
    {
        FileAttributes? attributes;
        try { attributes = GetAttributesIfExists(path); }
        catch (UnauthorizedAccessException exception) { throw new IOException($"无法读取{label}，请检查访问权限：" + path, exception); }
        if (attributes is not null
            && (attributes.Value & FileAttributes.Directory) == 0)
            throw new IOException($"{label}被同名文件占用，请移走该文件或选择其他公共库位置：" + path);
        return attributes;
    }

    /// <summary>
    /// Only the two not-found cases mean missing; every other exception propagates.
    /// </summary>
    private static FileAttributes? GetAttributesIfExists(string path)
    {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private void RecordHandled()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_markerPath) ?? throw new InvalidOperationException("公共库初始化记录没有有效的父目录。"));
        FileStream marker;
        // CreateNew makes concurrent callers race safely: the loser sees the existing marker and
        // returns without error.
        try { marker = new FileStream(_markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read); }
        catch (IOException) when (File.Exists(_markerPath)) { return; }
        using (marker)
        {
            // The single byte is flushed to disk so the marker survives a crash right after setup.
            marker.WriteByte(1);
            marker.Flush(true);
        }
    }

    /// <summary>
    /// Accepts only the shape kind folder, then resource folders, then files. Loose files, nested
    /// folders or links anywhere fail, and each id and relative file path is passed through the
    /// layout parsers before copying.
    /// </summary>
    private void CopyStandardData(string localRoot)
    {
        foreach (var kind in ResourceLayout.Kinds)
        {
            var capitalized = ResourceLayout.Root(kind);
            var sourceContainer = Path.Combine(_standardRoot, capitalized);
            if (!Directory.Exists(sourceContainer)) throw new DirectoryNotFoundException("标准公共库缺少资料目录：" + sourceContainer);
            if ((File.GetAttributes(sourceContainer) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("标准公共库资料目录不能是链接：" + sourceContainer);
            if (Directory.EnumerateFiles(sourceContainer).Any()) throw new InvalidDataException("标准公共库资料目录包含不支持的文件：" + sourceContainer);
            var targetContainer = Path.Combine(localRoot, capitalized);
            Directory.CreateDirectory(targetContainer);
            foreach (var sourceResource in Directory.EnumerateDirectories(sourceContainer))
            {
                var id = Path.GetFileName(sourceResource);
                _ = ResourceLayout.DirectoryPath(kind, id);
                if ((File.GetAttributes(sourceResource) & FileAttributes.ReparsePoint) != 0
                    || Directory.EnumerateDirectories(sourceResource).Any())
                    throw new InvalidDataException("标准公共库资料目录包含链接或子目录：" + sourceResource);
                var targetResource = Path.Combine(targetContainer, id);
                Directory.CreateDirectory(targetResource);
                foreach (var sourceFile in Directory.EnumerateFiles(sourceResource))
                {
                    var name = Path.GetFileName(sourceFile);
                    _ = ResourceLayout.ParseFilePath(capitalized + "/" + id + "/" + name);
                    if ((File.GetAttributes(sourceFile) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("标准公共库资料不能是链接：" + sourceFile);
                    var targetFile = Path.Combine(targetResource, name);
                    // Overwrite is off, so a file already present at the target throws instead of
                    // being replaced.
                    File.Copy(sourceFile, targetFile, false);
                    var targetAttributes = File.GetAttributes(targetFile);
                    // Clearing the read-only flag lets later saves edit the files and lets the
                    // recursive staging delete remove them.
                    if ((targetAttributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(targetFile, targetAttributes & ~FileAttributes.ReadOnly);
                }
            }
        }
        ValidateStandardInventory(localRoot);
    }

    /// <summary>
    /// Checks the copy against the embedded manifest. Every entry must lie under the sample prefix,
    /// be listed once, exist and match its SHA-256 hash, and the total file count must equal the
    /// manifest count. For example, 12 listed files with 13 copied files fail.
    /// </summary>
    private void ValidateStandardInventory(string localRoot)
    {
        try
        {
            using var stream = typeof(DefaultPublicLibraryInitializer).Assembly.GetManifestResourceStream("SoldaTor.StandardPublicLibrary.source.json")
                ?? throw new InvalidDataException("标准样例文件清单缺失，请修复安装。");
            using var document = JsonDocument.Parse(stream);
            if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("标准样例文件清单无效，请修复安装。");
            var expected = new HashSet<string>(StringComparer.Ordinal);
            const string prefix = "samples/standard-cad/";
            foreach (var item in files.EnumerateArray())
            {
                if (!item.TryGetProperty("destination", out var destination) || destination.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("sha256", out var sha) || sha.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("标准样例文件清单无效，请修复安装。");
                var destinationText = destination.GetString()!;
                if (!destinationText.StartsWith(prefix, StringComparison.Ordinal))
                    throw new InvalidDataException("标准样例文件清单含未知路径，请修复安装。");
                // The prefix is removed, so a destination of samples/standard-cad/X/id/file
                // becomes X/id/file relative to Local.
                var relative = destinationText.Substring(prefix.Length);
                _ = ResourceLayout.ParseFilePath(relative);
                var target = Path.Combine(localRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!expected.Add(relative) || !File.Exists(target)
                    || !string.Equals(ResourceStore.FileHash(target), sha.GetString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("标准样例缺少文件或文件校验失败，请修复安装：" + relative);
            }
            // An empty manifest is rejected, and counting every file under the copy catches extra
            // files the manifest does not list.
            if (expected.Count == 0 || Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories).Count() != expected.Count)
                throw new InvalidDataException("标准样例与文件清单不一致，请修复安装。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("标准样例文件清单无法读取，请修复安装。", exception);
        }
    }
}
