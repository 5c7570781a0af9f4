// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.GraphicsInterface (not the real library):
// the drawing interface of drawables and jigs. The stand-in has no display, so drawing calls draw nothing.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything that can be drawn.</summary>
    public abstract class Drawable : RXObject
    {
        protected Drawable() { }
        protected Drawable(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }
    }

    public enum ArcType
    {
        ArcSimple = 0,
        ArcSector = 1,
        ArcChord = 2,
    }

    /// <summary>The plain line patterns (the layer manager lists their names).</summary>
    public enum Linetype
    {
        Solid = 0,
        Dashed = 1,
        Dotted = 2,
        DashDot = 3,
    }

    public enum TransientDrawingMode
    {
        DirectShortTerm = 0,
        Highlight = 1,
        DirectTopmost = 2,
        Main = 3,
        Contrast = 4,
    }

    /// <summary>Geometry output of a draw call; the stand-in has no display: nothing is drawn and drawing never aborts (false).</summary>
    public class Geometry : RXObject
    {
        public bool WorldLine(Point3d startPoint, Point3d endPoint) => false;
        public bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType) => false;
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) => false;
        public bool Draw(Drawable value) => false;
    }

    public class WorldGeometry : Geometry { }

    public class SubEntityTraits : RXObject
    {
        public short Color { get; set; } = 256;
    }

    /// <summary>What a drawable draws into; the stand-in's geometry draws nothing.</summary>
    public class WorldDraw : RXObject
    {
        public WorldDraw() { Geometry = new WorldGeometry(); }

        public WorldGeometry Geometry { get; }
        public Geometry RawGeometry => Geometry;
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }

    public class TransientManager : RXObject
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        readonly System.Collections.Generic.List<Drawable> _transients = new System.Collections.Generic.List<Drawable>();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            _transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => _transients.Remove(drawable);
    }

    /// <summary>Font of a text style: typeface, bold, italic, character set, pitch and family.</summary>
    public struct FontDescriptor : IEquatable<FontDescriptor>
    {
        public FontDescriptor(string fontTypeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = fontTypeface ?? "";
            Bold = bold;
            Italic = italic;
            CharacterSet = characterSet;
            PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }

        public bool Equals(FontDescriptor other) => (TypeFace ?? "") == (other.TypeFace ?? "") && Bold == other.Bold &&
            Italic == other.Italic && CharacterSet == other.CharacterSet && PitchAndFamily == other.PitchAndFamily;
        public override bool Equals(object obj) => obj is FontDescriptor f && Equals(f);
        public override int GetHashCode() => (TypeFace ?? "").GetHashCode() ^ CharacterSet ^ (PitchAndFamily << 8);
        public static bool operator ==(FontDescriptor a, FontDescriptor b) => a.Equals(b);
        public static bool operator !=(FontDescriptor a, FontDescriptor b) => !a.Equals(b);
    }
}
