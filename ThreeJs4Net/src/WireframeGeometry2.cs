/*
 * Builds wide-line segments from a geometry's unique triangle edges, via WireframeGeometry and
 * then fromWireframeGeometry.
 */
namespace ThreeJs4Net
{
    public class WireframeGeometry2 : LineSegmentsGeometry
    {
        public WireframeGeometry2(BufferGeometry geometry = null)
        {
            this.type = "WireframeGeometry2";

            fromWireframeGeometry(new WireframeGeometry( geometry));
        }
    }
}
