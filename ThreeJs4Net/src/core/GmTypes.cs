using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>A profile the solids are made from: a path (GmPath) or a closed loop (GmLoop).</summary>
    public interface IGmPath
    {
        string getId();
        Vector3 getCenter();
        bool isClosed { get; }
        ListEx<Vector3> toPoints();
        ListEx<GmCurve> toCurves();
        bool isRevese();
        void setDivCount(int[] divCounts);
        int[] getDivCount();
        ListEx<Vector3> toDivPoints(double divUnitLength);
    }

    public enum GmAxis
    {
        X,
        Y,
        Z,
    }

    public enum GmDetailLevel
    {
        Low,
        Middle,
        High,
    }

    /// <summary>The named planes a GmCoord can be set on.</summary>
    public enum GmSpecPlane
    {
        XY,
        NXY,
        ZY,
        NZY,
        XZ,
        NXZ,
    }

    public enum GmCurveType
    {
        Line,
        Polyline,
        Arc,
        Bezier2,
        Bezier3,
        Hermite,
    }

    public enum GmState
    {
        Define,
        Tessellated,
    }

    public enum TurningType
    {
        NEA,
        EA,
    }

    /// <summary>A run of positions and indices whose normals are smoothed together.</summary>
    public class SmoothScope
    {
        public int posStart;
        public int posCount;
        public int idxStart;
        public int idxCount;
    }

    /// <summary>
    /// Offsets and rotations of a profile, applied in the order they were added.
    /// </summary>
    public class GmTransform
    {
        public Matrix4 matrix = new Matrix4();

        public GmTransform offset(Vector3 v) => offset(v.X, v.Y, v.Z);

        public GmTransform offset(double x, double y, double z)
        {
            matrix.Premultiply(new Matrix4().MakeTranslation(x, y, z));
            return this;
        }

        /// <summary>Rotation by angle (radians) about the axis through origin.</summary>
        public GmTransform rotate(Vector3 origin, GmAxis axis, double angle)
        {
            var dir = axis == GmAxis.X ? new Vector3(1, 0, 0) : axis == GmAxis.Y ? new Vector3(0, 1, 0) : new Vector3(0, 0, 1);
            var m = new Matrix4().MakeTranslation(-origin.X, -origin.Y, -origin.Z)
                .Premultiply(new Matrix4().MakeRotationAxis(dir, angle))
                .Premultiply(new Matrix4().MakeTranslation(origin.X, origin.Y, origin.Z));
            matrix.Premultiply(m);
            return this;
        }

        /// <summary>Rotation by angle (radians) in the XY plane about center.</summary>
        public GmTransform rotate(Vector3 center, double angle) => rotate(center, GmAxis.Z, angle);

        /// <summary>Appends the other transform after this one.</summary>
        public GmTransform addTransform(GmTransform other)
        {
            if (other != null) matrix.Premultiply(other.matrix);
            return this;
        }

        /// <summary>Moves the points in place and returns the same list.</summary>
        public ListEx<Vector3> applyTransform(ListEx<Vector3> points)
        {
            if (points == null) return null;
            foreach (var p in points) p.ApplyMatrix4(matrix);
            return points;
        }
    }

    /// <summary>A solid made by the geometry maker: body triangles and edge lines.</summary>
    public class GmSolid
    {
        public BufferGeometry Geometry;
        public BufferGeometry Edge;

        public GmSolid(BufferGeometry geometry, BufferGeometry edge = null)
        {
            Geometry = geometry;
            Edge = edge;
        }

        public GmSolid applyMatrix(Matrix4 matrix)
        {
            Geometry?.applyMatrix4(matrix);
            Edge?.applyMatrix4(matrix);
            return this;
        }

        public GmSolid rotateX(double angle) => applyMatrix(new Matrix4().MakeRotationX(angle));
        public GmSolid rotateY(double angle) => applyMatrix(new Matrix4().MakeRotationAxis(new Vector3(0, 1, 0), angle));
        public GmSolid rotateZ(double angle) => applyMatrix(new Matrix4().MakeRotationZ(angle));
        public GmSolid scale(double x, double y, double z) => applyMatrix(new Matrix4().MakeScale(x, y, z));
    }

    /// <summary>Makes loops for a geometry maker.</summary>
    public class LoopMaker
    {
        public GeometryMaker gm;
        public LoopMaker(GeometryMaker gm) { this.gm = gm; }
    }

    /// <summary>Makes faces for a geometry maker.</summary>
    public class FaceMaker
    {
        public GeometryMaker gm;
        public FaceMaker(GeometryMaker gm) { this.gm = gm; }
    }
}
