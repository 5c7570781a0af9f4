namespace AlbeDor.Core
{
    /// <summary>
    /// Where a material comes from.
    /// </summary>
    public enum MaterialFrom
    {
        /// <summary>
        /// 来自实例覆盖
        /// </summary>
        Instance,
        /// <summary>
        /// 来自构建定义默认材质
        /// </summary>
        DefinitionDefault,
        /// <summary>
        /// 来自构建定义备选材质
        /// </summary>
        DefinitionAlternate,
        /// <summary>
        /// 由材质选择器指定的
        /// </summary>
        Default
    }
    /// <summary>
    /// 强调有构件定义里'实体'材质属性的对象<br></br>LcElement
    /// </summary>
    public interface ISolidMaterialObj
    {
        /// <summary>
        /// 获取实体名称的数组
        /// </summary>
        /// <returns></returns>
        string[] GetSolidNames();
        /// <summary>
        /// 2d实体材料的设置覆盖 LcSolidMaterials
        /// </summary>
        LcSolidMaterials SolidMaterial2ds { get; set; }
        /// <summary>
        /// 根据 solidName 设置2d的材质覆盖
        /// </summary>
        /// <param name="solidName"></param>
        /// <param name="matUuid"></param>
        void SetMaterial2d(string solidName, string matUuid);
        /// <summary>
        /// 根据 solidName 获取2d的材质，null表示没有材质覆盖
        /// </summary>
        /// <param name="solidName"></param>
        /// <returns></returns>
        string GetMaterial2d(string solidName);


        /// <summary>
        /// 3d实体材料的设置覆盖
        /// </summary>
        LcSolidMaterials SolidMaterial3ds { get; set; }
        /// <summary>
        /// 根据 solidName 设置3d的材质覆盖
        /// </summary>
        /// <param name="solidName"></param>
        /// <param name="matUuid"></param>
        void SetMaterial3d(string solidName, string matUuid);
        /// <summary>
        /// 根据 solidName 获取3d的材质，null表示没有材质覆盖
        /// </summary>
        /// <param name="solidName"></param>
        /// <returns></returns>
        string GetMaterial3d(string solidName);
    }

}
