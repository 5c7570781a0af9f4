/*
 * Per-element 3D action contract covering grips, snap objects, tab menus, node rendering and
 * double-click editing of model objects.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 3d元素操作
    /// </summary>
    public interface IElement3dAction
    {
        ModelGrip[] GetModelGrips(ModelObject modelObj);
        void UpdateGrips(ModelGrip dragGrip, ModelGrip grip);
        /// <summary>
        /// 获取菜单
        /// </summary>
        /// <param name="lcElement"></param>
        /// <returns></returns>
        TabItem GetTabItem(IElement3d lcElement);
        /// <summary>
        /// Returns an IElement3dAction, so a caller can bind an editor and keep using the result.
        /// </summary>
        IElement3dAction SetEle3dActionDocEditor(IDocumentEditor docEditor);
        /// <summary>
        /// Grip overload for a group of model objects around a given center point.
        /// </summary>
        ModelGrip[] GetModelGrips(ModelGroup modelObjects, Vector3 centerP);
        /// <summary>
        /// 渲染一个模型实例，支持一个实例多个Mesh场景
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        Object3D[] RenderNode(ModelNode node);
        void SetDocRt(DocumentRuntime docRt);
        SnapObject[] GetSnapObjs(ModelObject modelObj);
        /// <summary>
        /// 模型双击事件触发编辑
        /// </summary>
        /// <param name="ele3d"></param>
        void DoubleClick(IElement3d ele3d);
    }
}
