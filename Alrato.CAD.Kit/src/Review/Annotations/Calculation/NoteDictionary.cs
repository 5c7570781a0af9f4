/*
 * Loads named lists of note phrases from .txt files, where a blank line separates entries and a
 * file's name gives its category and an optional numeric sort prefix. User files are read before
 * defaults, so user phrases come first in each category, and a user file whose name starts with
 * "@" hides that category in both folders.
 */
using System.Text;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NoteDictionary
{
    /// <summary>
    /// Line endings are normalized first so a blank line is always "\n\n"; an entry may span
    /// several lines, and newlines around it are trimmed.
    /// </summary>
    public static IReadOnlyList<string> Parse(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split(["\n\n"], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim('\n')).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Load(string userDirectory, string? defaultsDirectory = null)
    {
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = Files(userDirectory).ToList();
        // Only the user folder is scanned for "@" markers, and this happens before the defaults
        // are added.
        foreach (var file in files) { var name = Path.GetFileNameWithoutExtension(file); if (name.StartsWith("@", StringComparison.Ordinal)) disabled.Add(Category(name[1..])); }
        if (defaultsDirectory is not null) files.AddRange(Files(defaultsDirectory));
        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file); var category = Category(name);
            if (name.StartsWith("@", StringComparison.Ordinal) || disabled.Contains(category)) continue;
            // A category takes its sort order from the first file seen for it, so a user file's
            // prefix wins.
            if (!groups.TryGetValue(category, out var items)) { groups.Add(category, items = []); order.Add(category, Order(name)); }
            // Duplicates are dropped with case-sensitive matching, keeping the first occurrence.
            items.AddRange(Parse(File.ReadAllText(file, Encoding.UTF8)).Where(x => !items.Contains(x)));
        }
        return groups.OrderBy(x => order[x.Key]).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.AsReadOnly(), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Example: "10~Electrical" is category "Electrical" with order 10; a name without "~" or with
    /// a non-numeric prefix sorts last.
    /// </summary>
    private static string Category(string name) => name.Contains('~') ? name[(name.IndexOf('~') + 1)..] : name;
    private static int Order(string name) => name.Contains('~') && int.TryParse(name[..name.IndexOf('~')], out var n) ? n : int.MaxValue;
    internal static string[] Files(string directory) => Directory.Exists(directory) ? [.. Directory.GetFiles(directory, "*.txt").OrderBy(p => Order(Path.GetFileNameWithoutExtension(p))).ThenBy(p => p, StringComparer.OrdinalIgnoreCase)] : [];
}
