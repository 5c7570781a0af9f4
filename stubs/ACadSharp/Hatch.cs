// Stand-in for ACadSharp (not served): HATCH with its boundary paths and pattern, the members
// DwgPreview.AlbeDor reads. Angles are in radians.
using System;
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>Group 76.</summary>
    public enum HatchPatternType : short
    {
        UserDefined = 0,
        PreDefined = 1,
        Custom = 2,
    }

    /// <summary>Group 75.</summary>
    public enum HatchStyleType : short
    {
        Normal = 0,
        Outer = 1,
        Ignore = 2,
    }

    /// <summary>Group 92.</summary>
    [Flags]
    public enum BoundaryPathFlags
    {
        Default = 0,
        External = 1,
        Polyline = 2,
        Derived = 4,
        Textbox = 8,
        Outermost = 16,
    }

    /// <summary>The pattern definition lines saved in the hatch (groups 53..49).</summary>
    public sealed class HatchPattern
    {
        public string Name { get; internal set; } = "";
        public List<Line> Lines { get; } = new List<Line>();

        public sealed class Line
        {
            public double Angle { get; internal set; }
            public XY BasePoint { get; internal set; }
            public XY Offset { get; internal set; }
            public List<double> DashLengths { get; } = new List<double>();
        }
    }

    /// <summary>Gradient data (groups 450..); only whether it is on.</summary>
    public sealed class HatchGradientPattern
    {
        public bool Enabled { get; internal set; }
    }

    public sealed class Hatch : Entity
    {
        public bool IsSolid { get; internal set; }
        public HatchPattern Pattern { get; internal set; } = new HatchPattern();
        public HatchPatternType PatternType { get; internal set; }
        public HatchStyleType Style { get; internal set; }
        public double PatternAngle { get; internal set; }
        public double PatternScale { get; internal set; } = 1.0;
        public HatchGradientPattern GradientColor { get; } = new HatchGradientPattern();
        public double Elevation { get; internal set; }
        public XYZ Normal { get; internal set; } = XYZ.AxisZ;
        public List<BoundaryPath> Paths { get; } = new List<BoundaryPath>();

        /// <summary>One loop of the boundary: a polyline, or a list of edges.</summary>
        public sealed class BoundaryPath
        {
            public BoundaryPathFlags Flags { get; internal set; }
            public bool IsPolyline => Flags.HasFlag(BoundaryPathFlags.Polyline);
            public List<Edge> Edges { get; } = new List<Edge>();

            public abstract class Edge
            {
            }

            /// <summary>A polyline loop; each vertex's Z holds the bulge of the segment it starts.</summary>
            public sealed class Polyline : Edge
            {
                public List<XYZ> Vertices { get; } = new List<XYZ>();
            }

            public sealed class Line : Edge
            {
                public XY Start { get; internal set; }
                public XY End { get; internal set; }
            }

            public sealed class Arc : Edge
            {
                public XY Center { get; internal set; }
                public double Radius { get; internal set; }
                public double StartAngle { get; internal set; }
                public double EndAngle { get; internal set; }
                public bool CounterClockWise { get; internal set; }
            }

            /// <summary>An elliptic arc edge: read so that the loop stays whole; its geometry is not used by the callers.</summary>
            public sealed class Ellipse : Edge
            {
            }

            /// <summary>A spline edge: read so that the loop stays whole; its geometry is not used by the callers.</summary>
            public sealed class Spline : Edge
            {
            }
        }
    }
}
