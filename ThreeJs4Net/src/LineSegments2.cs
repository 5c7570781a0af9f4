namespace ThreeJs4Net
{
    /// <summary>
    /// three.js LineSegments2: wide line segments drawn as screen-space quads, a segment per
    /// instance of the geometry, with a line material (width in pixels at the material's
    /// resolution).
    /// </summary>
    public class LineSegments2 : Mesh
    {
        public LineSegments2(LineSegmentsGeometry geometry = null, LineMaterial material = null)
            : base(geometry ?? new LineSegmentsGeometry(), material ?? new LineMaterial())
        {
            type = "LineSegments2";
        }

        public new LineMaterial material
        {
            get => base.material as LineMaterial;
            set => base.material = value;
        }
    }
}
