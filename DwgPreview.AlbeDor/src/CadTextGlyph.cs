/*
 * Immutable record holding a character with its offset, advance start and width, and ink box.
 */
#nullable enable
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor;

internal sealed record CadTextGlyph(
    char Code,
    Vector2 Offset,
    double AdvanceStart,
    double AdvanceWidth,
    Box2 InkBounds);
