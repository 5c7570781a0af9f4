/*
 * Holds one pair of glyph indices, read from the reader as two consecutive 16-bit values,
 * GlyphIndex first.
 */
namespace ThreeJs4Net.Ttf.Internal.AAT;

internal sealed class LookupSingleRecord
{
    public ushort GlyphIndex { get; }

    public ushort LookupGlyphIndex { get; }

    internal LookupSingleRecord(TypefaceReader reader)
    {
        GlyphIndex = reader.ReadUInt16();
        LookupGlyphIndex = reader.ReadUInt16();
    }
}
