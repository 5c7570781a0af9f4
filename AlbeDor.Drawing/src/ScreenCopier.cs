using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// Copies the image of a finished stream pass from its render target onto the framebuffer
    /// that is currently set: a unit quad textured with the target, seen by an orthographic camera
    /// that maps it onto the whole viewport, drawn without depth so the overlay drawn next stays on
    /// top.
    /// </summary>
    internal static class ScreenCopier
    {
        private static Scene scene;
        private static OrthographicCamera camera;
        private static MeshBasicMaterial material;

        public static void Copy(WebGLRenderer renderer, WebGLRenderTarget target)
        {
            if (scene == null)
            {
                material = new MeshBasicMaterial() { depthTest = false, depthWrite = false };
                var quad = new Shape(new ListEx<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                scene = new Scene();
                scene.Add(new Mesh(new ShapeGeometry(quad, 1), material));
                camera = new OrthographicCamera(0, 1, 1, 0, -1, 1);
            }
            material.map = target.texture;
            renderer.render(scene, camera, false);
        }
    }
}
