/*
 * Keeps the set of free elements that each planar detail view captures. When such a view is
 * inserted into model space outside any model frame, it gathers the free elements that lie inside
 * it and records them in DocData.DetailEles. It then moves them out of DocData.freeEles and tells
 * each one's processor that it has entered the view as a model frame. Reinserting a view first
 * puts its old elements back into the free pool and makes them leave the view. Removing the view
 * drops its entry and makes every captured element leave.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 详图处理器
    /// </summary>
    class DetailViewProcessor : ElementProcessor
    {
        /// <summary>
        /// Only view references whose definition is a planar detail view are handled; other
        /// LcViewRef kinds fall to other processors.
        /// </summary>
        public override bool NeedProcess(LcElement ele)
        {
            return ele is LcViewRef detailView && detailView.ViewDef is LcPlaneDetailViewDef;
        }

        /// <summary>
        /// Called again for a view that is already recorded, this method recollects its elements
        /// rather than adding a second set.
        /// </summary>
        public override void InsertToModelSpace(LcElement ele)
        {
            //筛选出属于该详图范围的自由元素，标记为已显示在详图中的元素
            if (DocData.FindModelFrame(ele) != null)
            {
                return;
            }

            var detailView = ele as LcViewRef;
            // Returning the old elements to freeEles before filtering lets elements still inside
            // the view be captured again in the same pass.
            if (DocData.DetailEles.TryGetValue(detailView, out var oldEles))
            {
                foreach (var old in oldEles)
                {
                    DocData.freeEles.Add(old);
                }
            }
            // The set is built before DetailEles changes, so the update below can swap the old set
            // for this one.
            var eles = DocData.freeEles
                .Where(e => DocData.IsInView(e, detailView))
                .ToHashSet();

            // With no entry the new set is stored. With an entry, each old element first leaves
            // the view, then the old set is cleared and replaced.
            DocData.DetailEles.AddOrUpdate(detailView, (d) => eles, (d, es) => 
            {
                foreach (var e in es)
                {
                    DocData.GetEleProcessor(e)?.OnLeaveModelFrame(d, e);
                }

                es.Clear();

                return eles;
            });

            // Each captured element enters the view and leaves the free pool, so no other detail
            // view can capture it while it stays here.
            foreach (var e in eles)
            {
                DocData.GetEleProcessor(e)?.OnEnterModelFrame(detailView, e);
                DocData.freeEles.Remove(e);
            }
        }

        public override void RemoveFromModelSpace(LcElement ele)
        {
            // Elements released here are not put back into freeEles by this method.
            var detailView =  ele as LcViewRef;

            //从详图中移除
            if (DocData.DetailEles.TryRemove(detailView, out var eles))
            {
                foreach (var e in eles)
                {
                    DocData.GetEleProcessor(e)?.OnLeaveModelFrame(detailView, e);
                }
            }
        }
    }
}
