// Stand-in for ACadSharp (not served): the table entries of a DXF drawing with the members that
// DwgPreview.AlbeDor reads.
using System;
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.Tables
{
    /// <summary>A named entry of a symbol table.</summary>
    public abstract class TableEntry
    {
        public string Name { get; internal set; } = "";
        public ulong Handle { get; internal set; }
    }

    [Flags]
    public enum LayerFlags : short
    {
        None = 0,
        Frozen = 1,
    }

    /// <summary>A LAYER entry.</summary>
    public sealed class Layer : TableEntry
    {
        public Color Color { get; internal set; } = new Color(7);
        /// <summary>False when the file stores the colour negative (layer off).</summary>
        public bool IsOn { get; internal set; } = true;
        public LayerFlags Flags { get; internal set; }
        public LineType LineType { get; internal set; }
        internal string LineTypeName { get; set; } = "Continuous";
    }

    /// <summary>An LTYPE entry.</summary>
    public sealed class LineType : TableEntry
    {
        public string Description { get; internal set; } = "";
        public List<Segment> Segments { get; } = new List<Segment>();

        /// <summary>One element of the pattern: a dash (positive), gap (negative) or dot (0).</summary>
        public sealed class Segment
        {
            public double Length { get; internal set; }
            public bool IsShape { get; internal set; }
            public bool IsText { get; internal set; }
        }
    }

    [Flags]
    public enum StyleFlags : short
    {
        None = 0,
        IsShape = 1,
        VerticalText = 4,
    }

    /// <summary>TrueType font flags kept in the style's ACAD extended data (group 1071).</summary>
    [Flags]
    public enum FontFlags
    {
        Regular = 0,
        Italic = 0x1000000,
        Bold = 0x2000000,
    }

    /// <summary>A STYLE entry.</summary>
    public sealed class TextStyle : TableEntry
    {
        public StyleFlags Flags { get; internal set; }
        public bool IsShapeFile => Flags.HasFlag(StyleFlags.IsShape);
        /// <summary>Fixed text height; 0 when not fixed.</summary>
        public double Height { get; internal set; }
        public double Width { get; internal set; } = 1.0;
        public double LastHeight { get; internal set; }
        /// <summary>Oblique angle in radians.</summary>
        public double ObliqueAngle { get; internal set; }
        public TextMirrorFlag MirrorFlag { get; internal set; }
        public string Filename { get; internal set; } = "";
        public string BigFontFilename { get; internal set; } = "";
        public FontFlags TrueType { get; internal set; }
        public ExtendedDataDictionary ExtendedData { get; } = new ExtendedDataDictionary();
    }

    /// <summary>A DIMSTYLE entry.</summary>
    public sealed class DimensionStyle : TableEntry
    {
        /// <summary>DIMTXT (group 140).</summary>
        public double TextHeight { get; internal set; }
    }

    /// <summary>An APPID entry: the application that owns a block of extended data.</summary>
    public sealed class AppId : TableEntry
    {
    }

    /// <summary>
    /// A BLOCK_RECORD entry together with its BLOCK: the base point and the entities of a block,
    /// of model space or of paper space.
    /// </summary>
    public sealed class BlockRecord : TableEntry
    {
        public Block BlockEntity { get; internal set; }
        public List<Entity> Entities { get; } = new List<Entity>();
    }
}

namespace ACadSharp.Tables.Collections
{
    /// <summary>A symbol table: entries by name, ignoring case, in file order.</summary>
    public sealed class Table<T> : IEnumerable<T> where T : TableEntry
    {
        private readonly List<T> entries = new List<T>();
        private readonly Dictionary<string, T> byName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public int Count => entries.Count;

        internal bool TryGet(string name, out T entry) => byName.TryGetValue(name ?? "", out entry);

        /// <summary>A later entry of the same name replaces the earlier one.</summary>
        internal void Add(T entry)
        {
            if (byName.TryGetValue(entry.Name, out var old)) entries.Remove(old);
            byName[entry.Name] = entry;
            entries.Add(entry);
        }

        public IEnumerator<T> GetEnumerator() => entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
