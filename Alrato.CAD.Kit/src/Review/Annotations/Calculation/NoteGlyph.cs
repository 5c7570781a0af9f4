/*
 * Builds the vector outlines for the tick, cross, question-mark and image note kinds, and returns
 * an empty list for every other kind. Shapes are laid out in a unit space, then scaled by size,
 * rotated by rotation radians about origin, and kept at origin's Z. Each path carries its points,
 * a closed flag and one bulge value per point.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;
namespace Alrato.CAD.Kit.Review.Annotations.Calculation;
internal static class NoteGlyph
{
    internal static IReadOnlyList<NoteGlyphPath> Build(NoteKind kind, NotePoint origin, double size, double rotation)
    {
        var paths = new List<NoteGlyphPath>();
        // Rotates the unit point, scales it by size and then offsets it by origin; with rotation 0
        // and size 10, P(.5, .5) lands at origin plus (5, 5).
        NotePoint P(double x, double y) => new(origin.X + size * (x * Math.Cos(rotation) - y * Math.Sin(rotation)), origin.Y + size * (x * Math.Sin(rotation) + y * Math.Cos(rotation)), origin.Z);
        // Gives every point a zero bulge, so each segment of these paths stays straight.
        void Add(bool closed, params NotePoint[] points) => paths.Add(new NoteGlyphPath(points, closed, new double[points.Length]));
        switch (kind)
        {
            case NoteKind.Tick:
                Add(false, P(-.5, 0), P(-.125, -1.0 / 3.0), P(.5, .5));
                break;
            case NoteKind.Cross:
                Add(false, P(-.5, -.5), P(.5, .5));
                Add(false, P(-.5, .5), P(.5, -.5));
                break;
            case NoteKind.Question:
                // The first three segments of the hook take a negative CloudBulge to curve, and
                // the last segment runs straight down to the stem end at -0.2.
                paths.Add(new(new[] { P(-1.0 / 3.0, 0.25), P(0, .5), P(1.0 / 3.0, .25), P(0, 0), P(0, -.2) }, false, new double[] { -NoteGeometry.CloudBulge, -NoteGeometry.CloudBulge, -NoteGeometry.CloudBulge, 0, 0 }));
                // Draws the dot as eight points on a 0.05 circle centred at (0, -0.5). Each bulge
                // is tan(π/16), a quarter of the 45° step, so under the usual bulge convention the
                // closed path forms a full circle.
                paths.Add(new(Enumerable.Range(0, 8).Select(i => P(.05 * Math.Cos(i * Math.PI / 4), -.5 + .05 * Math.Sin(i * Math.PI / 4))).ToArray(), true, Enumerable.Repeat(Math.Tan(Math.PI / 16), 8).ToArray()));
                break;
            case NoteKind.Image:
                Add(true, P(-.5, -1.0 / 3.0), P(.5, -1.0 / 3.0), P(.5, 1.0 / 3.0), P(-.5, 1.0 / 3.0));
                // Draws an open zigzag inside the closed 1 × 2/3 frame, starting at its lower-left
                // corner.
                Add(false, P(-.5, -1.0 / 3.0), P(-.125, .125), P(.125, -.125), P(.5, .25));
                break;
        }
        return paths;
    }
}
