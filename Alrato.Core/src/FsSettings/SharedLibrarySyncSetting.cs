/*
 * Two plain holders for scheduled sync. Nothing is initialized, so flags start false and intervals
 * and limits start at zero.
 */
using System.Text.Json.Serialization;

namespace Alrato.Core.FsSettings;

public sealed class ProjectScheduleSyncSetting
{
    public bool IsSyncEnabled { get; set; }
    public int IntervalSecond { get; set; }
    public int SyncMaxCount { get; set; }
    public int LatestUpdateMaxDays { get; set; }
}

public sealed class SharedLibraryScheduleSyncSetting
{
    public bool IsSyncEnabled { get; set; }
    public int IntervalSecond { get; set; }
}
