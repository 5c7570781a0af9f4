/*
 * Holds the persisted state of a design project: identity, name and number, timestamps, a revision
 * counter, and its drawing and material lists. Create builds a new project at the current schema
 * version with a fresh id and a single shared timestamp.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.Projects;

public sealed class DesignProject
{
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; set; }

    public string ProjectId { get; set; } = string.Empty;

    public string ProjectName { get; set; } = string.Empty;

    public string ProjectNo { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset ModifiedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public long Revision { get; set; }

    public List<ProjectDrawing> Drawings { get; set; } = new List<ProjectDrawing>();

    public List<ProjectMaterial> Materials { get; set; } = new List<ProjectMaterial>();

    /// <summary>
    /// Trims the name, and turns null into empty. A blank number becomes null. Passing now lets
    /// callers fix both timestamps to one known value.
    /// </summary>
    public static DesignProject Create(string projectName, string projectNo = null, DateTimeOffset? now = null)
    {
        DateTimeOffset timestamp = now ?? DateTimeOffset.UtcNow;
        return new DesignProject
        {
            SchemaVersion = CurrentSchemaVersion,
            ProjectId = Guid.NewGuid().ToString("N"),
            ProjectName = (projectName ?? string.Empty).Trim(),
            ProjectNo = string.IsNullOrWhiteSpace(projectNo) ? null : projectNo.Trim(),
            CreatedAtUtc = timestamp,
            ModifiedAtUtc = timestamp
        };
    }
}
