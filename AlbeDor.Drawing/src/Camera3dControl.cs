/*
 * Maps between screen pixels and 2D drawing coordinates for a camera viewing a drawing placed in
 * 3D. A screen point goes to normalized device coordinates, and a ray cast from the camera through
 * it is intersected with the z=0 plane of drawUcsGrp's world transform. The hit is then expressed
 * in drawSpace's local frame, and the reverse path projects a local point through the camera.
 * Mouse moves only record the screen position, and draw positions are computed when read.
 */
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Core;

namespace AlbeDor.Drawing
{
    public class Camera3dControl : ICamera2dHelper
    {
        private IViewportControl viewControl;
        private Camera camera;
        private Object3D drawSpace;
        private Object3D drawUcsGrp;

        /// <summary>
        /// Draw plane in world space; it is kept current only by UpdatePlane.
        /// </summary>
        private Plane plane = new Plane(Vector3.ZAxis,0);

        public double MaxZoom { get; set; } = 100;
        public double MinZoom { get; set; } = 0.0001;

        public bool Enable { get; set; } = true;

        Vector2 mouseLocScr = new Vector2();
        Vector2 mouseDrawPosition = new Vector2();

        public Camera3dControl(IViewportControl viewControl, Camera camera, Object3D drawSpace, Group drawUcsGrp)
        {
            this.viewControl = viewControl;
            this.camera = camera;
            this.drawSpace = drawSpace;
            this.drawUcsGrp = drawUcsGrp;
            UpdatePlane();

            viewControl.AttachEvents(null, null, (ename, e) =>
            {
                switch (ename)
                {
                    case "Move":
                        MouseMove(e);
                        break;
                }
            }, null, null, null, null, null);
        }

        /// <summary>
        /// Must be called again whenever drawSpace or drawUcsGrp moves, or raycasts hit a stale
        /// plane. Resetting to z=0 first keeps the transform from being applied on top of an
        /// earlier one.
        /// </summary>
        public void UpdatePlane()
        {
            plane.Set(Vector3.ZAxis, 0);
            // Refreshes the world matrix of drawSpace and its children before
            // drawUcsGrp.matrixWorld is read.
            drawSpace.updateWorldMatrix(false, true);
            plane.ApplyMatrix4(drawUcsGrp.matrixWorld);
        }

        private void MouseMove(MouseEventRuntime e)
        {
            mouseLocScr.Copy(e.Location);
        }

        public Vector2 MouseDrawPosition => GetMouseDrawPosition(mouseDrawPosition);
        public Vector2 MouseScrPosition => GetMouseScrPosition();

        private Vector2 GetMouseDrawPosition(Vector2 target = null)
        {
            target = target ?? new Vector2();

            //射线检测，找到平面上的点
            var pos = ConvertScrToDraw(mouseLocScr, target);
            // MouseDrawPosition passes the field itself as target, so when the raycast finds no
            // point the last successful position is kept.
            if (pos == null)
            {
               target.Copy(mouseDrawPosition);
            }

            return target;
        }

        private Vector2 GetMouseScrPosition(Vector2 target = null)
        {
            target = target ?? new Vector2();
            target.Copy(mouseLocScr);
            return target;
        }

        private Vector2 ConvertScrToNDC(Vector2 point, Vector2 target = null)
        {
            target = target ?? new Vector2();
            double x = point.X / (viewControl.ViewWidth / 2) - 1;
            double y = -point.Y / (viewControl.ViewHeight / 2) + 1;
            target.Set(x, y);
            return target;
        }

        private Vector2 ConvertNDCToScr(Vector2 point, Vector2 target = null)
        {
            target = target ?? new Vector2();
            // This reverses ConvertScrToNDC: with a width of 800, an NDC x of 0.5 gives pixel 600.
            double x = (point.X + 1) * (viewControl.ViewWidth / 2);
            double y = (point.Y - 1) * (-viewControl.ViewHeight / 2);
            target.Set(x, y);
            return target;
        }

        public Vector2 ConvertDrawToScr(Vector2 point, Vector2 target = null)
        {
            // The 2D point is placed at z=0 in drawSpace's local frame, then taken to world space
            // and projected to NDC.
            var vector3 = drawSpace.LocalToWorld(point.ToVector3(0));
            vector3 = vector3.Project(camera);
            return ConvertNDCToScr(vector3.ToVector2(), target);
        }

        public Vector2 ConvertScrToDraw(Vector2 point, Vector2 target = null)
        {
            var ndcPoint = ConvertScrToNDC(point);
            var raycaster = new Raycaster();
            raycaster.setFromCamera(ndcPoint, camera);
            var ray = raycaster.ray;
            var pos = ray.IntersectPlane(plane);
            if (pos == null)
            {
                // With no hit along the ray, the opposite direction is tried, so a plane behind
                // the camera still yields a point; null is returned when neither direction meets
                // the plane.
                ray.Direction.Negate();
                pos = ray.IntersectPlane(plane);
                if (pos == null)
                {
                    return null;
                }
            }

            // The result is expressed in the draw space's local frame, as ConvertDrawToScr and the
            // viewport's draw-to-world conversions take it.
            pos = drawSpace.WorldToLocal(pos);
            if (target == null)
            {
                target = new Vector2();
            }
            target.Set(pos.X, pos.Y);

            return target;
        }

        public void SetCamera(Camera camera)
        {
            // UpdatePlane does not read the camera, so swapping cameras needs no plane refresh.
            this.camera = camera;
        }
    }
}
