/*
 * Creates design projects and registers or re-points existing DWG drawings in them, saving each
 * change through the repository under the root returned by ProjectPaths.GetFullProjectRoot.
 * Drawing work runs in two stages. An Assess method resolves paths, requires the DWG file to
 * exist, loads the project and sorts the case into a status. The matching action method then turns
 * that status into an exception, a plain return or a save. The action mutates the same project
 * instance the assessment loaded. After each save the optional root locator is invalidated. For a
 * newly registered drawing, the config directory is created only after the project is saved.
 */
using System;
using System.IO;
using System.Linq;

namespace SoldaTor.Infrastructure.Projects;

public sealed class DesignProjectService
{
    private readonly IProjectRepository repository;
    /// <summary>
    /// May be null, because the one-argument constructor passes null. Every use goes through ?., so
    /// invalidation is then skipped.
    /// </summary>
    private readonly ProjectRootLocator projectRootLocator;

    public DesignProjectService(IProjectRepository repository)
        : this(repository, null)
    {
    }

    public DesignProjectService(IProjectRepository repository, ProjectRootLocator projectRootLocator)
    {
        this.repository = repository;
        this.projectRootLocator = projectRootLocator;
    }

    /// <summary>
    /// Creates the root directory first, so that a new folder can be used, and then refuses to
    /// write over a project already stored there. The new project starts with no drawings.
    /// </summary>
    public DesignProject Create(string projectRoot, string projectName, string projectNo = null)
    {
        string normalizedRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        Directory.CreateDirectory(normalizedRoot);
        if (repository.Exists(normalizedRoot))
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }

        DesignProject project = DesignProject.Create(projectName, projectNo);
        repository.Save(normalizedRoot, project);
        projectRootLocator?.Invalidate(normalizedRoot);
        return project;
    }

    /// <summary>
    /// Works as an optimistic check. The caller passes the id, revision, name and number it last
    /// saw, and any mismatch with the stored project throws, so an edit based on a stale view is
    /// rejected before any validation.
    /// </summary>
    public DesignProject UpdateProjectInfo(
        string projectRoot,
        string expectedProjectId,
        long expectedRevision,
        string expectedProjectName,
        string expectedProjectNo,
        string projectName,
        string projectNo)
    {
        string normalizedRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        DesignProject project = repository.Load(normalizedRoot);
        // Comparisons are ordinal and case-sensitive. A null expected number matches only a null
        // stored number, and an expected "A1" against a stored "a1" throws.
        if (!string.Equals(project.ProjectId, expectedProjectId, StringComparison.Ordinal) ||
            project.Revision != expectedRevision ||
            !string.Equals(project.ProjectName, expectedProjectName, StringComparison.Ordinal) ||
            !string.Equals(project.ProjectNo, expectedProjectNo, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("项目资料已变化，请刷新项目工作台后重试。");
        }

        // Normalizes the same way as DesignProject.Create: "  Bridge  " becomes "Bridge", and a
        // whitespace-only number becomes null. The emptiness check runs on the trimmed name.
        string normalizedProjectName = projectName?.Trim() ?? string.Empty;
        string normalizedProjectNo = string.IsNullOrWhiteSpace(projectNo) ? null : projectNo.Trim();
        if (string.IsNullOrWhiteSpace(normalizedProjectName))
        {
            throw new ProjectValidationException(new[] { "项目名称不能为空。" });
        }

        // If the normalized values equal the stored ones, nothing is saved and the locator is not
        // invalidated. The loaded project comes back as it was.
        if (string.Equals(project.ProjectName, normalizedProjectName, StringComparison.Ordinal) &&
            string.Equals(project.ProjectNo, normalizedProjectNo, StringComparison.Ordinal))
        {
            return project;
        }

        project.ProjectName = normalizedProjectName;
        project.ProjectNo = normalizedProjectNo;
        repository.Save(normalizedRoot, project);
        projectRootLocator?.Invalidate(normalizedRoot);
        return project;
    }

    /// <summary>
    /// Starts a new project whose first drawing is a DWG already on disk under the root. Any
    /// assessment status other than ProjectNotFound means a project already exists there, and the
    /// method throws.
    /// </summary>
    public DesignProjectCreationResult CreateWithExistingDrawing(
        string projectRoot,
        string projectName,
        string dwgPath,
        string projectNo = null)
    {
        ExistingDrawingJoinAssessment assessment = AssessExistingDrawing(projectRoot, dwgPath);
        if (assessment.Status != ExistingDrawingJoinStatus.ProjectNotFound)
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }

        DesignProject project = DesignProject.Create(projectName, projectNo);
        ProjectDrawing drawing = CreateDrawing(assessment);
        project.Drawings.Add(drawing);
        // Checks for a project again after the in-memory project is built, just before saving. A
        // project stored since the assessment is therefore not written over.
        if (repository.Exists(assessment.ProjectRoot))
        {
            throw new ProjectValidationException(new[] { "该目录已经包含设计项目。" });
        }

        repository.Save(assessment.ProjectRoot, project);
        projectRootLocator?.Invalidate(assessment.ProjectRoot);
        // The config directory is created after the save. If that step fails, the project is
        // already persisted and the wrapped exception says so.
        CreateConfigDirectoryAfterProjectSave(assessment.ProjectRoot, drawing.ConfigRelativePath);
        return new DesignProjectCreationResult(project, drawing);
    }

    /// <summary>
    /// Registers a DWG in an existing project. Only ReadyToJoin goes ahead; the other known
    /// statuses throw validation errors.
    /// </summary>
    public ProjectDrawing AddExistingDrawing(string projectRoot, string dwgPath)
    {
        ExistingDrawingJoinAssessment assessment = AssessExistingDrawing(projectRoot, dwgPath);
        if (assessment.Status == ExistingDrawingJoinStatus.ProjectNotFound)
        {
            throw new ProjectValidationException(new[] { "当前 DWG 所在目录不包含设计项目。" });
        }

        if (assessment.Status == ExistingDrawingJoinStatus.AlreadyRegistered)
        {
            throw new ProjectValidationException(new[] { "该 DWG 已经属于当前设计项目。" });
        }

        // Any status other than the three handled above throws instead of falling through to the
        // save.
        if (assessment.Status != ExistingDrawingJoinStatus.ReadyToJoin)
        {
            throw new InvalidOperationException($"不支持的图纸登记状态: {assessment.Status}。");
        }

        string normalizedRoot = assessment.ProjectRoot;
        // A ReadyToJoin assessment from AssessExistingDrawing always carries the loaded project,
        // and this throw guards that rule.
        DesignProject project = assessment.Project
            ?? throw new InvalidOperationException("登记图纸前未能加载设计项目。");
        ProjectDrawing newDrawing = CreateDrawing(assessment);
        project.Drawings.Add(newDrawing);
        repository.Save(normalizedRoot, project);
        // Invalidates by the full DWG path here, where Create and CreateWithExistingDrawing
        // invalidate by project root.
        projectRootLocator?.Invalidate(assessment.DwgPath);
        CreateConfigDirectoryAfterProjectSave(normalizedRoot, newDrawing.ConfigRelativePath);
        return newDrawing;
    }

    /// <summary>
    /// Turns the DWG into a project-relative path and back into a full path, and throws if no file
    /// exists at that full path. The config path and display name are both derived from the
    /// relative DWG path. A missing project is returned as a status, not thrown. Nothing is saved
    /// here.
    /// </summary>
    public ExistingDrawingJoinAssessment AssessExistingDrawing(string projectRoot, string dwgPath)
    {
        string normalizedRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        string dwgRelative = ProjectPaths.GetDwgRelativePath(normalizedRoot, dwgPath);
        string fullDwgPath = ProjectPaths.GetFullProjectPath(normalizedRoot, dwgRelative);
        if (!File.Exists(fullDwgPath))
        {
            throw new ProjectValidationException(new[] { "DWG 文件不存在: " + fullDwgPath });
        }

        string drawingName = ProjectPaths.GetDrawingDisplayName(dwgRelative);
        string configRelative = ProjectPaths.GetConfigRelativePath(dwgRelative);
        if (!repository.Exists(normalizedRoot))
        {
            return new ExistingDrawingJoinAssessment(
                ExistingDrawingJoinStatus.ProjectNotFound,
                normalizedRoot,
                fullDwgPath,
                dwgRelative,
                configRelative,
                drawingName,
                null,
                null);
        }

        DesignProject project = repository.Load(normalizedRoot);
        // Decides registration by the relative DWG path alone, through FindDrawing. A drawing
        // whose config path matches but whose DWG path differs still gives ReadyToJoin.
        ProjectDrawing registeredDrawing = FindDrawing(project, dwgRelative);
        if (registeredDrawing != null)
        {
            return new ExistingDrawingJoinAssessment(
                ExistingDrawingJoinStatus.AlreadyRegistered,
                normalizedRoot,
                fullDwgPath,
                dwgRelative,
                configRelative,
                drawingName,
                project,
                registeredDrawing);
        }

        return new ExistingDrawingJoinAssessment(
            ExistingDrawingJoinStatus.ReadyToJoin,
            normalizedRoot,
            fullDwgPath,
            dwgRelative,
            configRelative,
            drawingName,
            project,
            null);
    }

    /// <summary>
    /// Checks whether the drawing with the given id can be pointed at another DWG. The checks run
    /// in order: a blank id throws, a missing file throws, then the status is ProjectNotFound,
    /// SourceDrawingNotFound, AlreadyCurrent, TargetConflict or ReadyToRebind. Nothing is saved
    /// here.
    /// </summary>
    public ExistingDrawingRebindAssessment AssessDrawingRebind(
        string projectRoot,
        string drawingId,
        string dwgPath)
    {
        if (string.IsNullOrWhiteSpace(drawingId))
        {
            throw new ArgumentException("图纸 ID 不能为空。", nameof(drawingId));
        }

        string normalizedRoot = ProjectPaths.GetFullProjectRoot(projectRoot);
        string relativeDwgPath = ProjectPaths.GetDwgRelativePath(normalizedRoot, dwgPath);
        string fullDwgPath = ProjectPaths.GetFullProjectPath(normalizedRoot, relativeDwgPath);
        if (!File.Exists(fullDwgPath))
        {
            throw new ProjectValidationException(new[] { "DWG 文件不存在: " + fullDwgPath });
        }

        string drawingName = ProjectPaths.GetDrawingDisplayName(relativeDwgPath);
        string configRelativePath = ProjectPaths.GetConfigRelativePath(relativeDwgPath);
        if (!repository.Exists(normalizedRoot))
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.ProjectNotFound,
                normalizedRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                drawingName,
                null,
                null,
                null);
        }

        DesignProject project = repository.Load(normalizedRoot);
        // Drawing ids are matched ignoring case.
        ProjectDrawing sourceDrawing = project.Drawings.FirstOrDefault(x =>
            string.Equals(x.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase));
        if (sourceDrawing == null)
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.SourceDrawingNotFound,
                normalizedRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                drawingName,
                project,
                null,
                null);
        }

        // AlreadyCurrent needs both the DWG path and the derived config path to match, ignoring
        // case. A drawing with the right DWG but an outdated config path goes on to be rebound,
        // which refreshes its config path.
        if (string.Equals(sourceDrawing.DwgRelativePath, relativeDwgPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(sourceDrawing.ConfigRelativePath, configRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return new ExistingDrawingRebindAssessment(
                ExistingDrawingRebindStatus.AlreadyCurrent,
                normalizedRoot,
                fullDwgPath,
                relativeDwgPath,
                configRelativePath,
                drawingName,
                project,
                sourceDrawing,
                null);
        }

        // A conflict is any other drawing, told apart by id, that already uses the target DWG path
        // or the target config path. The first one in list order is reported.
        ProjectDrawing conflictingDrawing = project.Drawings.FirstOrDefault(x =>
            !string.Equals(x.DrawingId, drawingId, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(x.DwgRelativePath, relativeDwgPath, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.ConfigRelativePath, configRelativePath, StringComparison.OrdinalIgnoreCase)));
        return new ExistingDrawingRebindAssessment(
            conflictingDrawing == null
                ? ExistingDrawingRebindStatus.ReadyToRebind
                : ExistingDrawingRebindStatus.TargetConflict,
            normalizedRoot,
            fullDwgPath,
            relativeDwgPath,
            configRelativePath,
            drawingName,
            project,
            sourceDrawing,
            conflictingDrawing);
    }

    /// <summary>
    /// Turns the assessment into an outcome. AlreadyCurrent returns the drawing without saving. The
    /// failure statuses throw. ReadyToRebind edits the drawing inside the loaded project and saves
    /// that project.
    /// </summary>
    public ProjectDrawing RebindExistingDrawing(
        string projectRoot,
        string drawingId,
        string dwgPath)
    {
        ExistingDrawingRebindAssessment assessment = AssessDrawingRebind(projectRoot, drawingId, dwgPath);
        switch (assessment.Status)
        {
            case ExistingDrawingRebindStatus.AlreadyCurrent:
                return assessment.SourceDrawing;
            case ExistingDrawingRebindStatus.ProjectNotFound:
                throw new ProjectValidationException(new[] { "当前 DWG 所在目录不包含设计项目。" });
            case ExistingDrawingRebindStatus.SourceDrawingNotFound:
                throw new ProjectValidationException(new[] { "项目中不存在图纸 ID: " + drawingId + "。" });
            case ExistingDrawingRebindStatus.TargetConflict:
                throw new ProjectValidationException(new[]
                {
                    "目标路径已被图纸“" + ProjectPaths.GetDrawingDisplayName(assessment.ConflictingDrawing.DwgRelativePath) + "”使用。"
                });
            case ExistingDrawingRebindStatus.ReadyToRebind:
                DesignProject project = assessment.Project
                    ?? throw new InvalidOperationException("重新绑定前未能加载设计项目。");
                ProjectDrawing drawing = assessment.SourceDrawing
                    ?? throw new InvalidOperationException("重新绑定前未能加载原图纸登记。");
                // The drawing keeps its id, and only its two paths change. No config directory is
                // created on this path, unlike the two add paths.
                drawing.DwgRelativePath = assessment.DwgRelativePath;
                drawing.ConfigRelativePath = assessment.ConfigRelativePath;
                repository.Save(assessment.ProjectRoot, project);
                // Invalidates by the new full DWG path.
                projectRootLocator?.Invalidate(assessment.DwgPath);
                return drawing;
            default:
                throw new InvalidOperationException($"不支持的图纸重新绑定状态: {assessment.Status}。");
        }
    }

    /// <summary>
    /// Passes the argument through ProjectPaths.NormalizeProjectRelativePath and compares it,
    /// ignoring case, with each stored DwgRelativePath as stored. Returns the first match, or null.
    /// </summary>
    public ProjectDrawing FindDrawing(DesignProject project, string dwgRelativePath)
    {
        string normalizedPath = ProjectPaths.NormalizeProjectRelativePath(dwgRelativePath);
        return project.Drawings.FirstOrDefault(x => string.Equals(
            x.DwgRelativePath,
            normalizedPath,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each new registration gets a fresh 32-hex-digit id (Guid "N" format) and copies the paths
    /// already derived by the assessment.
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

    /// <summary>
    /// Wraps any failure in InvalidOperationException, keeping the cause as the inner exception.
    /// The message tells the user that the project registration was saved but the config directory
    /// setup did not finish.
    /// </summary>
    private static void CreateConfigDirectoryAfterProjectSave(
        string projectRoot,
        string configRelativePath)
    {
        try
        {
            Directory.CreateDirectory(ProjectPaths.GetFullProjectPath(projectRoot, configRelativePath));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "项目登记已保存，但 CFG 目录初始化未完成。请检查目录权限或同名路径后重试初始化，必要时执行项目关联修复。",
                ex);
        }
    }
}

/// <summary>
/// Pairs a new project with its first drawing. Only this assembly can construct it.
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
/// Immutable result of a join check. Project is null only for ProjectNotFound, and
/// RegisteredDrawing is set only for AlreadyRegistered.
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
        DesignProject project,
        ProjectDrawing registeredDrawing)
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

    /// <summary>
    /// Full DWG path, as opposed to the project-relative DwgRelativePath.
    /// </summary>
    public string DwgPath { get; }

    public string DwgRelativePath { get; }

    public string ConfigRelativePath { get; }

    public string DrawingName { get; }

    public DesignProject Project { get; }

    public ProjectDrawing RegisteredDrawing { get; }
}

/// <summary>
/// Immutable result of a rebind check. Project is null only for ProjectNotFound. SourceDrawing is
/// null for ProjectNotFound and SourceDrawingNotFound. ConflictingDrawing is set only for
/// TargetConflict.
/// </summary>
public sealed class ExistingDrawingRebindAssessment
{
    internal ExistingDrawingRebindAssessment(
        ExistingDrawingRebindStatus status,
        string projectRoot,
        string dwgPath,
        string dwgRelativePath,
        string configRelativePath,
        string drawingName,
        DesignProject project,
        ProjectDrawing sourceDrawing,
        ProjectDrawing conflictingDrawing)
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

    public DesignProject Project { get; }

    public ProjectDrawing SourceDrawing { get; }

    public ProjectDrawing ConflictingDrawing { get; }
}
