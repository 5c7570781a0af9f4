/*
 * Keeps equipment that is placed on or connected to a host component in step when that host's
 * geometry changes, and clears the reference records when a node is removed. The two element-level
 * entry points find the model nodes mapped to a changed element, read each node's references, and
 * pass each reference to a node-level handler. Those handlers call GetEqptNodes to find the
 * dependent nodes through the component's ReferencedManagers, which are keyed by model path. The
 * surface handler compares the old and new face bounding boxes and either translates the
 * dependents or rotates and repositions them, while the vector handler only translates.
 * OnReferenceRemoveAfter unlinks a removed node from the references it owns and from the host it
 * sits on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public static class ReferenceChangeManager
    {
        /// <summary>
        /// 更新关联的设备位置
        /// </summary>
        /// <param name="oldFaces"></param>
        /// <param name="element"></param>
        public static void OnReferenceEleChange(Dictionary<int, Surface3d> oldFaces, LcElement element)
        {
            // An element with no document has no model-data map to consult, so nothing is moved.
            if (element.Document == null)
            {
                return;
            }
            var entitys = element.Document?.DocModelDataManager?.GetEleMap(element);
            if (entitys == null || entitys.Count == 0)
            {
                return;
            }
            // Every ModelNode mapped to the element is visited; non-node entries are filtered out.
            var insCmp = (element as IComponentInstance);
            foreach (var node in entitys.OfType<ModelNode>())
            {
                var lcrs = insCmp.GetReferences(node);
                for (int i = 0; i < lcrs.Count; i++)
                {
                    // The face index is the second colon-separated field of the stable
                    // representation, so "1:3:x" gives 3. The representation needs at least one
                    // colon for index [1], and that field must be numeric for Convert.ToInt32.
                    string val = lcrs[i].StableRepresentation.Split(':')[1];
                    int faceIndex = Convert.ToInt32(val);
                    // Only references whose face index has a recorded old surface are passed on,
                    // because the surface handler needs both the old and the new face to compare.
                    if (oldFaces.TryGetValue(faceIndex, out Surface3d oldSur))
                    {
                        OnReferenceEleChange(node, lcrs[i], oldSur);
                    }

                }
            }
        }

        /// <summary>
        /// 当树目参照组件发生改变，更新设备位置
        /// </summary>
        /// <param name="moeVec"></param>
        /// <param name="element"></param>
        public static void OnReferenceEleChange(Vector2 moeVec, LcElement element)
        {
            if (element.Document == null)
            {
                return;
            }
            var entitys = element.Document?.DocModelDataManager?.GetEleMap(element);
            // As in the face overload, every ModelNode mapped to the element is visited, and
            // non-node entries are filtered out instead of cast.
            var modelnods = entitys?.OfType<ModelNode>().ToList();
            if (modelnods == null || modelnods.Count == 0)
            {
                return;
            }
            var insCmp = (element as IComponentInstance);
            foreach (var node in modelnods)
            {
                var lcrs = insCmp.GetReferences(node);
                for (int i = 0; i < lcrs.Count; i++)
                {
                    string val = lcrs[i].StableRepresentation.Split(':')[1];
                    int faceIndex = Convert.ToInt32(val);
                    // Every reference of each node gets the same offset, so the dependents of
                    // every referenced face shift by moeVec whichever face they sit on.
                    OnReferenceEleChange(node, lcrs[i], moeVec);
                }
            }
        }

        /// <summary>
        /// 获得与lcReference引用组件下关联的references或hosteds的组件的节点
        /// 当前节点为台式机，引用了墙面，怎返回的就设备放置的墙面对应的节点
        /// </summary>
        /// <param name="modelNode"></param>
        /// <returns></returns>
        public static List<ModelNode> GetEqptNodes(ModelNode modelNode, LcReference lcReference)
        {
            var cmp = modelNode.Component;
            var modelPath = modelNode.ModelPath;
            // Only a node whose component keeps a ReferencedManager under this node's model path
            // can have dependents. Any other node gets an empty list.
            if (cmp.ReferencedManagers.TryGetValue(modelPath, out ReferencedManager referencedManager))
            {
                // All 3D nodes are fetched once, so that the stored dependent paths can be turned
                // into node objects by matching ModelPath.
                List<ModelNode> nodes = (cmp as LcElement).Document.Model3dSpace.GetAllNodes();//存储与thisnode唯一匹配的node节点
                List<ModelNode> referencedNodes = new List<ModelNode>();//存储与lcReference唯一匹配的node节点
                // Keys are matched on their StableRepresentation text, not on object identity, so
                // an LcReference with equal text that was built elsewhere still finds its entry.
                var kvpairs = referencedManager.Referenced.Where(x => x.Key.StableRepresentation == lcReference.StableRepresentation);//获得与lcReference相等的引用关系map
                foreach (var kvpair in kvpairs)
                {
                    if (kvpair.Key != null)
                    {
                        // Each stored path is paired with the second field and the last field of
                        // the reference, but only the path part is used below.
                        var nodespaths = kvpair.Value.Select(x =>
                        (x,
                        lcReference.StableRepresentation.Split(':')[1],
                        lcReference.StableRepresentation.Split(':').LastOrDefault()))
                        .ToList();
                        var paths = nodespaths.Select(x => x.x).ToList();
                        // A stored path that matches no node in the 3D space is dropped without
                        // notice.
                        List<ModelNode> inode = nodes.Where(x => paths.Contains(x.ModelPath)).Distinct().ToList();////存储与thisnode唯一匹配的node节点
                        referencedNodes.AddRange(inode);
                    }
                }
                // Distinct removes a node that was reached through more than one matching key.
                return referencedNodes.Distinct().ToList(); ;
            }
            return new List<ModelNode>();
        }

        /// <summary>
        /// 当树目参照组件发生改变，更新设备位置
        /// </summary>
        /// <param name="modelNode"></param>
        /// <param name="lcReference"></param>
        /// <param name="oldSur"></param>
        public static void OnReferenceEleChange(ModelNode modelNode, LcReference lcReference, Surface3d oldSur)
        {
            // The new surface is resolved from the node's component through the reference. If it
            // no longer resolves to a Surface3d, nothing is moved.
            Surface3d ns = (modelNode.Component as LcElement).GetObjByRef(lcReference) as Surface3d;
            if (ns == null)
            {
                return;
            }
            var nodes = GetEqptNodes(modelNode, lcReference);
            // The old face and the new face are each reduced to the diagonal of their outer-loop
            // bounding box, projected to 2D. Each surface must have at least one profile.
            var box = Curve3d.GetBox(oldSur.Profiles.FirstOrDefault().OuterLoop);
            var l = new Line2d(box.Min.ToVector2(), box.Max.ToVector2());
            var box2 = Curve3d.GetBox(ns.Profiles.FirstOrDefault().OuterLoop);
            var ll2 = new Line2d(box2.Min.ToVector2(), box2.Max.ToVector2());
            var ostart = l.Start;
            var oend = l.End;

            var start = ll2.Start;
            var end = ll2.End;

            Vector2 offsetVec = new Vector2();
            //防止move引起的参照改变，需要添加
            if (ostart.Equals(start) || oend.Equals(end))
            {
                return;
            }
            //如果身材没有变化
            if (MathEx.FloatEQ(ostart.DistanceTo(start), oend.DistanceTo(end)))
            {
                // The offset is how far the min corner moved. For example, if min goes from (0,0)
                // to (5,0) and max from (10,2) to (15,2), both corners move 5, so each dependent
                // is translated by (5,0).
                offsetVec = start - ostart;
                foreach (var n in nodes)
                {
                    (n.Component as LcElement).Translate(offsetVec.X, offsetVec.Y);
                }
            }
            else
            {
                // Here the corners moved by different distances, so the face is treated as resized
                // or turned. Each dependent keeps its distance from the old min corner but is
                // placed along the direction of the new diagonal.
                foreach (var n in nodes)
                {
                    var ncenter = n.Component.Transform3d.Position.ToVector2();
                    // This distance is measured before the transform changes, and it is then used
                    // as the offset along the new diagonal.
                    var odistance = ncenter.Clone().DistanceTo(ostart.Clone());
                    // This is the angle between the new and the old diagonal directions. The
                    // rotation below applies its negative about the Z axis.
                    double angen = (end - start).Normalize().AngleTo((oend - ostart).Normalize());
                    Matrix4 m = new Matrix4().MakeRotationAxis(Vector3.ZAxis, -angen);
                    // The position is moved to the origin before the rotation is premultiplied, so
                    // the element turns in place and does not swing around the world origin. The
                    // Translate call that follows then applies newp from there.
                    var tran = n.Component.Transform3d.Clone().Translate(-ncenter.X, -ncenter.Y, 0);//平移到原位置
                    tran.Matrix = tran.Matrix.Clone().Premultiply(m);//旋转
                    n.Component.Transform3d = tran;
                    // newp is the new min corner plus the unit new diagonal times the old
                    // distance. For example, start (0,0), end (10,0) and odistance 4 give (4,0).
                    var newp = start.Clone().AddScaledVector((end - start).Normalize(), odistance);
                    (n.Component as LcElement).Translate(newp.X, newp.Y);
                }
            }
        }


        /// <summary>
        /// 当树目参照组件发生改变，更新设备位置
        /// </summary>
        /// <param name="modelNode"></param>
        /// <param name="lcReference"></param>
        /// <param name="offsetVec"></param>
        public static void OnReferenceEleChange(ModelNode modelNode, LcReference lcReference, Vector2 offsetVec)
        {
            var cmp = modelNode.Component;
            // Dependents are found by the same path lookup as in the surface case and are shifted
            // by the caller's vector, with no check on shape.
            var nodes = GetEqptNodes(modelNode, lcReference);
            foreach (var n in nodes)
            {
                (n.Component as LcElement).Translate(offsetVec.X, offsetVec.Y);
            }
        }

        /// <summary>
        /// node的组件发生移除，referenceManager移除该node
        /// </summary>
        /// <param name="node"></param>
        public static bool OnReferenceRemoveAfter(ModelObject node)
        {
            // The result is true only when the removed node owned a ReferencedManager that was
            // deleted. The host cleanup further down does not change the result.
            bool iscontainer = false;
            var mnode = node as ModelNode;
            // A non-ModelNode argument yields a null path and component, and nothing is changed.
            var thisNodePath = mnode?.ModelPath;
            var cmp = mnode?.Component;
            if (cmp != null)
            {
                var nodes = (cmp as LcElement).Document.Model3dSpace.GetAllNodes();
                cmp.ReferencedManagers.TryGetValue(mnode.ModelPath, out ReferencedManager referencedManager);
                if (referencedManager != null)
                {
                    // In the first pass, every node that was placed on or connected to this one
                    // drops its host link through IHostedComponent.RemoveHostManager.
                    foreach (var kvpair in referencedManager.Referenced)
                    {
                        var txtReferenceds = kvpair;
                        var equpts = txtReferenceds.Value;
                        var curentNodes = nodes.Where(x => equpts.Contains(x.ModelPath)).Distinct().ToList();

                        foreach (var n in curentNodes)
                        {
                            var hostCmp = n?.Component;
                            (hostCmp as IHostedComponent)?.RemoveHostManager(n);
                        }
                    }
                    // The node's whole manager entry is then removed, so any later GetEqptNodes
                    // call for this path returns an empty list.
                    cmp.ReferencedManagers.Remove(thisNodePath);
                    iscontainer = true;
                }
                // In the second pass, if the removed component itself sits on a host, its path is
                // taken out of the host's list for the matching face key, so that host changes no
                // longer move it.
                if (cmp is IHostedComponent ihosted)
                {
                    var (hostrNodePath, hostFaceindex) = ihosted.GetHostNodePath(mnode);//主体的modelpath，和主体上的广联的index
                    if (!string.IsNullOrEmpty(hostrNodePath))
                    {
                        var hostedNodes = nodes.Where(x => hostrNodePath == x.ModelPath).Distinct().ToList();
                        foreach (var n in hostedNodes)
                        {
                            var hostCmp = n?.Component;
                            var path = n.ModelPath;
                            hostCmp.ReferencedManagers.TryGetValue(path, out ReferencedManager referencedManager2);
                            if (referencedManager2 != null)
                            {
                                // This matches keys whose StableRepresentation equals the host
                                // face value from GetHostNodePath and whose list still holds this
                                // path. ToList collects the matches before any path is removed.
                                var datas = referencedManager2.Referenced.Where(x => x.Key.StableRepresentation == hostFaceindex && x.Value.Contains(thisNodePath)).ToList();
                                datas.ForEach(x => x.Value.Remove(thisNodePath));
                            }
                        }
                    }
                }
            }
            return iscontainer;
        }
    }
}
