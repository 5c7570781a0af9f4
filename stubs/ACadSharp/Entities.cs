// Stand-in for ACadSharp (not served): the DXF entities DwgPreview.AlbeDor converts, with the members
// it reads. Angles are in radians; points are as stored in the file (WCS, or OCS where the DXF
// format keeps them in the entity's own plane).
using System;
using System.Collections.Generic;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>The properties every entity has.</summary>
    public abstract class Entity
    {
        public ulong Handle { get; internal set; }
        public Layer Layer { get; internal set; }
        public Color Color { get; internal set; } = Color.ByLayer;
        public LineType LineType { get; internal set; }
        public double LineTypeScale { get; internal set; } = 1.0;
        public LineWeightType LineWeight { get; internal set; } = LineWeightType.ByLayer;
        public bool IsInvisible { get; internal set; }

        internal string LayerName { get; set; } = "0";
        internal string LineTypeName { get; set; } = "ByLayer";
        internal bool InPaperSpace { get; set; }
    }

    /// <summary>BLOCK: the start of a block definition.</summary>
    public sealed class Block : Entity
    {
        public XYZ BasePoint { get; internal set; }
    }

    public sealed class Line : Entity
    {
        public XYZ StartPoint { get; internal set; }
        public XYZ EndPoint { get; internal set; }
    }

    public class Circle : Entity
    {
        /// <summary>Centre in the entity's plane (OCS).</summary>
        public XYZ Center { get; internal set; }
        public double Radius { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
    }

    public sealed class Arc : Circle
    {
        public double StartAngle { get; internal set; }
        public double EndAngle { get; internal set; }
    }

    public sealed class Ellipse : Entity
    {
        public XYZ Center { get; internal set; }
        /// <summary>End of the major axis, relative to the centre.</summary>
        public XYZ MajorAxisEndPoint { get; internal set; }
        public double RadiusRatio { get; internal set; } = 1.0;
        public double StartParameter { get; internal set; }
        public double EndParameter { get; internal set; } = 2 * Math.PI;
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
    }

    [Flags]
    public enum LwPolylineFlags : short
    {
        None = 0,
        Closed = 1,
        Plinegen = 128,
    }

    public sealed class LwPolyline : Entity
    {
        public LwPolylineFlags Flags { get; internal set; }
        public bool IsClosed => Flags.HasFlag(LwPolylineFlags.Closed);
        public double ConstantWidth { get; internal set; }
        public double Elevation { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
        public List<Vertex> Vertices { get; } = new List<Vertex>();

        public sealed class Vertex
        {
            public XY Location { get; internal set; }
            public double StartWidth { get; internal set; }
            public double EndWidth { get; internal set; }
            public double Bulge { get; internal set; }
        }
    }

    [Flags]
    public enum PolylineFlags : short
    {
        None = 0,
        Closed = 1,
        ContinuousLinetypePattern = 128,
    }

    /// <summary>POLYLINE whose flags mark neither a 3D polyline nor a mesh.</summary>
    public sealed class Polyline2D : Entity
    {
        public PolylineFlags Flags { get; internal set; }
        public bool IsClosed => Flags.HasFlag(PolylineFlags.Closed);
        public double StartWidth { get; internal set; }
        public double EndWidth { get; internal set; }
        public double Elevation { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
        public List<Vertex2D> Vertices { get; } = new List<Vertex2D>();
    }

    public sealed class Vertex2D
    {
        public XYZ Location { get; internal set; }
        public double StartWidth { get; internal set; }
        public double EndWidth { get; internal set; }
        public double Bulge { get; internal set; }
    }

    /// <summary>POLYLINE with flag 8: a polyline in space.</summary>
    public sealed class Polyline3D : Entity
    {
        public bool IsClosed { get; internal set; }
        public List<XYZ> Vertices { get; } = new List<XYZ>();
    }

    public sealed class Spline : Entity
    {
        public bool IsClosed { get; internal set; }
        public List<XYZ> ControlPoints { get; } = new List<XYZ>();
        public List<XYZ> FitPoints { get; } = new List<XYZ>();
        internal int Degree { get; set; }
        internal List<double> Knots { get; } = new List<double>();
        internal List<double> Weights { get; } = new List<double>();

        /// <summary>
        /// Points on the curve at <paramref name="precision"/> equal steps of its parameter, found by
        /// evaluating the NURBS from its degree, knots, control points and weights. False when the
        /// spline has no consistent control definition (e.g. only fit points).
        /// </summary>
        public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
        {
            vertexes = null;
            int n = ControlPoints.Count, p = Degree;
            if (precision < 1 || p < 1 || n < p + 1 || Knots.Count != n + p + 1) return false;
            bool weighted = Weights.Count == n;
            double start = Knots[p], end = Knots[n];
            if (!(end > start)) return false;
            var points = new List<XYZ>(precision + 1);
            // A closed curve ends where it starts, so its last sample is left out.
            int last = IsClosed ? precision - 1 : precision;
            for (int i = 0; i <= last; i++)
            {
                double u = i == precision ? end : start + (end - start) * i / precision;
                points.Add(Evaluate(u, p, n, weighted));
            }
            vertexes = points;
            return true;
        }

        private XYZ Evaluate(double u, int p, int n, bool weighted)
        {
            // The knot span k with Knots[k] <= u < Knots[k+1], held inside p..n-1.
            int k = p;
            while (k < n - 1 && u >= Knots[k + 1]) k++;
            // de Boor's algorithm on homogeneous points (x*w, y*w, z*w, w).
            var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                XYZ c = ControlPoints[j + k - p];
                double w = weighted ? Weights[j + k - p] : 1.0;
                d[j, 0] = c.X * w; d[j, 1] = c.Y * w; d[j, 2] = c.Z * w; d[j, 3] = w;
            }
            for (int r = 1; r <= p; r++)
            {
                for (int j = p; j >= r; j--)
                {
                    double left = Knots[j + k - p], right = Knots[j + 1 + k - r];
                    double alpha = right == left ? 0 : (u - left) / (right - left);
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - alpha) * d[j - 1, c] + alpha * d[j, c];
                }
            }
            double h = d[p, 3] == 0 ? 1 : d[p, 3];
            return new XYZ(d[p, 0] / h, d[p, 1] / h, d[p, 2] / h);
        }
    }

    /// <summary>RAY: read so that it is counted; its geometry is not used by the callers.</summary>
    public sealed class Ray : Entity
    {
    }

    /// <summary>XLINE: read so that it is counted; its geometry is not used by the callers.</summary>
    public sealed class XLine : Entity
    {
    }

    public sealed class Point : Entity
    {
        public XYZ Location { get; internal set; }
    }

    /// <summary>SOLID: a filled triangle or quadrilateral; corners in the entity's plane.</summary>
    public sealed class Solid : Entity
    {
        public XYZ FirstCorner { get; internal set; }
        public XYZ SecondCorner { get; internal set; }
        public XYZ ThirdCorner { get; internal set; }
        public XYZ FourthCorner { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
    }

    /// <summary>Text generation flags (group 71).</summary>
    [Flags]
    public enum TextMirrorFlag : short
    {
        None = 0,
        Backward = 2,
        UpsideDown = 4,
    }

    /// <summary>Group 72 of TEXT, ATTRIB and ATTDEF.</summary>
    public enum TextHorizontalAlignment : short
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Aligned = 3,
        Middle = 4,
        Fit = 5,
    }

    /// <summary>Group 73 of TEXT, group 74 of ATTRIB and ATTDEF.</summary>
    public enum TextVerticalAlignmentType : short
    {
        Baseline = 0,
        Bottom = 1,
        Middle = 2,
        Top = 3,
    }

    /// <summary>TEXT, and the base of attributes.</summary>
    public class TextEntity : Entity
    {
        public string Value { get; internal set; } = "";
        public TextStyle Style { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public XYZ AlignmentPoint { get; internal set; }
        public double Height { get; internal set; }
        public double WidthFactor { get; internal set; } = 1.0;
        public double Rotation { get; internal set; }
        public double ObliqueAngle { get; internal set; }
        public TextMirrorFlag Mirror { get; internal set; }
        public TextHorizontalAlignment HorizontalAlignment { get; internal set; }
        public TextVerticalAlignmentType VerticalAlignment { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;

        internal string StyleName { get; set; } = "Standard";
    }

    /// <summary>Attribute flags (group 70).</summary>
    [Flags]
    public enum AttributeFlags : short
    {
        None = 0,
        Hidden = 1,
        Constant = 2,
        Verify = 4,
        Preset = 8,
    }

    /// <summary>ATTDEF in a block definition.</summary>
    public sealed class AttributeDefinition : TextEntity
    {
        public string Tag { get; internal set; } = "";
        public AttributeFlags Flags { get; internal set; }
    }

    /// <summary>ATTRIB following an INSERT.</summary>
    public sealed class AttributeEntity : TextEntity
    {
        public string Tag { get; internal set; } = "";
        public AttributeFlags Flags { get; internal set; }
        /// <summary>The multiline text of a multiline attribute (an embedded object); null otherwise.</summary>
        public MText MText { get; internal set; }
    }

    public enum AttachmentPointType : short
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9,
    }

    public enum LineSpacingStyleType : short
    {
        AtLeast = 1,
        Exact = 2,
    }

    public sealed class MText : Entity
    {
        /// <summary>The text with its format codes; the 3 groups followed by the 1 group.</summary>
        public string Value { get; internal set; } = "";
        public TextStyle Style { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public double Height { get; internal set; }
        public double RectangleWidth { get; internal set; }
        public AttachmentPointType AttachmentPoint { get; internal set; } = AttachmentPointType.TopLeft;
        public double LineSpacing { get; internal set; } = 1.0;
        public LineSpacingStyleType LineSpacingStyle { get; internal set; } = LineSpacingStyleType.AtLeast;
        public double Rotation { get; internal set; }
        public bool HasColumns { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;

        internal string StyleName { get; set; } = "Standard";
    }

    public sealed class Insert : Entity
    {
        public BlockRecord Block { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public double XScale { get; internal set; } = 1.0;
        public double YScale { get; internal set; } = 1.0;
        public double Rotation { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();

        internal string BlockName { get; set; } = "";
    }

    /// <summary>DIMENSION of any kind, with the members common to them all.</summary>
    public sealed class Dimension : Entity
    {
        /// <summary>The anonymous block that draws the dimension (group 2).</summary>
        public BlockRecord Block { get; internal set; }
        public DimensionStyle Style { get; internal set; }
        public XYZ DefinitionPoint { get; internal set; }
        public XYZ TextMiddlePoint { get; internal set; }
        /// <summary>The user's text (group 1); null when the file gives none.</summary>
        public string Text { get; internal set; }
        public double Measurement { get; internal set; }
        public double TextRotation { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;

        internal string BlockName { get; set; }
        internal string StyleName { get; set; } = "Standard";
    }

    public sealed class Leader : Entity
    {
        public List<XYZ> Vertices { get; } = new List<XYZ>();
    }
}
