namespace Alrato.CAD.Kit.Blocks.Library.Models
{
    /// <summary>
    /// One discovered DWG file or browsable child directory.
    /// </summary>
    public sealed record BlockLibraryEntry(
        /// <summary>
        /// Original file or directory path.
        /// </summary>
        string Path,
        /// <summary>
        /// File or directory name.
        /// </summary>
        string Name,
        /// <summary>
        /// User-facing name after removing a leading category prefix.
        /// </summary>
        string DisplayName,
        /// <summary>
        /// Parsed leading category, or an empty string.
        /// </summary>
        string Category,
        /// <summary>
        /// Whether the item is a browsable directory.
        /// </summary>
        bool IsDirectory,
        /// <summary>
        /// DWG length in bytes, or zero for a directory.
        /// </summary>
        long Length,
        /// <summary>
        /// UTC last-write timestamp, or zero for a directory.
        /// </summary>
        long LastWriteUtcTicks);
}
