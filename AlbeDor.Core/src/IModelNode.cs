/*
 * Adds a 3D element, a component instance and level data to IModelObject.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// 接口一元素封装的模型代理类
    /// </summary>
    public interface IModelNode: IModelObject
    {
        IElement3d Element3d { get; }
        IComponentInstance Component { get; }

        LevelData GetLevelData();
    }
    /// <summary>
    /// 排序图层数据
    /// </summary>
    public struct LevelData
    {
        /// <summary>
        /// LevelData is a struct, so GetLevelData returns a copy, and changing its fields does not
        /// change the node.
        /// </summary>
        public string Name;
        public double Elevation;
        public double Height;
    }

}
