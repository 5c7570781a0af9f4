using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Calculation;

/// <summary>
/// Nesting of a hatch's rings: each ring's immediate parent (-1 for top level) and its absolute
/// area. The island style decides which nesting depths are filled: Normal alternates filled and
/// empty by depth, Outer fills only the outermost area minus its direct holes, Ignore fills the
/// outermost rings whole.
/// </summary>
public sealed class HatchTopology
{
    private readonly int[] _parent;
    private readonly double[] _areas;

    public HatchTopology(IReadOnlyList<int> parent, IReadOnlyList<double> areas)
    {
        if (parent is null) throw new ArgumentNullException(nameof(parent));
        if (areas is null) throw new ArgumentNullException(nameof(areas));
        if (parent.Count != areas.Count) throw new ArgumentException("环父子表与面积表长度不一致。");
        _parent = parent.ToArray();
        _areas = areas.ToArray();
    }

    public int Count => _parent.Length;

    public int Parent(int index) => _parent[index];

    public int Depth(int index)
    {
        var depth = 0;
        for (var p = _parent[index]; p != -1; p = _parent[p])
            if (++depth > _parent.Length) throw new InvalidOperationException("环父子关系成环。");
        return depth;
    }

    /// <summary>Whether a ring takes part in the area under the style at all.</summary>
    private bool Counts(int index, HatchIslandStyle style) => style switch
    {
        HatchIslandStyle.Normal => true,
        HatchIslandStyle.Outer => Depth(index) <= 1,
        HatchIslandStyle.Ignore => Depth(index) == 0,
        _ => throw new ArgumentOutOfRangeException(nameof(style))
    };

    /// <summary>A ring whose inside, directly within it, is filled.</summary>
    private bool IsFilledRing(int index, HatchIslandStyle style) => Counts(index, style) && Depth(index) % 2 == 0;

    /// <summary>Filled area: filled rings add their area, counted holes take theirs away.</summary>
    public double Area(HatchIslandStyle style)
    {
        var area = 0.0;
        for (var i = 0; i < _parent.Length; i++)
        {
            if (!Counts(i, style)) continue;
            area += Depth(i) % 2 == 0 ? _areas[i] : -_areas[i];
        }
        return area;
    }

    /// <summary>
    /// Rings kept when the empty hole bounded by <paramref name="hole"/> is filled: the hole and
    /// everything inside it go, so the area it enclosed becomes part of the surrounding fill.
    /// </summary>
    public IReadOnlyList<int> RetainedAfterFill(int hole, HatchIslandStyle style)
    {
        if (hole < 0 || hole >= _parent.Length) throw new ArgumentOutOfRangeException(nameof(hole));
        if (!Counts(hole, style) || Depth(hole) % 2 == 0)
            throw new NotSupportedException("补洞点不在已有填充的空白洞内。");
        return Enumerable.Range(0, _parent.Length).Where(i => i != hole && !IsWithin(i, hole)).ToArray();
    }

    /// <summary>
    /// One part for each filled ring under the style: the ring with the counted holes directly
    /// inside it. Rings the style does not count are left out.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>> SeparationLoops(HatchIslandStyle style)
    {
        var parts = new List<IReadOnlyList<int>>();
        for (var i = 0; i < _parent.Length; i++)
        {
            if (!IsFilledRing(i, style)) continue;
            var part = new List<int> { i };
            part.AddRange(Enumerable.Range(0, _parent.Length).Where(j => _parent[j] == i && Counts(j, style)));
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>
    /// Rings kept after digging: indices from <paramref name="originalCount"/> on are the new
    /// holes. Every new hole is kept; an original ring inside a new hole is dug away with it.
    /// </summary>
    public IReadOnlyList<int> RetainedAfterDig(int originalCount, HatchIslandStyle style)
    {
        if (originalCount < 0 || originalCount > _parent.Length) throw new ArgumentOutOfRangeException(nameof(originalCount));
        return Enumerable.Range(0, _parent.Length)
            .Where(i => i >= originalCount || !Enumerable.Range(originalCount, _parent.Length - originalCount).Any(h => IsWithin(i, h)))
            .ToArray();
    }

    private bool IsWithin(int index, int ancestor)
    {
        for (var p = _parent[index]; p != -1; p = _parent[p])
            if (p == ancestor) return true;
        return false;
    }
}
