/*
 * Wraps a failed settings read or save, keeping the operation label and the file path for callers
 * and putting both in the message.
 */
using System;

namespace Alrato.Core.FsSettings
{
    public sealed class ScopedSettingsPersistenceException : Exception
    {
        public ScopedSettingsPersistenceException(string operation, string filePath, Exception innerException)
            : base($"{operation}作用域设置失败：{filePath}", innerException)
        {
            Operation = operation;
            FilePath = filePath;
        }

        public string Operation { get; }
        public string FilePath { get; }
    }
}
