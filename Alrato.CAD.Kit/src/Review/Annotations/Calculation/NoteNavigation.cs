/*
 * Steps through note handles read as hexadecimal numbers, wrapping at either end.
 */
namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NoteNavigation {
    public static string? Next(IEnumerable<string> handles, string? current, int offset) {
        // Drops case-insensitive duplicates and sorts numerically, so "1A" follows "9".
        var ordered = handles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(Number).ToArray();
        if (ordered.Length == 0) return null;
        if (current == null) return offset < 0 ? ordered[^1] : ordered[0];
        int i = Array.FindIndex(ordered, x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
        // Only the sign of offset counts: negative steps back, zero stays put and positive steps
        // forward. With three handles, i = 0 and offset -1, (0 + 2) % 3 picks the last one.
        if (i >= 0) return ordered[(i + (offset < 0 ? ordered.Length - 1 : offset == 0 ? 0 : 1)) % ordered.Length];
        // When current is absent, the nearest handle numerically below or above it is chosen,
        // wrapping to the end when none exists.
        var candidates = offset < 0 ? ordered.Where(x => Number(x) < Number(current)).Reverse() : ordered.Where(x => Number(x) > Number(current));
        return candidates.FirstOrDefault() ?? (offset < 0 ? ordered[^1] : ordered[0]);
    }
    private static ulong Number(string handle) => ulong.Parse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
}
