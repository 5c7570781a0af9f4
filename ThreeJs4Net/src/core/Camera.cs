using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// three.js Camera: the view (inverse world matrix) and projection matrices.
    /// ProjectionMatrixChanged is raised after each updateProjectionMatrix.
    /// </summary>
    public class Camera : Object3D
    {
        public Matrix4 matrixWorldInverse = new Matrix4();
        public Matrix4 projectionMatrix = new Matrix4();
        public Matrix4 projectionMatrixInverse = new Matrix4();
        public double near = 0.1;
        public double far = 2000;
        public double zoom = 1;

        /// <summary>Raised with the camera after each updateProjectionMatrix.</summary>
        public event Action<Camera> ProjectionMatrixChanged;

        public Camera()
        {
            type = "Camera";
        }

        public override Vector3 getWorldDirection(Vector3 target = null)
        {
            return base.getWorldDirection(target).Negate();
        }

        public override void updateMatrixWorld(bool force = false)
        {
            base.updateMatrixWorld(force);
            matrixWorldInverse.Copy(matrixWorld).Invert();
        }

        public override void updateWorldMatrix(bool updateParents, bool updateChildren)
        {
            base.updateWorldMatrix(updateParents, updateChildren);
            matrixWorldInverse.Copy(matrixWorld).Invert();
        }

        public virtual void updateProjectionMatrix()
        {
            projectionMatrixInverse.Copy(projectionMatrix).Invert();
            ProjectionMatrixChanged?.Invoke(this);
        }

        public override Object3D Copy(Object3D source, bool recursive = true)
        {
            base.Copy(source, recursive);
            if (source is Camera c)
            {
                matrixWorldInverse.Copy(c.matrixWorldInverse);
                projectionMatrix.Copy(c.projectionMatrix);
                projectionMatrixInverse.Copy(c.projectionMatrixInverse);
                near = c.near;
                far = c.far;
                zoom = c.zoom;
            }
            return this;
        }

        public virtual Camera clone() => (Camera)Clone(true);
    }

    public class OrthographicCamera : Camera
    {
        public double left;
        public double right;
        public double top;
        public double bottom;

        private OrthographicCamera() : this(-1, 1, 1, -1) { }

        public OrthographicCamera(double left, double right, double top, double bottom, double near = 0.1, double far = 2000)
        {
            type = "OrthographicCamera";
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
            this.near = near;
            this.far = far;
            updateProjectionMatrix();
        }

        public override void updateProjectionMatrix()
        {
            double dx = (right - left) / (2 * zoom);
            double dy = (top - bottom) / (2 * zoom);
            double cx = (right + left) / 2;
            double cy = (top + bottom) / 2;
            MakeOrthographic(projectionMatrix, cx - dx, cx + dx, cy + dy, cy - dy, near, far);
            base.updateProjectionMatrix();
        }

        internal static void MakeOrthographic(Matrix4 m, double left, double right, double top, double bottom, double near, double far)
        {
            double w = 1.0 / (right - left);
            double h = 1.0 / (top - bottom);
            double p = 1.0 / (far - near);
            double x = (right + left) * w;
            double y = (top + bottom) * h;
            double z = (far + near) * p;
            m.Set(2 * w, 0, 0, -x,
                  0, 2 * h, 0, -y,
                  0, 0, -2 * p, -z,
                  0, 0, 0, 1);
        }

        public override Object3D Copy(Object3D source, bool recursive = true)
        {
            base.Copy(source, recursive);
            if (source is OrthographicCamera c)
            {
                left = c.left; right = c.right; top = c.top; bottom = c.bottom;
            }
            return this;
        }
    }

    public class PerspectiveCamera : Camera
    {
        public double fov = 50;
        public double aspect = 1;
        public double focus = 10;
        public double filmGauge = 35;
        public double filmOffset;

        private PerspectiveCamera() : this(50, 1, 0.1, 2000) { }

        public PerspectiveCamera(double fov = 50, double aspect = 1, double near = 0.1, double far = 2000)
        {
            type = "PerspectiveCamera";
            this.fov = fov;
            this.aspect = aspect;
            this.near = near;
            this.far = far;
            updateProjectionMatrix();
        }

        public override void updateProjectionMatrix()
        {
            double top = near * Math.Tan(Math.PI / 180 * 0.5 * fov) / zoom;
            double height = 2 * top;
            double width = aspect * height;
            double left = -0.5 * width;
            double right = left + width;
            double bottom = top - height;
            double x = 2 * near / (right - left);
            double y = 2 * near / (top - bottom);
            double a = (right + left) / (right - left);
            double b = (top + bottom) / (top - bottom);
            double c = -(far + near) / (far - near);
            double d = -2 * far * near / (far - near);
            projectionMatrix.Set(x, 0, a, 0,
                                 0, y, b, 0,
                                 0, 0, c, d,
                                 0, 0, -1, 0);
            base.updateProjectionMatrix();
        }

        public override Object3D Copy(Object3D source, bool recursive = true)
        {
            base.Copy(source, recursive);
            if (source is PerspectiveCamera c)
            {
                fov = c.fov; aspect = c.aspect; focus = c.focus; filmGauge = c.filmGauge; filmOffset = c.filmOffset;
            }
            return this;
        }
    }

    /// <summary>three.js Raycaster: a ray from an origin with near/far limits, and what it hits.</summary>
    public class Raycaster
    {
        /// <summary>One hit of a ray: distance along the ray, the point and what was hit.</summary>
        public class Intersection
        {
            public double distance;
            public double distanceToRay;
            public Vector3 point;
            public Vector3 pointOnLine;
            public Vector3 normal;
            public Vector3 barycoord;
            public Face3 face;
            public int? faceIndex;
            public int index = -1;
            public int instanceId = -1;
            public Vector2 uv;
            public Vector2 uv2;
            public Object3D target;
            public object ext;
        }

        public Ray ray;
        public double near;
        public double far;
        public Camera camera;
        public bool firstHitOnly;
        public RaycasterParams _params = new RaycasterParams();

        public Raycaster(Vector3 origin = null, Vector3 direction = null, double near = 0, double far = double.PositiveInfinity)
        {
            ray = new Ray(origin?.Clone(), direction?.Clone());
            this.near = near;
            this.far = far;
        }

        public void set(Vector3 origin, Vector3 direction)
        {
            ray.Origin.Copy(origin);
            ray.Direction.Copy(direction);
        }

        /// <summary>Sets the ray through a point given in normalized device coordinates (-1..1).</summary>
        public void setFromCamera(Vector2 coords, Camera camera)
        {
            this.camera = camera;
            camera.updateMatrixWorld();
            if (camera is PerspectiveCamera)
            {
                camera.matrixWorld.ExtractPosition(ray.Origin);
                ray.Direction.Set(coords.X, coords.Y, 0.5).Unproject(camera).Sub(ray.Origin).Normalize();
            }
            else
            {
                double z = camera is OrthographicCamera oc ? (oc.near + oc.far) / (oc.near - oc.far) : -1;
                ray.Origin.Set(coords.X, coords.Y, z).Unproject(camera);
                ray.Direction.Set(0, 0, -1).TransformDirection(camera.matrixWorld);
            }
        }

        public ListEx<Intersection> intersectObject(Object3D obj, bool recursive = true, ListEx<Intersection> intersects = null)
        {
            intersects ??= new ListEx<Intersection>();
            IntersectObject(obj, recursive, intersects);
            intersects.Sort((a, b) => a.distance.CompareTo(b.distance));
            return intersects;
        }

        public ListEx<Intersection> intersectObjects(IEnumerable<Object3D> objects, bool recursive = true, ListEx<Intersection> intersects = null)
        {
            intersects ??= new ListEx<Intersection>();
            foreach (var obj in objects)
                IntersectObject(obj, recursive, intersects);
            intersects.Sort((a, b) => a.distance.CompareTo(b.distance));
            return intersects;
        }

        private void IntersectObject(Object3D obj, bool recursive, ListEx<Intersection> intersects)
        {
            if (!obj.visible) return;
            obj.Raycast(this, intersects);
            if (!recursive) return;
            foreach (var child in obj.children)
                IntersectObject(child, true, intersects);
        }
    }

    /// <summary>Per-kind pick settings (e.g. Line["threshold"] in world units).</summary>
    public class RaycasterParams
    {
        public JsObj<string, double> Mesh = new JsObj<string, double>();
        public JsObj<string, double> Line = new JsObj<string, double> { ["threshold"] = 1 };
        public JsObj<string, double> Line2;
        public JsObj<string, double> LOD = new JsObj<string, double>();
        public JsObj<string, double> Points = new JsObj<string, double> { ["threshold"] = 1 };
        public JsObj<string, double> Sprite = new JsObj<string, double>();
    }
}
