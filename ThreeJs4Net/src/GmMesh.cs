/*
 * Pairs a GmSolid with an optional colour; the geometry constructor first wraps the body buffer
 * and optional edge buffer into a new GmSolid.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmMesh
    {
        public GmMesh(GmSolid _solid,Color _color=null)
        {
            solid = _solid;
            color = _color;
        }
        public GmMesh(BufferGeometry bodyGeo, BufferGeometry lineGeo=null,Color _color=null)
        {
            solid = new GmSolid(bodyGeo, lineGeo);
            color = _color;
        }

        public GmSolid solid;
        public Color color;
    }
}
