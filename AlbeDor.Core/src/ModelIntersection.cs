/*
 * Extends a raycaster hit with the model it belongs to and, for snap hits, the snap object that
 * produced it. One constructor copies every field of an existing hit. The other leaves point and
 * distance for the caller to set, as the snap classes do in an object initializer.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    public class ModelIntersection : Raycaster.Intersection
    {
        /// <summary>
        /// 目标模型
        /// </summary>
        public ModelObject ModelTarget;
        /// <summary>
        /// 目标捕获的点
        /// </summary>
        public SnapObject ModelSnapObj;
        /// <summary>
        /// 构造
        /// </summary>
        public ModelIntersection(Raycaster.Intersection interscetion, ModelObject target)
        {
            index = interscetion.index;
            distance = interscetion.distance;
            point = interscetion.point;
            this.target = interscetion.target;
            uv = interscetion.uv;
            uv2 = interscetion.uv2;
            normal = interscetion.normal;
            face = interscetion.face;
            faceIndex = interscetion.faceIndex;
            distanceToRay = interscetion.distanceToRay;
            ext = interscetion.ext;
            instanceId = interscetion.instanceId;
            pointOnLine = interscetion.pointOnLine;

            ModelTarget = target;
        }
        /// <summary>
        /// 构造点捕获对象
        /// </summary>
        public ModelIntersection(ModelObject target, SnapObject snapObj, Vector3 interPoint)
        {
            ModelSnapObj = snapObj;
            ModelTarget = target;
            // Only pointOnLine is set here; distance keeps its default until the caller fills it
            // in, and sorting by distance depends on that.
            this.pointOnLine = interPoint;
        }
    }
}
