/*
 * Immutable value-equal rectangle stored as its minimum and maximum X and Y coordinates.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextRectangle(double MinX, double MinY, double MaxX, double MaxY);
