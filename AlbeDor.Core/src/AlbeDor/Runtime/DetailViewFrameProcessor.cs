/*
 * Forwards frame events from a detail view frame to the elements shown in its detail views. For
 * each frame enter, leave, level insert or level remove event, the processor looks up every detail
 * view that DocData finds for the frame, then the element set recorded for that view in
 * DocData.DetailEles. It hands the same event to each element's own processor, passing the detail
 * view in place of the outer model frame. Frame change events and model-space insert, change and
 * remove events do nothing here.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 详图框架处理器
    /// </summary>
    public sealed class DetailViewFrameProcessor : ElementProcessor
    {
        /// <summary>
        /// Picks only DetailViewFrame elements; the casts in the handlers below rely on this
        /// filter.
        /// </summary>
        public override bool NeedProcess(LcElement ele)
        {
            return ele is DetailViewFrame;
        }

        /// <summary>
        /// The outer modelFrame argument goes unused: each contained element is placed on its
        /// detail view, not on the frame that holds the DetailViewFrame.
        /// </summary>
        public override void OnEnterModelFrame(LcBlockRef modelFrame, LcElement detailViewFrame)
        {
            //显示DetailViewFrame内的详图
            foreach (var detailView in DocData.FindDetailViewsOfDetailViewFrame(detailViewFrame as DetailViewFrame))
            {
                // A detail view with no entry in DetailEles has had no elements collected, so it
                // is skipped.
                if (DocData.DetailEles.TryGetValue(detailView, out var eles))
                {
                    foreach (var e in eles)
                    {
                        // Elements that no processor claims return null from GetEleProcessor and
                        // are passed over.
                        DocData.GetEleProcessor(e)?.OnEnterModelFrame(detailView, e);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors OnEnterModelFrame, so each element that entered with a given detail view leaves
        /// with that same view.
        /// </summary>
        public override void OnLeaveModelFrame(LcBlockRef modelFrame, LcElement detailViewFrame)
        {
            //隐藏DetailViewFrame内的详图
            foreach (var detailView in DocData.FindDetailViewsOfDetailViewFrame(detailViewFrame as DetailViewFrame))
            {
                if (DocData.DetailEles.TryGetValue(detailView, out var eles))
                {
                    foreach (var e in eles)
                    {
                        DocData.GetEleProcessor(e)?.OnLeaveModelFrame(detailView, e);
                    }
                }
            }
        }

        /// <summary>
        /// Changes inside the frame are not passed to the detail view contents.
        /// </summary>
        public override void OnChangeInModelFrame(LcBlockRef modelFrame, LcElement ele)
        {
            //无需实现 不显示DetailViewFrame内的详图
        }

        /// <summary>
        /// Same walk as OnEnterModelFrame, but it also passes the level so that level-specific
        /// models are built on the detail view.
        /// </summary>
        public override void OnInsertLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement detailViewFrame)
        {
            //显示DetailViewFrame内的详图
            foreach (var detailView in DocData.FindDetailViewsOfDetailViewFrame(detailViewFrame as DetailViewFrame))
            {
                if (DocData.DetailEles.TryGetValue(detailView, out var eles))
                {
                    foreach (var e in eles)
                    {
                        DocData.GetEleProcessor(e)?.OnInsertLevelModelFrame(level, detailView, e);
                    }
                }
            }
        }

        /// <summary>
        /// Undoes OnInsertLevelModelFrame for the same level, detail view and element triples.
        /// </summary>
        public override void OnRemoveLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement detailViewFrame)
        {
            //隐藏DetailViewFrame内的详图
            foreach (var detailView in DocData.FindDetailViewsOfDetailViewFrame(detailViewFrame as DetailViewFrame))
            {
                if (DocData.DetailEles.TryGetValue(detailView, out var eles))
                {
                    foreach (var e in eles)
                    {
                        DocData.GetEleProcessor(e)?.OnRemoveLevelModelFrame(level, detailView, e);
                    }
                }
            }
        }

        /// <summary>
        /// A frame placed straight in model space shows no detail view contents.
        /// </summary>
        public override void InsertToModelSpace(LcElement ele)
        {
            //无需实现 不显示DetailViewFrame内的详图
        }

        public override void RemoveFromModelSpace(LcElement ele)
        {
        }
        public override void ChangeInModelSpace(LcElement ele)
        {
        }
    }
}
