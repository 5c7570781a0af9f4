/*
 * Describes a ring face by its center, ring and body radii, and an angular span from fromAngle to
 * toAngle, which defaults to a full turn. Both constructors add the face to the owning geometry's
 * face list. close records whether caps are wanted at the two ends of the span and returns the
 * instance for chaining.
 */
using System;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /*
    圆环实体
     */
    public class GmRing : GmFace
    {
        public bool fromFace;
        public bool toFace;
        public Vector3 center;
        public double ringRadius;
        public double bodyRadius;
        public double fromAngle;
        public double toAngle;

        public GmRing(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmRing(GeometryMaker gm, string id, Vector3 center, double ringRadius, double bodyRadius, double fromAngle = 0, double toAngle = Math.PI * 2)
        {
            this.gm = gm;
            this.id = id;
            this.center = center;
            this.ringRadius = ringRadius;
            this.bodyRadius = bodyRadius;
            this.fromAngle = fromAngle;
            this.toAngle = toAngle;
            this.gm.geometry.faces.Add(this);
        }
        public GmRing close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }

    }
}
