using System;
using System.IO;
using System.Text.Json;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>
/// Keeps each design project as JSON in project.json under the project root's metadata folder
/// (<see cref="ProjectPaths.MetadataDirectoryName"/>).
/// </summary>
public sealed class LocalJsonProjectRepository : IProjectRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public bool Exists(string projectRoot) => File.Exists(ProjectPaths.GetProjectFilePath(projectRoot));

    /// <summary>
    /// A file of another schema version, or one that is not a project, is refused rather than read
    /// with defaults.
    /// </summary>
    public DesignProject Load(string projectRoot)
    {
        var path = ProjectPaths.GetProjectFilePath(projectRoot);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var project = JsonSerializer.Deserialize<DesignProject>(stream, JsonOptions);
            if (project == null || project.SchemaVersion != DesignProject.CurrentSchemaVersion || string.IsNullOrWhiteSpace(project.ProjectId))
                throw new ProjectValidationException(new[] { "项目文件格式无效或版本不受支持：" + path });
            return project;
        }
        catch (JsonException exception)
        {
            throw new ProjectValidationException(new[] { "项目文件无法读取：" + path + "。" + exception.Message });
        }
    }

    /// <summary>
    /// Each save advances Revision, the token DesignProjectService compares against what a caller
    /// loaded. The file is written beside the old one and swapped in, keeping the previous one as
    /// .bak.
    /// </summary>
    public void Save(string projectRoot, DesignProject project)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        var path = ProjectPaths.GetProjectFilePath(projectRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        project.Revision++;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, project, JsonOptions);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
            else File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
