/*
 * Represents a 3D circle element by keeping a Circle3d as the curve of LcCurve3d and exposing its
 * Center and Radius. GetPoints supplies a 32-point sampling of the circle.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 3D圆
    /// </summary>
    public class LcCircle3d : LcCurve3d
    {
        public Circle3d Circle => Curve3d as Circle3d;
        public double Radius
        {
            get => Circle.Radius;
            set
            {
                Circle.Radius = value;
            }
        }

        public Vector3 Center
        {
            get => Circle.Center;
            set
            {
                Circle.Center = value;
            }
        }

        /// <summary>
        /// Creates the Circle3d first; the other constructor chains here so Center and Radius have
        /// a curve to write to.
        /// </summary>
        public LcCircle3d() : base()
        {
            Type = BuiltinElementType.LcCircle3;
            Curve3d = new Circle3d();
        }

        public LcCircle3d(Vector3 center, double radius, bool isRefLine = false) : this()
        {
            Center = center;
            Radius = radius;
            // For a reference circle only Type changes, to the refer-curve tag; the curve's
            // IsRefLine flag is not set here.
            if (isRefLine)
            {
                Type = BuiltinElementType.LcReferCurve3;
            }
        }

        public override List<Vector3> GetPoints()
        {
            // Samples a separate Circle3d built from the current Center and Radius at 32 points,
            // and calls Add(Center) on each before returning them.
            var list = new Circle3d{ Center = Center, Radius = Radius }.GetPoints(32).ToList();
            foreach (var item in list)
            {
                item.Add(Center);
            }
            return list;
        }

        #region 图元动态粘贴

        public override void Copy(LcElement src)
        {
            // base.Copy already copies the curve; Center and Radius are then assigned again
            // through the forwarding properties.
            base.Copy(src);
            LcCircle3d circle = src as LcCircle3d;
            Center = circle.Center;
            Radius = circle.Radius;
        }

        public override LcElement Clone()
        {
            LcCircle3d circle = new LcCircle3d();
            circle.Copy(this);
            return circle;
        }

        #endregion

    }
}
