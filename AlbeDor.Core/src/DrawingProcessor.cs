/*
 * Keeps drawing frames (LcDrawing) in the document's model data in step with the free elements
 * they enclose. On insert, a drawing is registered in DocData.drawings and takes over every free
 * element that DocData.IsInDrawing places inside it. On removal its members go back to
 * DocData.freeEles, and on change membership is recomputed in both directions. Each element
 * transfer follows one order: its processor hears OnLeaveModelFrame for the old frame, the
 * collections are updated, then OnEnterModelFrame for the new one, where null means free space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    class DrawingProcessor : ElementProcessor
    {
        /// <summary>
        /// Claims only LcDrawing elements, so other element types are left to other processors.
        /// </summary>
        public override bool NeedProcess(LcElement ele)
        {
            return ele is LcDrawing;
        }

        public override void InsertToModelSpace(LcElement ele)
        {
            // A drawing that already lies inside a model frame is first reported as leaving that
            // frame and then rejected by the exception, so it is never added to drawings.
            LcBlockRef modelFrame = DocData.FindModelFrame(ele);
            if (modelFrame != null)
            {
                DocData.LeaveModelFrame(modelFrame, ele, this);
                throw new Exception("图框不可以放在其他模型框中");
            }

            var drawing = ele as LcDrawing;
            DocData.drawings.Add(drawing);
            // Members from any earlier insertion are dropped, so membership is rebuilt only from
            // the current free elements.
            drawing.Elements.Clear();
            // 将模型空间内部被激活的图元加入该图框中，供移动图框时同步移动
            foreach (var _ele in DocData.freeEles.Where(e => DocData.IsInDrawing(e, drawing)).ToArray())  // DrawingProcessor.OnCanCelLinkObj会在遍历过程中修改集合
            {
                // The old frame is null because the element comes from freeEles.
                DocData.GetEleProcessor(_ele).OnLeaveModelFrame(null, _ele);
                drawing.Elements.Add(_ele.Id, _ele);
                DocData.GetEleProcessor(_ele)?.OnEnterModelFrame(drawing, _ele);
                // Removing it from freeEles keeps each element either free or in one drawing, not
                // both.
                DocData.freeEles.Remove(_ele);
            }
        }

        public override void RemoveFromModelSpace(LcElement ele)
        {
            var drawing = ele as LcDrawing;
            // Removing a drawing that is not registered does nothing.
            if (DocData.drawings.Contains(drawing))
            {
                // The entries are copied first because the loop removes from drawing.Elements.
                var kvs = drawing.Elements.ToArray();
                foreach(var kv in kvs)
                {
                    var _ele = kv.Value;
                    DocData.GetEleProcessor(_ele).OnLeaveModelFrame(drawing, _ele);
                    drawing.Elements.Remove(_ele.Id);
                    DocData.GetEleProcessor(_ele)?.OnEnterModelFrame(null, _ele);
                    DocData.freeEles.Add(_ele);
                }
                DocData.drawings.Remove(drawing);
            }
        }
        public override void ChangeInModelSpace(LcElement ele)
        {
            var drawing = ele as LcDrawing;
            // Both sets are taken before either loop runs. For example, if the drawing moves so
            // that member A falls outside and free element B falls inside, A goes to freeEles and
            // B moves into Elements, and A is not re-examined by the second loop.
            var leaveModelframeEles = drawing.Elements.Where(i => !DocData.IsInDrawing(i.Value, drawing)).ToArray();
            var computeModelFrameEles = DocData.freeEles.Where(e => DocData.IsInDrawing(e, drawing)).ToArray();
            // drawing 移动过后，从相交的模型框中脱离出来
            foreach (var _ele in leaveModelframeEles)
            {
                var leaveEle = _ele.Value;
                DocData.GetEleProcessor(leaveEle).OnLeaveModelFrame(drawing, leaveEle);
                drawing.Elements.Remove(leaveEle.Id);
                DocData.GetEleProcessor(leaveEle)?.OnEnterModelFrame(null, leaveEle);
                DocData.freeEles.Add(leaveEle);
            }
            // drawing 移动过后，加入到相交的模型框
            foreach (var _ele in computeModelFrameEles)
            {
                DocData.GetEleProcessor(_ele).OnLeaveModelFrame(null, _ele);
                drawing.Elements.Add(_ele.Id, _ele);
                DocData.GetEleProcessor(_ele)?.OnEnterModelFrame(drawing, _ele);
                DocData.freeEles.Remove(_ele);
            }
        }
    }
}
