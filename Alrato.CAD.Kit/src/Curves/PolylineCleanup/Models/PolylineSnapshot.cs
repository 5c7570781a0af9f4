/*
 * An immutable snapshot of a polyline's vertices, per-vertex edge parameters and closed flag, each
 * copied into read-only arrays. There must be exactly one segment per vertex. WithClosed builds a
 * new snapshot that differs only in the closed flag.
 */
namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

public sealed record PolylineSnapshot
{
    public PolylineSnapshot(IEnumerable<PolylinePoint> vertices, bool closed)
        : this(vertices, null, closed)
    {
    }

    public PolylineSnapshot(
        IEnumerable<PolylinePoint> vertices,
        IEnumerable<PolylineSegment>? segments,
        bool closed)
    {
        if (vertices is null) throw new ArgumentNullException(nameof(vertices));
        Vertices = Array.AsReadOnly(vertices.ToArray());
        // If segments are omitted, each vertex gets a default segment with zero bulge and widths;
        // three vertices with two segments throws ArgumentException.
        var values = segments?.ToArray() ?? new PolylineSegment[Vertices.Count];
        if (values.Length != Vertices.Count)
            throw new ArgumentException("边参数数量必须与顶点数量一致。", nameof(segments));

        Segments = Array.AsReadOnly(values);
        Closed = closed;
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<PolylinePoint> Vertices { get; }

    public System.Collections.ObjectModel.ReadOnlyCollection<PolylineSegment> Segments { get; }

    public PolylineSnapshot WithClosed(bool closed)
        => new(Vertices, Segments, closed);

    public bool Closed { get; }
}
