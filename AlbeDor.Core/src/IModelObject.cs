/*
 * Model-object contract: a name, a parent and children, the backing document object, a render
 * object and a world matrix. It also has three bounding boxes in local, object and world terms.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 模型对象接口
    /// </summary>
    public interface IModelObject
    {
        string Name { get; set; }
        IModelObject ParentModel { get; set; }
        IEnumerable<IModelObject> ChildrenModel { get; set; }
        LcObject DocObj { get; }
        object RenderObj { get; }
        Matrix4 WorldMatrix { get; }
        Box3 LocalBBox { get; }
        Box3 ObjBBox { get; }
        Box3 WorldBBox { get; }
    }
}
