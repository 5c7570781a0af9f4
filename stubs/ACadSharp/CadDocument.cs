// Stand-in for ACadSharp (not served): the drawing that DxfReader fills, with the members that
// DwgPreview.AlbeDor reads (header, tables, model space).
using System;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp
{
    /// <summary>A drawing read from a DXF file.</summary>
    public sealed class CadDocument
    {
        public CadHeader Header { get; } = new CadHeader();
        public Table<Layer> Layers { get; } = new Table<Layer>();
        public Table<LineType> LineTypes { get; } = new Table<LineType>();
        public Table<TextStyle> TextStyles { get; } = new Table<TextStyle>();
        internal Table<DimensionStyle> DimensionStyles { get; } = new Table<DimensionStyle>();
        internal Table<BlockRecord> BlockRecords { get; } = new Table<BlockRecord>();
        internal Table<AppId> AppIds { get; } = new Table<AppId>();

        /// <summary>The block record of model space (<c>*Model_Space</c>).</summary>
        public BlockRecord ModelSpace { get; internal set; }
    }

    /// <summary>The header variables the callers read.</summary>
    public sealed class CadHeader
    {
        /// <summary><c>$LTSCALE</c>, the global line-type scale; 1 when the file gives none.</summary>
        public double LineTypeScale { get; internal set; } = 1.0;

        /// <summary><c>$ACADVER</c>, e.g. AC1015 for R2000; empty for files that omit it (R12 and older).</summary>
        internal string Version { get; set; } = "";
    }

    /// <summary>
    /// An object's colour: an ACI index (0 = ByBlock, 256 = ByLayer, 1..255) or a 24-bit true colour
    /// (group 420).
    /// </summary>
    public readonly struct Color
    {
        private readonly int trueColor;

        internal Color(short index, int trueColor = -1)
        {
            Index = index;
            this.trueColor = trueColor;
        }

        internal static Color ByLayer => new Color(256);

        public short Index { get; }
        public bool IsByLayer => !IsTrueColor && Index == 256;
        public bool IsByBlock => !IsTrueColor && Index == 0;
        public bool IsTrueColor => trueColor >= 0;

        /// <summary>0xRRGGBB, or -1 when the colour is an index.</summary>
        public int TrueColor => trueColor;
    }

    /// <summary>Line weight in hundredths of a millimetre (group 370), or one of the special values.</summary>
    public enum LineWeightType : short
    {
        Default = -3,
        ByBlock = -2,
        ByLayer = -1,
    }
}
