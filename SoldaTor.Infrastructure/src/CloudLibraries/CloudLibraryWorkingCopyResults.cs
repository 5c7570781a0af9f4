using System.Collections.Generic;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>一次从云端更新工作副本的结果。</summary>
    public sealed class CloudLibraryRefreshResult
    {
        public long Generation { get; set; }
        public int DownloadedFileCount { get; set; }
        public int RemovedFileCount { get; set; }
        public int UnchangedFileCount { get; set; }
    }

    /// <summary>安全恢复到云端发布版本的结果；PreviousCopyPath 是保留的旧副本。</summary>
    public sealed class CloudLibraryRestoreResult
    {
        public long Generation { get; set; }
        public int DownloadedFileCount { get; set; }
        public string PreviousCopyPath { get; set; }
    }

    /// <summary>工作副本相对同步基线的本机改动。</summary>
    public sealed class CloudLibraryLocalChangeSet
    {
        public string LibrarySpaceId { get; set; } = string.Empty;
        public long BaselineGeneration { get; set; }
        public List<CloudLibraryManifestFile> BaselineFiles { get; set; } = new List<CloudLibraryManifestFile>();
        public List<string> ValidationErrors { get; set; } = new List<string>();
        public List<CloudLibraryLocalChange> Changes { get; set; } = new List<CloudLibraryLocalChange>();
        public int MissingCount => Changes.Count(change => change.Kind == CloudLibraryLocalChangeKind.Missing);
    }

    /// <summary>一个文件的改动；Size 和 Sha256 是本机当前文件的值，文件缺失时为空。</summary>
    public sealed class CloudLibraryLocalChange
    {
        public CloudLibraryLocalChangeKind Kind { get; set; }
        public string Path { get; set; } = string.Empty;
        public long? Size { get; set; }
        public string Sha256 { get; set; }
        public string ResourceName { get; set; } = string.Empty;
        public string ResourceCode { get; set; } = string.Empty;
        public IReadOnlyList<ResourceFieldChange> FieldChanges { get; set; } = new ResourceFieldChange[0];
    }
}
