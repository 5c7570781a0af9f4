/*
 * Holds the library browser's mutable state: saved roots, the current directory with back and
 * forward history, search inputs, the latest scan, the selection and its named-block catalog.
 * Navigation resets the query, category and page and invalidates the scan. Loading uses a revision
 * token: BeginLoad returns it, and CompleteLoad stores a scan only if nothing has bumped the
 * revision since. SetCatalog must follow Select for the same file.
 */
using Alrato.CAD.Kit.Blocks.Library.Calculation;
using Alrato.CAD.Kit.Blocks.Library.Models;

using System.IO;
using System.Linq;

namespace Alrato.CAD.Kit.Blocks.Library.ViewModels
{
    internal sealed class BlockLibraryDraft
    {
        /// <summary>
        /// Navigate clears the forward stack whenever it pushes onto this one.
        /// </summary>
        private readonly System.Collections.Generic.Stack<string> _back =
            new System.Collections.Generic.Stack<string>();

        private readonly System.Collections.Generic.Stack<string> _forward =
            new System.Collections.Generic.Stack<string>();

        /// <summary>
        /// Bumped by every invalidation; a load counts only while it still equals the value
        /// BeginLoad returned.
        /// </summary>
        private int _revision;

        internal System.Collections.Generic.List<string> Roots { get; }

        internal string Directory { get; private set; }

        internal BlockLibrarySearchScope Scope { get; set; }

        internal string Query { get; set; } = "";

        internal string Category { get; set; }

        internal BlockLibraryScan Scan { get; private set; }

        internal BlockLibraryEntry Selected { get; private set; }

        /// <summary>
        /// A null Category shows everything, and directories stay visible under any category so the
        /// user can still drill into them.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<BlockLibraryEntry> VisibleEntries =>
            (Scan?.Entries ?? System.Array.Empty<BlockLibraryEntry>())
            .Where(entry => Category == null || entry.IsDirectory ||
                entry.Category.Equals(Category, System.StringComparison.OrdinalIgnoreCase));

        internal System.Collections.Generic.IReadOnlyList<string> BlockNames { get; private set; } =
            System.Array.Empty<string>();

        internal string SourceUnits { get; private set; } = "";

        internal string SelectedBlock { get; set; } = "";

        internal bool NamedBlock { get; set; }

        internal int Page { get; set; }

        internal string Message { get; set; } = "";

        internal bool Busy { get; private set; }

        internal bool AllowAutomaticSave { get; set; } = true;

        internal bool CanBack => _back.Count > 0;

        internal bool CanForward => _forward.Count > 0;

        /// <summary>
        /// With NamedBlock set, the chosen block must be one of the loaded names, compared
        /// case-sensitively.
        /// </summary>
        internal bool CanImport =>
            !Busy && Selected != null && !Selected.IsDirectory &&
            (!NamedBlock || BlockNames.Contains(SelectedBlock, System.StringComparer.Ordinal));

        internal BlockLibraryPreferences Preferences =>
            new BlockLibraryPreferences(Roots.ToArray(), Directory, Scope);

        internal BlockLibraryDraft(BlockLibraryPreferences preferences)
        {
            Roots = preferences.Roots.Select(BlockLibraryPaths.Normalize)
                .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // An empty saved directory falls back to the first root, or to empty when no roots
            // exist.
            Directory = preferences.CurrentDirectory.Length > 0
                ? BlockLibraryPaths.Normalize(preferences.CurrentDirectory)
                : Roots.FirstOrDefault() ?? "";
            Scope = preferences.SearchScope;
        }

        internal void AddRoot(string path)
        {
            path = BlockLibraryPaths.Normalize(path);
            if (!Roots.Contains(path, System.StringComparer.OrdinalIgnoreCase))
                Roots.Add(path);
            Navigate(path);
        }

        internal void Navigate(string path, bool remember = true)
        {
            path = BlockLibraryPaths.Normalize(path);
            // Only a real move away from a non-empty directory is recorded; navigating to the same
            // directory still resets the filters and invalidates.
            if (remember && Directory.Length > 0 &&
                !Directory.Equals(path, System.StringComparison.OrdinalIgnoreCase))
            {
                _back.Push(Directory);
                _forward.Clear();
            }

            Directory = path;
            Query = "";
            Category = null;
            Page = 0;
            Invalidate();
        }

        internal void Back()
        {
            if (!CanBack)
                return;
            // The current directory goes onto the opposite stack, and remember is false so
            // Navigate leaves both stacks alone.
            _forward.Push(Directory);
            Navigate(_back.Pop(), false);
        }

        internal void Forward()
        {
            if (!CanForward)
                return;
            _back.Push(Directory);
            Navigate(_forward.Pop(), false);
        }

        internal void Up()
        {
            if (Directory.Length == 0)
                return;
            // GetDirectoryName returns null at a drive root, so Up stops there.
            var parent = System.IO.Path.GetDirectoryName(Directory);
            if (!string.IsNullOrEmpty(parent))
                Navigate(parent);
        }

        /// <summary>
        /// Example: revision 4 becomes 5 and 5 is returned; a Navigate before completion makes it
        /// 6, so CompleteLoad(5, scan) returns false.
        /// </summary>
        internal int BeginLoad()
        {
            Invalidate();
            Busy = true;
            return _revision;
        }

        internal bool CompleteLoad(int revision, BlockLibraryScan scan)
        {
            if (revision != _revision)
                return false;
            Scan = scan;
            Busy = false;
            return true;
        }

        internal void CancelLoad()
        {
            // Unlike Invalidate, this keeps the previous Scan, but the bump still discards the
            // pending load.
            _revision++;
            Busy = false;
            Select(null);
        }

        internal void Select(string path)
        {
            // A path missing from the scan, or no scan at all, selects nothing; SingleOrDefault
            // throws if two entries share the path.
            var selected = path == null
                ? null
                : Scan?.Entries.SingleOrDefault(entry =>
                    entry.Path.Equals(path, System.StringComparison.OrdinalIgnoreCase));
            // Reselecting the same path keeps the loaded block names and the block choice.
            if (Selected?.Path == selected?.Path)
                return;

            Selected = selected;
            BlockNames = System.Array.Empty<string>();
            SourceUnits = "";
            SelectedBlock = "";
        }

        internal void SetCatalog(string source, System.Collections.Generic.IReadOnlyList<string> names, string units)
        {
            // Refuses a catalog whose read finished after the selection moved to another entry.
            if (Selected == null || Selected.IsDirectory ||
                !Selected.Path.Equals(source, System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException("命名块目录已不属于当前选定资源。");

            BlockNames = System.Array.AsReadOnly(names.ToArray());
            SourceUnits = units;
            SelectedBlock = BlockNames.FirstOrDefault() ?? "";
            NamedBlock = true;
        }

        private void Invalidate()
        {
            _revision++;
            Busy = false;
            Select(null);
            Scan = null;
        }
    }
}
