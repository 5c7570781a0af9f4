/*
 * Holds one triangle as three vertex indices a, b and c, plus a normal and a material index; a
 * null normal is replaced by a new default Vector3.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class Face3
    {
        public Vector3 normal = new Vector3();
        public int a;
        public int b;
        public int c;
        public int materialIndex;
        public Face3()
            : this(0, 0, 0)
        { }
        public Face3(int a, int b, int c, Vector3 normal = null, int materialIndex = 0)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.normal = (normal == null) ? new Vector3() : normal;
            this.materialIndex = materialIndex;
        }
    }
}
