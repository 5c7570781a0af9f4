/*
 * Data types exchanged with a path picker: PathInput.Browse fills a PathPickerRequest from its
 * properties and owner window handle, and the picker answers with a PathPickerResult. Results are
 * immutable and can only be made through three factories, each pairing a Status with its data:
 * Selected carries a Path, Cancelled carries nothing, and Failed carries an Error message.
 */
using Microsoft.Win32;
using System;
using System.Windows.Interop;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>路径选择请求。不持有 UI 元素；<see cref="OwnerHandle"/> 为宿主窗口句柄（0 不设父窗口）。</summary>
    public sealed class PathPickerRequest
    {
        public PathPickerKind Kind { get; set; }
        public string CurrentPath { get; set; }
        public string Title { get; set; }
        public string Filter { get; set; }
        public string DefaultExtension { get; set; }
        public bool RequireExisting { get; set; }
        public IntPtr OwnerHandle { get; set; }
    }

    /// <summary>路径选择结果。取消是正常结果而非异常；故障经 <see cref="Failed"/> 表达。</summary>
    public sealed class PathPickerResult
    {
        private PathPickerResult(PathPickerStatus status, string path, string error)
        { Status = status; Path = path; Error = error; }

        public PathPickerStatus Status { get; }
        public string Path { get; }
        public string Error { get; }

        public static PathPickerResult Selected(string path)
        {
            // A null or empty path throws ArgumentException, so every Selected result has a
            // non-empty Path.
            if (string.IsNullOrEmpty(path)) { throw new ArgumentException("所选路径不能为空。", nameof(path)); }
            return new PathPickerResult(PathPickerStatus.Selected, path, null);
        }

        public static PathPickerResult Cancelled() { return new PathPickerResult(PathPickerStatus.Cancelled, null, null); }

        /// <summary>
        /// The error is not checked; a null Error makes Browse show its generic invalid-path
        /// message instead.
        /// </summary>
        public static PathPickerResult Failed(string error) { return new PathPickerResult(PathPickerStatus.Failed, null, error); }
    }
}
