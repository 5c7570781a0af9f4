using AlbeDor.MathLib;

namespace AlbeDor.Runtime;

/// <summary>
/// The editor's drawing area in screen pixels, as IGLControl reports it: left/top corner and size.
/// </summary>
public struct Bounds
{
    public Bounds(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <summary>An area of the given size centred on <paramref name="center"/>.</summary>
    public Bounds(Vector2 center, double width, double height)
        : this(center.X - width / 2, center.Y - height / 2, width, height)
    {
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    public Vector2 Center => new Vector2(Left + Width / 2, Top + Height / 2);
}
