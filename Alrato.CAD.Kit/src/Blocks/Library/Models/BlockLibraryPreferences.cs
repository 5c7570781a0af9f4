using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.Library.Models
{
    /// <summary>
    /// Browser parameters that may be saved between dialog sessions.
    /// </summary>
    public sealed record BlockLibraryPreferences(
        /// <summary>
        /// Saved top-level resource directories.
        /// </summary>
        IReadOnlyList<string> Roots,
        /// <summary>
        /// Directory restored as the current directory.
        /// </summary>
        string CurrentDirectory,
        /// <summary>
        /// Remembered search scope.
        /// </summary>
        BlockLibrarySearchScope SearchScope = BlockLibrarySearchScope.CurrentTree);
}
