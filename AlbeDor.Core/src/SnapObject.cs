using AlbeDor.MathLib;
using System;
using ThreeJs4Net;

namespace AlbeDor.Core
{
    /// <summary>
    /// 捕捉对象
    /// </summary>
    public abstract class SnapObject
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 拥有的模型
        /// </summary>
        public ModelObject Model { get; set; }

        /// <summary>
        /// 获取捕捉对象的委托
        /// </summary>
        public static Func<ModelObject, SnapObject[]> GetModelSnapObjectsHandler { get; set; }
        /// <summary>
        /// 投影
        /// </summary>
        public abstract void Raycast(Raycaster raycaster, ListEx<ModelIntersection> intersects = null);
    }
}
