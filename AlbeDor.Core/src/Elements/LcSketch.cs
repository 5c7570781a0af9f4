/*
 * Holds a sketch as a plane id plus the ids of the curve elements that belong to it, and converts
 * it to and from a property dictionary. CurveElementIds is kept non-null by construction, cloning
 * and loading.
 */
using System.Collections.Generic;

namespace AlbeDor.Core.Elements {
    /// <summary>
    /// 草图数据类：草图平面ID与草图线ID集合
    /// </summary>
    public class LcSketch : IConvertDictionary {
        /// <summary>
        /// 草图平面ID
        /// </summary>
        public long SketchPlaneId { get; set; }

        /// <summary>
        /// 草图线ID集合（存储属于草图的图元ID）
        /// </summary>
        public List<long> CurveElementIds { get; set; } = new List<long>();

        public LcSketch() {
        }

        /// <summary>
        /// 带参构造函数
        /// </summary>
        public LcSketch(long sketchPlaneId, List<long> curveElementIds) {
            SketchPlaneId = sketchPlaneId;
            // A null argument becomes an empty list, so later code can use CurveElementIds without
            // a null check.
            CurveElementIds = curveElementIds ?? new List<long>();
        }

        /// <summary>
        /// 深拷贝克隆
        /// </summary>
        public LcSketch Clone() {
            // The clone gets its own list holding the same ids, so adding or removing ids on one
            // sketch does not affect the other.
            return new LcSketch {
                SketchPlaneId = this.SketchPlaneId,
                CurveElementIds = this.CurveElementIds != null
                    ? new List<long>(this.CurveElementIds)
                    : new List<long>()
            };
        }

        /// <summary>
        /// 序列化方法，草图线ID集合仅在非空时写入
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            if (dict == null) {
                dict = new Dictionary<string, PropertyObject>();
            }
            dict.Add("SketchPlaneId", SketchPlaneId);
            // A null or empty list is not written, so a sketch with no curves stores only
            // SketchPlaneId.
            if (CurveElementIds != null && CurveElementIds.Count > 0) {
                dict.Add("CurveElementIds", CurveElementIds);
            }
            return dict;
        }

        /// <summary>
        /// 反序列化方法
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props) {
            // A null dictionary leaves the current values unchanged.
            if (props == null) {
                return;
            }
            SketchPlaneId = props.GetLong("SketchPlaneId");
            // If the lookup yields null, an empty list is used instead.
            CurveElementIds = props.GetLongArray<List<long>>("CurveElementIds") ?? new List<long>();
        }
    }
}
