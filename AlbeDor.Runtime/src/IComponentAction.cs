/*
 * Extends 3D element actions for component instances: Render returns an Object3D list for an
 * instance under an owner node, and Edit handles editing.
 */
using AlbeDor.Core;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public interface IComponentAction : IElement3dAction
    { 
        List<Object3D> Render(IComponentInstance cptIns, ModelNode ownderNode);
        /// <summary>
        /// 附件的编辑
        /// </summary>
        /// <param name="comIns"></param>
        void Edit(IComponentInstance comIns);
    }
}
