/*
 * Builds an occlusion marking from the selected component instances, plus any selected groups that
 * hold one, and stores it on the block being edited in place or on the model space. The instances
 * collected, including group members, are then passed to OcclusionMarkingManager.ExecF together
 * with the marking and a second marking used when the block is output.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    public class OcclusionMarkingAction : ViewPortRtAction
    {
        public OcclusionMarkingAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void ExecCreate(string[] args)
        {
            // Only selected elements that implement IComponentInstance are kept; other selected
            // types are dropped before Execfusion.
            var selEles = docRt.Action.SelectedElements.Where(x => x is IComponentInstance).Cast<IComponentInstance>().ToList();
            Execfusion(selEles);
        }

        public void Execfusion(List<IComponentInstance> selEles)
        {
            List<long> selIds = selEles.Select(x => (x as LcElement).Id).ToList();
            LcOcclusionMarking marking = new LcOcclusionMarking();
            marking.SetOcclustionInstances(selIds);
            //获取选择的组
            List<LcGroup> groups = docRt.Action.SelectedElements.Where(x => x is LcGroup && (x as LcGroup).Elements.Where(b => b is IComponentInstance).Count() > 0).Cast<LcGroup>().ToList();
            // A group counts only if at least one of its direct Elements is an IComponentInstance,
            // and the group's own Id, not its members' Ids, goes into the marking.
            List<long> groupIds = groups.Select(x => x.Id).ToList();
            marking.OcclusionInstances.AddRange(groupIds);

            //获取组内元素
            var subEles = groups.SelectMany(x => x.Elements.Where(a => a is IComponentInstance)).Cast<IComponentInstance>().ToList();

            // Group members are appended to the caller's list, so selEles is changed in place;
            // they reach ExecF but are not added to the marking's Id list.
            selEles.AddRange(subEles);
            LcOcclusionMarking exitMarking = new LcOcclusionMarking();

            if (selEles.Count > 0)
            {
                // The container is taken from the first element only, so all collected instances
                // are treated as sharing that parent.
                var parent = (selEles.FirstOrDefault() as LcElement).Parent;
                //这里获取一个闭包的容器块的元素
                var blockRef = (parent as RefEditingObject)?.Target as LcBlockRef;
                if (blockRef != null)
                {
                    //这个是块定义的遮罩
                    marking.Initilize(blockRef.Document);
                    exitMarking.Initilize(blockRef.Document);
                    // While a block is being edited in place, the marking goes on the block
                    // definition, and exitMarking is replaced by the marking AddOcclusionMark
                    // returns.
                    blockRef.Block.OcclusionMarkings.Add(marking);
                    //这个是块出图的时候的遮罩
                    exitMarking = (parent as RefEditingObject).AddOcclusionMark(marking);
                }
                else
                {
                    //不是块则添加到容器
                    marking.Initilize(this.docRt.Document);
                    exitMarking.Initilize(this.docRt.Document);
                    (parent as LcModelSpace).OcclusionMarkings.Add(marking);
                }
                // Reached only when something was collected, so an empty selection adds no marking
                // anywhere.
                OcclusionMarkingManager.ExecF(marking, exitMarking, selEles);
            }
        }
    }
}
