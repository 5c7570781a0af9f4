/*
 * Records, for each model node, which other node paths are placed on or connected to each of that
 * node's references, and can write that record into a property dictionary. InitNodeManager is the
 * way in: it adds one path under one reference in the component's ReferencedManagers, keyed by the
 * node's path, and creates the manager or the path list when it is missing. ReferenceChangeManager
 * reads these lists to move or unlink the dependents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    //每个组件 维护一个ReferencedManager
    //放置或连接的设备
    public class ReferencedManager : IConvertDictionary
    {
        //<haostIndex，node】>
        //参照编辑
        //stableRepresentation为标准类型的字段的组，对应Key
        //多个属性共用时， 存起来就好
        //Line_0_
        //Line_1_     => 1
        //Wall_0_
        //Wall_1_
        // Key:稳定标示，如:1:0:x，即边界几，面几，面参照这里,
        // 记录放置的设备或连接的参照路径
        public Dictionary<LcReference, List<string>> Referenced { get; set; } = new Dictionary<LcReference, List<string>>();

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            // Dictionary.Add throws if the dictionary passed in already holds a "Referenced" key.
            dict.Add("Referenced", this.Referenced);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
        }

        /// <summary>
        /// 初始化node参照管理
        /// </summary>
        /// <param name="node"></param>
        /// <param name="lcReference"></param>
        /// <param name="otherNode">参照的路径</param>
        public static void InitNodeManager(ModelNode node, LcReference lcReference, string otherNode)
        {
            var thisNodePath = node.GetNodePath();//当前节点的路径
            // An empty node path or a null reference leaves the managers unchanged.
            if (string.IsNullOrEmpty(thisNodePath) || lcReference == null)
            {
                return;
            }
            var cmp = node.Component;
            // The new manager is stored only when the node has none yet. Otherwise it is discarded
            // and the existing manager is updated instead.
            ReferencedManager rms = new ReferencedManager();
            rms.Referenced.Add(lcReference, new List<string> { otherNode });//参照
            if (!cmp.ReferencedManagers.ContainsKey(thisNodePath))
            {
                cmp.ReferencedManagers.Add(thisNodePath, rms);
            }
            else
            {
                rms = cmp.ReferencedManagers[thisNodePath];
                // A path that is already listed under the same reference is not added again, so
                // repeated calls leave a single entry.
                if (rms.Referenced.TryGetValue(lcReference, out List<string> others))
                {
                    if (!others.Contains(otherNode))
                    {
                        others.Add(otherNode);
                    }
                }
                else
                {
                    rms.Referenced[lcReference] = new List<string>() { otherNode };
                }
            }
        }
    }
}
