namespace AlbeDor.MathLib
{
    /// <summary>
    /// BRepFin模型
    /// </summary>
    public class TopoFaceModel
    {
        /// <summary>
        /// 实体所有表面列表
        /// </summary>
        public ListEx<Surface3d> Surfaces { get; set; }
    }
   
}
