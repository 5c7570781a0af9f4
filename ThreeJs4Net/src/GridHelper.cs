/*
 * Builds a square grid on the XZ plane at Y = 0, centred on the origin. For each of the divisions
 * + 1 offsets from −size/2 to size/2, one segment runs along X and one along Z. A per-vertex
 * colour attribute gives the centre pair color1 and every other line color2.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GridHelper : LineSegments
    {
        public GridHelper(int size = 10, int divisions = 10, int color1 = 0x444444, int color2 = 0x888888) :
            base(makeBuffergeometry(size, divisions, new Color(color1), new Color(color2)),
                 new Material[] { new LineBasicMaterial() { vertexColors = true, toneMapped = false } })
        {
            type = "GridHelper";
        }

        static BufferGeometry makeBuffergeometry(int size, int divisions, Color color1, Color color2)
        {
            // Integer division means that with 5 divisions and size 10, center is 2, so the color1
            // lines sit at −1, half a step off the origin.
            var center = divisions / 2;
            // This is floating-point division. For example, size 10 with 10 divisions gives step 1 and
            // lines at -5 to 5.
            var step = (double)size / divisions;
            var halfSize = size / 2.0;

            ListEx<double> vertices = new ListEx<double>();
            ListEx<double> colors = new ListEx<double>();

            var j = 0;
            var k = -halfSize;
            while (j <= divisions)
            {
                vertices.Push(-halfSize, 0, k, halfSize, 0, k);
                vertices.Push(k, 0, -halfSize, k, 0, halfSize);

                Color color = (j == center) ? color1 : color2;
                // Four colour entries per pass, one for each endpoint of the two segments, keep
                // the colours aligned with the positions.
                color.ToJsArray(colors);
                color.ToJsArray(colors);
                color.ToJsArray(colors);
                color.ToJsArray(colors);

                j++;
                k += step;
            }
            var geometry = new BufferGeometry();
            geometry.setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3, false));
            geometry.setAttribute("color", new Float32BufferAttribute(colors.ToArray(), 3, false));

            return geometry;
        }

        public void dispose()
        {
            geometry.dispose();
            material.dispose();
        }
    }
}
