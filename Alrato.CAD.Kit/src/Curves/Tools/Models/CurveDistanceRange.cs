/*
 * Distance pair whose Length is End minus Start, negative when reversed.
 */
namespace Alrato.CAD.Kit.Curves.Tools.Models;

public readonly record struct CurveDistanceRange(double Start, double End)
{
    public double Length => End - Start;
}
