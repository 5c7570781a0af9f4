using System;
using System.Text.Json.Serialization;

namespace SoldaTor.Infrastructure.Projects;
/// <summary>
/// Entry in the per-user recent project list; ProjectRoot is unique within the list, compared
/// without case.
/// </summary>
public sealed class RecentProjectEntry
{
    public string ProjectRoot { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectNo { get; set; }
    public string? LastDrawingRelativePath { get; set; }
    public DateTimeOffset? LastVisitedAtUtc { get; set; }
    /// <summary>
    /// A reopening of the same drawing within a minute of LastVisitedAtUtc, which does not count as
    /// a new visit; cleared by the next real visit.
    /// </summary>
    public DateTimeOffset? LatestVisitObservedAtUtc { get; set; }
    /// <summary>
    /// When the project at ProjectRoot was last (re)identified: added, replaced or relocated.
    /// </summary>
    public DateTimeOffset? IdentityObservedAtUtc { get; set; }
    public bool IsPinned { get; set; }
    /// <summary>
    /// The latest time the project was seen open, reopenings within the minute included.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? EffectiveLastVisitedAtUtc => LatestVisitObservedAtUtc ?? LastVisitedAtUtc;
    /// <summary>
    /// Shallow copy is enough because every member is a string, a value type or a nullable value.
    /// </summary>
    internal RecentProjectEntry Copy() => (RecentProjectEntry)MemberwiseClone();
}
