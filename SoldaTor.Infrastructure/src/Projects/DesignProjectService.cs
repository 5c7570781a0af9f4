/*
 * Creates design projects and registers, rebinds and looks up DWG drawings in them through
 * IProjectRepository. Each drawing operation starts with a read-only assessment that resolves the
 * root and DWG paths, requires the DWG file to exist, loads any project and picks a status. The
 * mutating method then turns that status into an exception or changes and saves the project
 * instance the assessment loaded. After each save the optional ProjectRootLocator is invalidated,
 * and new registrations create their CFG directory only after the save. UpdateProjectInfo checks
 * caller-supplied expected values before writing.
 */
using System;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure.Projects;

public sealed class DesignProjectService
{
    private readonly IProjectRepository repository;
    /// <summary>
    /// Optional; when null, saves skip the invalidation step.
    /// </summary>
    private readonly ProjectRootLocator? projectRootLocator;

    public DesignProjectService(IProjectRepository repository)
        : this(repository, projectRootLocator: null)
    {
    }

    public DesignProjectService(IProjectRepository repository, ProjectRootLocator? projectRootLocator)
    {
        this.repository = repository;
        this.projectRootLocator = projectRootLocator;
    }

    /// <summary>
    /// Makes the root directory before checking for an existing project, so the directory exists
    /// even when that check throws. The new project has no drawings and default tolerances.
    /// </summary>
    public DesignProject Create(string projectRoot, string projectName, string? projectNo = null)
    {
        var fullRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        Directory.CreateDirectory(fullRoot);
        if (repository.Exists(fullRoot))
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }
        var project = DesignProject.Create(projectName, projectNo);
        repository.Save(fullRoot, project);
        projectRootLocator?.Invalidate(fullRoot);
        return project;
    }

    /// <summary>
    /// Writes the name, the number and optionally the tolerance pair, but only if the disk copy
    /// still matches what the caller loaded. ProjectId, Revision, name and number are compared
    /// ordinally, and a null number equals only null. When tolerances are passed, their Expected
    /// pair must equal the disk values exactly as doubles. A stale caller gets
    /// InvalidOperationException before the new name is validated.
    /// </summary>
    public DesignProject UpdateProjectInfo(
        string projectRoot,
        string expectedProjectId,
        long expectedRevision,
        string expectedProjectName,
        string? expectedProjectNo,
        string projectName,
        string? projectNo,
        ((double WidthMm, double LengthMm) Expected, (double WidthMm, double LengthMm) Requested)? panelCuttingTolerances = null)
    {
        var fullRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        var project = repository.Load(fullRoot);
        // Do not overwrite newer on-disk project information when the workbench
        // still has the Revision loaded at open time.
        var currentTolerances = (project.PanelCuttingWidthToleranceMm, project.PanelCuttingLengthToleranceMm);
        if (!string.Equals(project.ProjectId, expectedProjectId, StringComparison.Ordinal)
            || project.Revision != expectedRevision
            || !string.Equals(project.ProjectName, expectedProjectName, StringComparison.Ordinal)
            || !string.Equals(project.ProjectNo, expectedProjectNo, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("项目资料已变化，请刷新项目工作台后重试。");
        }
        // A caller that passes no tolerances keeps the on-disk tolerance pair.
        if (panelCuttingTolerances is { } requestedTolerances
            && requestedTolerances.Expected != currentTolerances)
        {
            // Reached only when a tolerance pair was passed and its Expected value differs from
            // disk, for example expected (1, 3) while the file now holds (1, 2).
            throw new InvalidOperationException("项目下料允许偏差已变化，请刷新项目工作台后重试。");
        }

        var effectiveTolerances = panelCuttingTolerances?.Requested ?? currentTolerances;
        // The name is trimmed and must not be blank. The number is trimmed and a blank number is
        // stored as null, matching DesignProject.Create.
        var normalizedName = projectName?.Trim() ?? string.Empty;
        var normalizedNo = string.IsNullOrWhiteSpace(projectNo) ? null : projectNo.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            throw new ProjectValidationException(new[] { "项目名称不能为空。" });
        }

        // Keep unrelated external drawing-order changes; merge this user-visible project
        // field into the latest disk copy without changing the drawing identity.
        var nextTolerances = (project.PanelCuttingWidthToleranceMm, project.PanelCuttingLengthToleranceMm);
        // With nothing to change, the loaded project is returned without saving or invalidating.
        // Disk "A", no number and (1, 3) against a call with " A ", "  " and no tolerances
        // normalizes to the same values and returns here.
        if (string.Equals(project.ProjectName, normalizedName, StringComparison.Ordinal)
            && string.Equals(project.ProjectNo, normalizedNo, StringComparison.Ordinal)
            && nextTolerances == effectiveTolerances)
        {
            return project;
        }
        project.ProjectName = normalizedName;
        project.ProjectNo = normalizedNo;
        (project.PanelCuttingWidthToleranceMm, project.PanelCuttingLengthToleranceMm) = effectiveTolerances;
        repository.Save(fullRoot, project);
        projectRootLocator?.Invalidate(fullRoot);
        return project;
    }

    /// <summary>
    /// Starts a project in a root that has none and registers the given DWG as its first drawing.
    /// Any status other than ProjectNotFound means a project already exists and is rejected, and a
    /// missing DWG makes the assessment throw. Unlike Create, this does not create the root
    /// directory.
    /// </summary>
    public DesignProjectCreationResult CreateWithExistingDrawing(
        string projectRoot,
        string projectName,
        string dwgPath,
        string? projectNo = null,
        (double WidthMm, double LengthMm)? panelCuttingTolerances = null)
    {
        var assessment = AssessExistingDrawing(projectRoot, dwgPath);
        if (assessment.Status != ExistingDrawingJoinStatus.ProjectNotFound)
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }
        var project = DesignProject.Create(projectName, projectNo);
        // Tolerances replace the 1 mm / 3 mm defaults only when supplied.
        if (panelCuttingTolerances is { } requestedTolerances)
        {
            project.PanelCuttingWidthToleranceMm = requestedTolerances.WidthMm;
            project.PanelCuttingLengthToleranceMm = requestedTolerances.LengthMm;
        }

        var drawing = CreateDrawing(assessment);
        project.Drawings.Add(drawing);
        // Never overwrite a project that appeared in the root after the preflight
        // observed it as absent.
        if (repository.Exists(assessment.ProjectRoot))
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }
        // Saves to the full root recorded by the assessment, the same path that was checked.
        repository.Save(assessment.ProjectRoot, project);
        projectRootLocator?.Invalidate(assessment.ProjectRoot);
        // Runs after Save, so if it throws, the project and its first drawing are already on disk.
        CreateConfigDirectoryAfterProjectSave(assessment.ProjectRoot, drawing.ConfigRelativePath);
        return new DesignProjectCreationResult(project, drawing);
    }

    /// <summary>
    /// Registers a DWG in the project that already exists at the root. ProjectNotFound and
    /// AlreadyRegistered become validation errors; any other status except ReadyToJoin becomes
    /// InvalidOperationException.
    /// </summary>
    public ProjectDrawing AddExistingDrawing(string projectRoot, string dwgPath)
    {
        var assessment = AssessExistingDrawing(projectRoot, dwgPath);
        if (assessment.Status == ExistingDrawingJoinStatus.ProjectNotFound)
        {
            throw new ProjectValidationException(new[] { "当前 DWG 所在目录不包含设计项目。" });
        }
        if (assessment.Status == ExistingDrawingJoinStatus.AlreadyRegistered)
        {
            throw new ProjectValidationException(new[] { "该 DWG 已经属于当前设计项目。" });
        }
        if (assessment.Status != ExistingDrawingJoinStatus.ReadyToJoin)
        {
            throw new InvalidOperationException($"不支持的图纸登记状态: {assessment.Status}。");
        }
        var fullRoot = assessment.ProjectRoot;
        // AssessExistingDrawing always sets Project for ReadyToJoin; this check covers an
        // assessment built another way.
        var project = assessment.Project
            ?? throw new InvalidOperationException("登记图纸前未能加载设计项目。");
        var drawing = CreateDrawing(assessment);
        // The drawing is added to the instance loaded during assessment, and that whole instance
        // is saved.
        project.Drawings.Add(drawing);
        repository.Save(fullRoot, project);
        // The locator is invalidated with the full DWG path here, whereas Create and
        // CreateWithExistingDrawing pass the project root.
        projectRootLocator?.Invalidate(assessment.DwgPath);
        CreateConfigDirectoryAfterProjectSave(fullRoot, drawing.ConfigRelativePath);
        return drawing;
    }

    /// <summary>
    /// Read-only: nothing is saved. A missing DWG throws ProjectValidationException. Otherwise the
    /// status is ProjectNotFound (Project null), AlreadyRegistered (RegisteredDrawing set) or
    /// ReadyToJoin (Project set, no drawing).
    /// </summary>
    public ExistingDrawingJoinAssessment AssessExistingDrawing(string projectRoot, string dwgPath)
    {
        var fullRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        // The existence check uses the full path rebuilt from the relative path, the same relative
        // form later stored in the drawing.
        var relativeDwgPath = ProjectPaths.GetDwgRelativePath(fullRoot, dwgPath);
        var fullDwgPath = ProjectPaths.GetFullProjectPath(fullRoot, relativeDwgPath);
        if (!File.Exists(fullDwgPath))
        {
            throw new ProjectValidationException(new[] { "DWG 文件不存在: " + fullDwgPath });
        }

        var displayName = ProjectPaths.GetDrawingDisplayName(relativeDwgPath);
        // The CFG path is derived from the DWG's relative path, not chosen by the caller.
        var configRelativePath = ProjectPaths.GetConfigRelativePath(relativeDwgPath);
        if (!repository.Exists(fullRoot))
        {
            return new ExistingDrawingJoinAssessment(
                ExistingDrawingJoinStatus.ProjectNotFound,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project: null,
                registeredDrawing: null);
        }

        var project = repository.Load(fullRoot);
        // Matching uses the DWG path only, so a drawing that shares just the CFG path does not
        // count as registered.
        var registeredDrawing = FindDrawing(project, relativeDwgPath);
        return registeredDrawing is null
            ? new ExistingDrawingJoinAssessment(
                ExistingDrawingJoinStatus.ReadyToJoin,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                registeredDrawing: null)
            : new ExistingDrawingJoinAssessment(
                ExistingDrawingJoinStatus.AlreadyRegistered,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                registeredDrawing);
    }

    /// <summary>
    /// Rebind one registration locally stored in the current project directory.
    /// This never scans sibling projects and does not touch the source drawing metadata.
    /// </summary>
    public ExistingDrawingRebindAssessment AssessDrawingRebind(
        string projectRoot,
        string drawingId,
        string dwgPath)
    {
        // Null, empty or whitespace ids throw ArgumentException before any file or repository
        // access.
        if (string.IsNullOrWhiteSpace(drawingId))
        {
            throw new ArgumentException("图纸 ID 不能为空。", nameof(drawingId));
        }

        var fullRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        var relativeDwgPath = ProjectPaths.GetDwgRelativePath(fullRoot, dwgPath);
        var fullDwgPath = ProjectPaths.GetFullProjectPath(fullRoot, relativeDwgPath);
        if (!File.Exists(fullDwgPath))
        {
            throw new ProjectValidationException(new[] { "DWG 文件不存在: " + fullDwgPath });
        }

        var displayName = ProjectPaths.GetDrawingDisplayName(relativeDwgPath);
        var configRelativePath = ProjectPaths.GetConfigRelativePath(relativeDwgPath);
        if (!repository.Exists(fullRoot))
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.ProjectNotFound,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project: null,
                sourceDrawing: null,
                conflictingDrawing: null);
        }

        var project = repository.Load(fullRoot);
        // The source is the first drawing whose id matches case-insensitively.
        var source = project.Drawings.FirstOrDefault(
            x => string.Equals(x.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase));
        if (source is null)
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.SourceDrawingNotFound,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                sourceDrawing: null,
                conflictingDrawing: null);
        }
        // AlreadyCurrent needs both the DWG and CFG paths to match already. This test runs before
        // the conflict search, so a rebind to the current location never reports a conflict.
        if (string.Equals(source.DwgRelativePath, relativeDwgPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(source.ConfigRelativePath, configRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.AlreadyCurrent,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                source,
                conflictingDrawing: null);
        }

        // A conflict is any other drawing already using the target DWG path or the target CFG
        // path. With A at a.dwg and B at b.dwg, rebinding A to b.dwg finds B and yields
        // TargetConflict.
        var conflict = project.Drawings.FirstOrDefault(x =>
            !string.Equals(x.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(x.DwgRelativePath, relativeDwgPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.ConfigRelativePath, configRelativePath, StringComparison.OrdinalIgnoreCase)));
        return conflict is null
            ? new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.ReadyToRebind,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                source,
                conflictingDrawing: null)
            : new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.TargetConflict,
                fullRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                displayName,
                project,
                source,
                conflict);
    }

    /// <summary>
    /// Moves an existing registration to a new DWG path and keeps its DrawingId. AlreadyCurrent
    /// returns the registration without saving. The other non-ready statuses become validation
    /// errors that name the missing id or the drawing holding the target path.
    /// </summary>
    public ProjectDrawing RebindExistingDrawing(string projectRoot, string drawingId, string dwgPath)
    {
        var assessment = AssessDrawingRebind(projectRoot, drawingId, dwgPath);
        switch (assessment.Status)
        {
            case ExistingDrawingRebindStatus.AlreadyCurrent:
                return assessment.SourceDrawing!;
            case ExistingDrawingRebindStatus.ProjectNotFound:
                throw new ProjectValidationException(new[] { "当前 DWG 所在目录不包含设计项目。" });
            case ExistingDrawingRebindStatus.SourceDrawingNotFound:
                throw new ProjectValidationException(new[] { "项目中不存在图纸 ID: " + drawingId + "。" });
            case ExistingDrawingRebindStatus.TargetConflict:
                throw new ProjectValidationException(new[] { "目标路径已被图纸“" + ProjectPaths.GetDrawingDisplayName(assessment.ConflictingDrawing!.DwgRelativePath) + "”使用。" });
            case ExistingDrawingRebindStatus.ReadyToRebind:
                var fullRoot = assessment.ProjectRoot;
                var project = assessment.Project
                    ?? throw new InvalidOperationException("重新绑定前未能加载设计项目。");
                var drawing = assessment.SourceDrawing
                    ?? throw new InvalidOperationException("重新绑定前未能加载原图纸登记。");
                // SourceDrawing is the instance inside project.Drawings, so changing its paths
                // changes the project saved next.
                drawing.DwgRelativePath = assessment.DwgRelativePath;
                drawing.ConfigRelativePath = assessment.ConfigRelativePath;
                repository.Save(fullRoot, project);
                projectRootLocator?.Invalidate(assessment.DwgPath);
                return drawing;
            default:
                throw new InvalidOperationException($"不支持的图纸重新绑定状态: {assessment.Status}。");
        }
    }

    /// <summary>
    /// The argument is normalized, but stored paths are compared as saved, case-insensitively. The
    /// first match wins, and null means no drawing has that path.
    /// </summary>
    public ProjectDrawing? FindDrawing(DesignProject project, string dwgRelativePath)
    {
        var normalizedPath = ProjectPaths.NormalizeProjectRelativePath(dwgRelativePath);
        return project.Drawings.FirstOrDefault(x =>
            string.Equals(x.DwgRelativePath, normalizedPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gives each registration a new 32-digit GUID id and takes its paths from the assessment, so
    /// they match what was checked.
    /// </summary>
    private static ProjectDrawing CreateDrawing(ExistingDrawingJoinAssessment assessment)
    {
        return new ProjectDrawing
        {
            DrawingId = Guid.NewGuid().ToString("N"),
            DwgRelativePath = assessment.DwgRelativePath,
            ConfigRelativePath = assessment.ConfigRelativePath
        };
    }

    private static void CreateConfigDirectoryAfterProjectSave(string projectRoot, string configRelativePath)
    {
        // The project already exists at this point. If the derived CFG directory could not
        // be created, report that the registration was saved and how to recover.
        try
        {
            // CreateDirectory succeeds on an existing directory, so a retry after a partial
            // failure works once the cause is removed.
            Directory.CreateDirectory(ProjectPaths.GetFullProjectPath(projectRoot, configRelativePath));
        }
        catch (Exception exception)
        {
            // Any failure is rewrapped with the original as InnerException, so callers get one
            // exception type meaning the save already happened.
            throw new InvalidOperationException("项目登记已保存，但 CFG 目录初始化未完成。请检查目录权限或同名路径后重试初始化，必要时执行项目关联修复。", exception);
        }
    }
}

/// <summary>
/// Returned by CreateWithExistingDrawing; the internal constructor limits creation to this
/// assembly.
/// </summary>
public sealed class DesignProjectCreationResult
{
    internal DesignProjectCreationResult(DesignProject project, ProjectDrawing drawing)
    {
        Project = project;
        Drawing = drawing;
    }

    public DesignProject Project { get; }
    public ProjectDrawing Drawing { get; }
}

/// <summary>
/// Result of AssessExistingDrawing. ProjectRoot and DwgPath are full paths, while DwgRelativePath
/// and ConfigRelativePath are root-relative. As built there, Project is null only for
/// ProjectNotFound, and RegisteredDrawing is set only for AlreadyRegistered.
/// </summary>
public sealed class ExistingDrawingJoinAssessment
{
    internal ExistingDrawingJoinAssessment(
        ExistingDrawingJoinStatus status,
        string projectRoot,
        string dwgPath,
        string dwgRelativePath,
        string configRelativePath,
        string drawingName,
        DesignProject? project,
        ProjectDrawing? registeredDrawing)
    {
        Status = status;
        ProjectRoot = projectRoot;
        DwgPath = dwgPath;
        DwgRelativePath = dwgRelativePath;
        ConfigRelativePath = configRelativePath;
        DrawingName = drawingName;
        Project = project;
        RegisteredDrawing = registeredDrawing;
    }

    public ExistingDrawingJoinStatus Status { get; }
    public string ProjectRoot { get; }
    public string DwgPath { get; }
    public string DwgRelativePath { get; }
    public string ConfigRelativePath { get; }
    public string DrawingName { get; }
    public DesignProject? Project { get; }
    public ProjectDrawing? RegisteredDrawing { get; }
}

/// <summary>
/// Result of AssessDrawingRebind. As built there, Project is null only for ProjectNotFound,
/// SourceDrawing is null for ProjectNotFound and SourceDrawingNotFound, and ConflictingDrawing is
/// set only for TargetConflict. RebindExistingDrawing relies on these rules where it uses the
/// null-forgiving operator.
/// </summary>
public sealed class ExistingDrawingRebindAssessment
{
    internal ExistingDrawingRebindAssessment(ExistingDrawingRebindStatus status, string projectRoot,
        string dwgPath, string dwgRelativePath, string configRelativePath, string drawingName,
        DesignProject? project, ProjectDrawing? sourceDrawing, ProjectDrawing? conflictingDrawing)
    {
        Status = status;
        ProjectRoot = projectRoot;
        DwgPath = dwgPath;
        DwgRelativePath = dwgRelativePath;
        ConfigRelativePath = configRelativePath;
        DrawingName = drawingName;
        Project = project;
        SourceDrawing = sourceDrawing;
        ConflictingDrawing = conflictingDrawing;
    }

    public ExistingDrawingRebindStatus Status { get; }
    public string ProjectRoot { get; }
    public string DwgPath { get; }
    public string DwgRelativePath { get; }
    public string ConfigRelativePath { get; }
    public string DrawingName { get; }
    public DesignProject? Project { get; }
    public ProjectDrawing? SourceDrawing { get; }
    public ProjectDrawing? ConflictingDrawing { get; }
}
