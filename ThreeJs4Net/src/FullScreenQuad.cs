/*
 * Covers the whole viewport with one material. All instances share one static triangle whose
 * corners (-1,3), (-1,-1) and (3,-1) overhang the [-1,1] square, and one orthographic camera that
 * spans exactly that square. Each instance wraps the shared geometry in its own Mesh.
 */
namespace ThreeJs4Net
{
    public class FullScreenQuad
    {
        static OrthographicCamera _camera;
        static BufferGeometry _geometry;
        public Mesh _mesh;

        public FullScreenQuad(Material material)
        {
            _mesh = new Mesh(_geometry, material);
        }
        public Material material
        {
            get
            {
                return _mesh.material;
            }
            set
            {
                _mesh.material = value;
            }
        }
        public void dispose()
        {
            _mesh.geometry.dispose();
        }
        public void render(WebGLRenderer renderer)
        {
            renderer.render(_mesh, _camera, true);
        }

        static FullScreenQuad()
        {
            _camera = new OrthographicCamera(-1, 1, 1, -1, 0, 1);
            _geometry = new BufferGeometry();
            // The UVs run from 0 to 2 while x and y run from -1 to 3, so the visible square gets
            // UVs from 0 to 1; for example, x = 1 gets u = 1.
            _geometry.attributes = new BufferAttributes
            {
                { "position", new Float32BufferAttribute( new double[] { - 1, 3, 0, - 1, - 1, 0, 3, - 1, 0 }, 3 ) },
                { "uv", new Float32BufferAttribute( new double[] { 0, 2, 0, 0, 2, 0 }, 2 ) }
            };

        }
    }
}
