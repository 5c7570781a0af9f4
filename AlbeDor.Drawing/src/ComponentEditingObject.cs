/*
 * Checks whether the elements being edited can form one continuous chain and puts them into chain
 * order. On leaving the edit, CheckExit accepts a single element of any kind. Two or more elements
 * are accepted only if they are lines, arcs or open polylines that Sort can link end to end. Sort
 * builds a graph in which endpoints are nodes and elements are edges. It finds a path that uses
 * every element once and reverses elements so each one runs along the path. The elements in the
 * edit are then replaced by that ordered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// A viewport edit object whose exit check accepts only a single element or a connected open
    /// chain.
    /// </summary>
    public class ComponentEditingObject : ViewportEditingObject
    {
        public ComponentEditingObject(ViewportRuntime vportRt, LcObject host) : base(vportRt, host)
        {
        }
        /// <summary>
        /// After the base activation, chooses which element set the viewport shows as inactive,
        /// depending on the enclosing edit object.
        /// </summary>
        public override void Active()
        {
            base.Active();
            //掌控编辑对象的活动性
            //如果父辈也是编辑对象
            if (ParentEditObj != null)
            {
                var pObj = ParentEditObj;
                // When the parent is reference-editing, the whole model space is dimmed. When it
                // is block-editing, only the parent's own set is dimmed. For any other parent
                // status the inactive set is left as it was.
                if (pObj.EditStatus == ViewportEditStatus.RefEditing)
                    VportRt.DeactiveElementSet = Document.ModelSpace;
                else if (pObj.EditStatus == ViewportEditStatus.BEditing)
                    VportRt.DeactiveElementSet = pObj;
            }
            else
            {
                //没有父辈编辑对象
                VportRt.DeactiveElementSet = Document.ModelSpace;
            }
        }
        public override void Deactive()
        {
            base.Deactive();
        }

        /// <summary>
        /// Drops the host and parent links, re-initialises with no document and removes all held
        /// elements, so the object keeps no references after disposal.
        /// </summary>
        public override void Dispose()
        {
            Host = null;
            ParentEditObj = null;
            Initilize(null);
            this.Clear();
        }

        /// <summary>
        /// Returns false for an empty edit. It also returns false for a mix with an unsupported
        /// kind, a closed polyline, or pieces that do not form one chain. On success with several
        /// elements, the held elements are reordered as a side effect. msg is always set to null.
        /// </summary>
        public override bool CheckExit(out string msg)
        {
            bool ok = true;
            if (Elements.Count > 0)
            {
                //拉线编辑块
                if (Elements.Count == 1)
                {
                    ok = true;
                }
                else
                {
                    // Every element is checked, so one unsupported or closed element is enough to
                    // reject the set.
                    foreach (var ele in Elements)
                    {
                        if (!(ele is LcLine || ele is LcArc || ele is LcPolyLine))
                        {
                            ok = false;
                        }
                        // A closed polyline starts and ends at the same point, so it cannot be one
                        // link in an open chain.
                        if (ele is LcPolyLine plyLine && plyLine.IsClosed)
                        {
                            ok = false;
                        }
                    }
                    if (!ok)
                    {
                        msg = null;
                        return false;
                    }
                    (bool, List<LcElement>) ret = Sort(Elements.ToList());
                    var canSort = ret.Item1;
                    var sortResult = ret.Item2;
                    // The elements are reordered only when the sort found a chain using every
                    // element, and they are already turned to run along it.
                    if (canSort)
                    {
                        //修改顺序
                        this.Clear();
                        this.InsertElements(sortResult);
                        ok = true;
                    }
                    else
                    {
                        ok = false;
                    }
                }
            }
            else
            {
                // An edit with no elements cannot be exited as a chain.
                ok = false;
            }
            msg = null;
            return ok;
        }

        /// <summary>
        /// Accepting or discarding changes does nothing here; the element order is already written
        /// by CheckExit.
        /// </summary>
        public override void AcceptChange()
        {

        }

        public override void DiscardChange()
        {

        }

        //按照首位顺序排列,返回是否可完成排序和排序的集合
        protected (bool, List<LcElement>) Sort(List<LcElement> elements)
        {
            // 计算图中的度数
            Dictionary<Vector2, List<LcElement>> graph = BuildGraph(elements);
            // Nodes touched by an odd number of element ends are the only places a chain can start
            // or end. Zero such nodes means a closed loop; exactly two means an open chain.
            List<Vector2> vectors = graph.Where(kvp => kvp.Value.Count % 2 != 0).Select(kvp => kvp.Key).ToList();
            // With any other count no single path can use every element once, so the search is
            // skipped.
            if (vectors.Count != 0 && vectors.Count != 2)
            {
                // The null list is never read, because CheckExit rejects a failed sort before
                // using the list.
                return (false, null);
            }

            // 找到一个起始点
            Vector2 start = vectors.Count == 2 ? vectors[0] : graph.Keys.First();

            // If the stack runs out without a full path, result stays empty, so nothing is
            // inverted and the count check below reports failure.
            List<LcElement> result = new List<LcElement>();

            // 使用栈保存路径
            Stack<(Vector2, List<LcElement>)> stack = new Stack<(Vector2, List<LcElement>)>();
            // Each stack entry is a point reached together with the elements used to reach it.
            // Each branch gets its own copy of the list, so backtracking needs no undo.
            stack.Push((start, new List<LcElement>()));

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var currentPoint = current.Item1;
                var currentElements = current.Item2;

                // The first popped path that holds as many elements as the input is taken as the
                // answer.
                if (currentElements.Count == elements.Count)
                {
                    // 所有图形已经用过，找到答案
                    result = currentElements;
                    break;
                }

                // 遍历与当前点连接的图形
                // Each element not yet on this path is pushed as its own continuation, last listed
                // first, so the first listed is tried first and a dead end falls back to the next.
                foreach (var element in Enumerable.Reverse(graph[currentPoint]))
                {
                    // The current path is searched for the element, so an element is never used
                    // twice in one chain.
                    if (!currentElements.Contains(element))
                    {
                        // Because the element was found under currentPoint in the graph, one of
                        // its ends matches it and the result is the other end.
                        Vector2 nextPoint = GetOppositeEndPoint(currentPoint, element);
                        if (nextPoint != null)
                        {
                            List<LcElement> newPath = new List<LcElement>(currentElements) { element };
                            stack.Push((nextPoint, newPath));
                        }
                    }
                }
            }
            // Only a complete chain is turned: each element is reversed so that its start lies on
            // the point it shares with the one before, which keeps every element running in the
            // direction of travel.
            Vector2 point = start;
            foreach (var element in result)
            {
                // Example: with A from P to Q and B from R to Q, the path starts at P and A
                // already begins at P, so it is kept. The point then moves to Q. B begins at R,
                // not Q, so B is inverted to run from Q to R.
                if (!point.Equals(LcPolyLine.GetStart((element as LcCurve2d).Curve)))
                {
                    Invert(element);
                }
                // The end reached after this element becomes the point the next element must start
                // from.
                point = GetOppositeEndPoint(point, element);
            }
            // Returns true only if every input element is in the ordered list.
            return (result.Count == elements.Count, result);
        }

        /// <summary>
        /// Each element is listed under both its end points. Elements meeting at a point are
        /// grouped because the dictionary treats their end points as one key.
        /// </summary>
        private Dictionary<Vector2, List<LcElement>> BuildGraph(List<LcElement> elements)
        {
            Dictionary<Vector2, List<LcElement>> graph = new Dictionary<Vector2, List<LcElement>>();
            foreach (var element in elements)
            {
                var points = GetEndPoints(element);
                var start = points.Item1;
                var end = points.Item2;
                AddToGraph(graph, start, element);
                AddToGraph(graph, end, element);
            }
            return graph;
        }

        /// <summary>
        /// Returns an element's first and last point in its current direction.
        /// </summary>
        private (Vector2, Vector2) GetEndPoints(LcElement element)
        {
            switch (element)
            {
                case LcLine line:
                    return (line.Start, line.End);
                case LcArc arc:
                    return (arc.Startp, arc.Endp);
                case LcPolyLine polyline:
                    return (LcPolyLine.GetStart(polyline.Curve), LcPolyLine.GetEnd(polyline.Curve));
                default:
                    // Elements other than lines, arcs and polylines throw. CheckExit filters those
                    // out before sorting.
                    throw new ArgumentException("不支持的图形类型");
            }
        }

        /// <summary>
        /// Returns the end of the element that is not the given point, or null if the point matches
        /// neither end.
        /// </summary>
        private Vector2 GetOppositeEndPoint(Vector2 point, LcElement element)
        {
            var points = GetEndPoints(element);
            var start = points.Item1;
            var end = points.Item2;
            if (start.Equals(point))
            {
                return end;
            }
            else if (end.Equals(point))
            {
                return start;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the list for a point the first time it is seen, then appends the element.
        /// </summary>
        private void AddToGraph(Dictionary<Vector2, List<LcElement>> graph, Vector2 point, LcElement element)
        {
            if (!graph.ContainsKey(point))
            {
                graph[point] = new List<LcElement>();
            }
            graph[point].Add(element);
        }

        /// <summary>
        /// Reverses an element's direction in place so its old end becomes its start.
        /// </summary>
        private void Invert(LcElement element)
        {
            switch (element)
            {
                case LcLine line:
                    Vector2 lstp = line.Start;
                    line.Start = line.End;
                    line.End = lstp;
                    break;
                case LcArc arc:
                    // An arc is given a new curve whose ends and angles are swapped and whose
                    // winding is flipped. Together these describe the same arc traced the other
                    // way.
                    Arc2d arc2d = new Arc2d();
                    arc2d.Startp = arc.Endp;
                    arc2d.Endp = arc.Startp;
                    arc2d.StartAngle = arc.EndAngle;
                    arc2d.EndAngle = arc.StartAngle;
                    arc2d.Center = arc.Center;
                    arc2d.Radius = arc.Radius;
                    arc2d.IsClockwise = !arc.Arc.IsClockwise;
                    arc.Curve = arc2d;
                    break;
                case LcPolyLine polyline:
                    // Reversing the segment order alone is not enough for a polyline, so each
                    // segment is then flipped in the loop below.
                    polyline.PolyLine.Curve2ds.Reverse();
                    // Lines swap their ends. Arcs swap ends and angles and flip their winding, the
                    // same as a standalone arc.
                    foreach (var curve in polyline.PolyLine.Curve2ds)
                    {
                        switch (curve)
                        {
                            case Line2d line:
                                Vector2 lineStp = line.Start;
                                line.Start = line.End;
                                line.End = lineStp;
                                break;
                            case Arc2d arc:
                                Vector2 stp = arc.Startp;
                                arc.Startp = arc.Endp;
                                arc.Endp = stp;
                                double t = arc.StartAngle;
                                arc.StartAngle = arc.EndAngle;
                                arc.EndAngle = t;
                                arc.IsClockwise = !arc.IsClockwise;
                                break;
                        }
                    }
                    break;
            }
        }
    }
}
