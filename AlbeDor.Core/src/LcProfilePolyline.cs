/*
 * Profile polyline that carries optional 2D and 3D solid materials under the single solid name
 * SolidName. The material holders are created on the first SetMaterial2d or SetMaterial3d call,
 * and Clone gives the copy its own cloned holders.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
namespace AlbeDor.Core
{
    /// <summary>
    /// 轮廓线
    /// </summary>
    public class LcProfilePolyline : LcPolyLine, ISolidMaterialObj
    {

        #region ISolidMaterialObj

        //3维拉伸实体名称
        public const string SolidName = "轮廓线";

        /// <summary>
        /// 2D 实体材质
        /// </summary>
        public LcSolidMaterials SolidMaterial2ds { get; set; }

        /// <summary>
        /// 3D实体材质
        /// </summary>
        public LcSolidMaterials SolidMaterial3ds { get; set; }

        /// <summary>
        /// 拉伸实体材质
        /// </summary>
        public string GetMaterial2d(string solidName)
        {
            // Returns null when no 2D materials have been set.
            return SolidMaterial2ds?.GetMaterial(solidName);

        }
        public string GetMaterial3d(string solidName)
        {
            return SolidMaterial3ds?.GetMaterial(solidName);
        }

        /// <summary>
        /// 获取实体名称
        /// </summary>
        public string[] GetSolidNames()
        {
            return new string[] { SolidName };

        }

        #endregion

        #region 复制
        /// <summary>
        /// 复制
        /// </summary>
        public new LcProfilePolyline Clone()
        {
            return this.ClonePolylineCore() as LcProfilePolyline;
        }
        protected override LcElement ClonePolylineCore()
        {
            // The clone is created through Document.CreateObject and then filled by Copy.
            var clone = Document.CreateObject<LcProfilePolyline>();
            clone.Copy(this);

            // Material holders are cloned rather than shared, so setting a material on the clone
            // leaves the original unchanged.
            clone.SolidMaterial2ds = SolidMaterial2ds == null ? SolidMaterial2ds : SolidMaterial2ds.Clone() as LcSolidMaterials;
            clone.SolidMaterial3ds = SolidMaterial3ds == null ? SolidMaterial3ds : SolidMaterial3ds.Clone() as LcSolidMaterials;
            return clone;
        }

        #endregion

        #region 设置材质

        /// <summary>
        /// 设置2维材质
        /// </summary>
        public void SetMaterial2d(string solidName, string matUuid)
        {
            // The holder is created on first use with Host set to this polyline, and is reused on
            // later calls.
            var materials = SolidMaterial2ds ?? new LcSolidMaterials() { Host = this };
            SolidMaterial2ds = materials;
            SolidMaterial2ds.SetMaterial(solidName, matUuid);
        }
        /// <summary>
        /// 设置3维材质
        /// </summary>
        public void SetMaterial3d(string solidName, string matUuid)
        {
            var materials = SolidMaterial3ds ?? new LcSolidMaterials() { Host = this };
            SolidMaterial3ds = materials;
            SolidMaterial3ds.SetMaterial(solidName, matUuid);
        }
        #endregion

    }
}
