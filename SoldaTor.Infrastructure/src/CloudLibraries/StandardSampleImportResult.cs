/*
 * Reports where the standard sample was imported and which side problems happened without failing
 * the import, with ready-made message suffixes that PublicLibraryLocationChange appends.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    public sealed class StandardSampleImportResult
    {
        internal StandardSampleImportResult(string localPath, string retainedTemporaryPath,
            Exception cleanupError, IReadOnlyList<string> presentationWarnings)
        {
            LocalPath = localPath;
            RetainedTemporaryPath = retainedTemporaryPath;
            CleanupError = cleanupError;
            PresentationWarnings = presentationWarnings;
        }

        public string LocalPath { get; }
        public string RetainedTemporaryPath { get; }
        public Exception CleanupError { get; }
        public IReadOnlyList<string> PresentationWarnings { get; }

        /// <summary>
        /// This is empty when there are no warnings, so appending it changes nothing.
        /// PresentationWarnings must not be null.
        /// </summary>
        public string PresentationWarning =>
            PresentationWarnings.Count != 0 ? " 部分名称快捷方式或资料摘要未更新，可手动刷新重试。" : string.Empty;

        /// <summary>
        /// Non-empty only when cleanup failed, and it names the temporary folder that was kept.
        /// </summary>
        public string CleanupWarning =>
            CleanupError != null
                ? " 标准样例已可使用，临时目录清理未完成，请保留供检查：" + RetainedTemporaryPath
                : string.Empty;
    }
}
