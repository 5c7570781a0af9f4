/*
 * Plain holder for DWG file upload and local backup options; nothing is initialized, so numbers
 * start at zero and CustomBackupPath at null.
 */
using Jot;
using Version = System.Version;

namespace Alrato.Core.FsSettings;

public sealed class DwgFileSyncSetting
{
    public bool IsInUseUploadEnabled { get; set; }
    public bool IsLocalBackupEnable { get; set; }
    public bool IsUseCurrentFileDir { get; set; }
    public int KeepLastLocalFileCount { get; set; }
    public int LocalBackupIntervalSecond { get; set; }
    public string CustomBackupPath { get; set; }
}
