/*
 * Finds the point a drawing cursor should snap to in a 2D viewport and draws the markers for it.
 * MouseHover and MouseMove each cancel their previous background task and start a new one. Both
 * tasks gather visible elements in a box around the cursor through GetBoxSnapElement, collect
 * candidates from SnapInteraction and from each element's ElementAction.SnapPoint, and keep the
 * candidate nearest the cursor. The hover task keeps a list of endpoint and midpoint reference
 * points, HoverSnapPoints, which the move task reads in SnapSubLine to offer extension and
 * perpendicular guides when no object snap is found. The move task stores its outcome in Current
 * for DrawSnapPoint to render, and HoverSnapPoints is guarded by the static syncObj lock because
 * worker tasks and drawing methods both use it.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThreeJs4Net;
using Box2 = AlbeDor.MathLib.Box2;
using Constants = AlbeDor.Runtime.Constants;
using Matrix3 = AlbeDor.MathLib.Matrix3;
using Matrix4 = AlbeDor.MathLib.Matrix4;
using Vector2 = AlbeDor.MathLib.Vector2;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// One instance serves one viewport; every snap query reads geometry, the cursor scale and the
    /// screen-to-world scale through vportRt.
    /// </summary>
    public class SnapRuntime
    {
        /// <summary>
        /// Viewport whose elements, cursor and canvas scale feed every query; when it is null,
        /// MouseHover and MouseMove return without doing anything.
        /// </summary>
        private ViewportRuntime vportRt;
        /// <summary>
        /// Hover task and its cancellation source. MouseHover replaces both, and DoHoverTask polls
        /// the source field on each element, so it reads whichever source is current at that
        /// moment.
        /// </summary>
        private Task houverTask;
        private System.Threading.CancellationTokenSource houverTaskCTS;
        /// <summary>
        /// Move task and its source. DoMoveTask receives its own source and clears these fields at
        /// its end only if they still hold that same source.
        /// </summary>
        private Task moveTask;
        private System.Threading.CancellationTokenSource moveTaskCTS;
        private Dictionary<SnapPointType, bool> snapOnOff;
        /// <summary>
        /// Latest result of the move task, written from the worker and read by DrawSnapPoint; it
        /// keeps its old value when a task is cancelled before choosing a result.
        /// </summary>
        public SnapResult Current { get; set; }

        /// <summary>
        /// Endpoint and midpoint reference points collected while hovering; hovering the same
        /// non-temporary point again removes it. Every access to this list shown here holds
        /// syncObj.
        /// </summary>
        public List<SnapPointResult> HoverSnapPoints { get; } = new List<SnapPointResult>();
        /// <summary>
        /// Reference curves drawn by DrawSnapRefCurves, where only Line2d entries are drawn.
        /// </summary>
        public List<Curve2d> RefCurves { get; } = new List<Curve2d>();


        /// <summary>
        /// Points already placed in the current operation. MouseMove replaces the list, and its
        /// last entry is the anchor for orthogonal clamping and for the parallel-line guide.
        /// </summary>
        public List<Vector2> PrePoints = new List<Vector2>();
        /// <summary>
        /// Static, so the lock is shared by all instances, including the one reached through
        /// vportRt.SnapRt in the draw methods.
        /// </summary>
        public static object syncObj = new object();

        public SnapRuntime(ViewportRuntime vportRt)
        {
            this.vportRt = vportRt;
        }

        /// <summary>
        /// Restarts the hover search for a new mouse position; only the latest call's task stays
        /// referenced.
        /// </summary>
        public void MouseHover(Vector2 mousePoint)
        {
            if (vportRt == null) return;
            // Cancellation only sets the old source's flag. The old task keeps running until it
            // next polls the field, and it is not awaited.
            if (houverTask != null)
            {
                if (houverTaskCTS != null)
                    houverTaskCTS.Cancel();
                houverTask = null;
                houverTaskCTS = null;
            }
            houverTaskCTS = new System.Threading.CancellationTokenSource();
            // The point reaches DoHoverTask as the task state object; because the token is passed
            // in, the task never starts if it is cancelled before Start.
            houverTask = new Task(DoHoverTask, mousePoint, houverTaskCTS.Token);
            houverTask.Start();
        }

        public void MouseMove(Vector2 mousePoint, List<Vector2> prePoints)
        {
            if (vportRt == null) return;
            if (moveTask != null)
            {
                if (moveTaskCTS != null)
                    moveTaskCTS.Cancel();
                moveTask = null;
                moveTaskCTS = null;
            }
            moveTaskCTS = new System.Threading.CancellationTokenSource();

            // Stored so the worker and DrawParallelLine see the caller's list; the reference is
            // shared with the caller, and no new list is made.
            PrePoints = prePoints;
            
            // Applies only while orthogonal mode is on and a grip is being dragged. The mouse
            // point is changed in place, so the caller's vector changes too, since Vector2 here is
            // a reference type that is compared with null.
            if(ViewportRuntime.IsOrthogonality&& vportRt.CheckStatus( ViewportStatus.DragGrip))
            {
                if(prePoints.LastOrDefault()==null) return;
                var ao = Vector2.GetAngle(prePoints.LastOrDefault(), mousePoint);
                var angleo = ao * 180 / Math.PI;
                // The angle from the last pre-point, converted from radians to degrees, falls into
                // sectors: 0–45, 135–225 and 315–360 lock Y to the pre-point (horizontal), while
                // 45–135 and 225–315 lock X (vertical). For example, 30 degrees keeps X and sets Y
                // to the pre-point's Y. Angles below 0, or at 360 and above, match no branch and
                // leave the point unchanged.
                if (angleo >= 0 && angleo <= 45)
                {
                        mousePoint.Y = prePoints.LastOrDefault().Y;
                   }else if(angleo > 45 && angleo <= 135)
                {
                        mousePoint.X = prePoints.LastOrDefault().X;
                    }
                else if(angleo > 135 && angleo <= 225)
                {
                        mousePoint.Y = prePoints.LastOrDefault().Y;
                    }
                else if(angleo > 225 && angleo <= 315)
                {
                        mousePoint.X = prePoints.LastOrDefault().X;
                    }else if(angleo > 315 && angleo < 360)
                    {
                       mousePoint.Y = prePoints.LastOrDefault().Y;
                    }
            }
            // The task reads PointerMovedWorldPosition when it runs instead of using the clamped
            // local mousePoint, and it carries the token source created above.
            var cts = moveTaskCTS;
            moveTask = new Task(() => { DoMoveTask(vportRt.PointerMovedWorldPosition, cts); });
            moveTask.Start();
        }

        /// <summary>
        /// Returns each visible, renderable element found in the box with the matrix that brings
        /// its curves into the common space. The tasks invert that matrix to put the mouse into
        /// element space, and SnapInteraction applies it to the curves.
        /// </summary>
        public Dictionary<LcElement, Matrix3> GetBoxSnapElement(Box2 bbox)
        {
            var doc = vportRt;
            var result = new Dictionary<LcElement, Matrix3>();

            // Spatial index hits from the active set, plus the deactive set when there is one. An
            // element present in both lists is expanded twice, but each child is added only once.
            var elements = doc.ActiveElementSet.SpatialIndex.Search(bbox);
            if(doc.DeactiveElementSet!=null)
              elements.AddRange(doc.DeactiveElementSet.SpatialIndex.Search(bbox));
            foreach (var item in elements.Where(e => (e as LcElement).GetVisible() && (e as LcElement).Renderable))
            {
                // Each hit expands into the child elements that intersect the box, each with its
                // own matrix; visibility and renderability are checked again at child level.
                var dic = (item as LcElement).GetChildElementsBybox(bbox);
                foreach (var item1 in dic)
                {
                    // The first matrix seen for a child wins, and later duplicates are ignored.
                    if (!result.ContainsKey(item1.Key) && item1.Key.GetVisible()&& item1.Key.Renderable)
                        result.Add(item1.Key, item1.Value);
                }
            }
            return result;
        } 
        /// <summary>
        /// Runs on a worker for each hover. It finds the nearest snap candidate and records it in
        /// HoverSnapPoints only when it is an endpoint or a midpoint, toggling an existing entry
        /// off.
        /// </summary>
        private void DoHoverTask(object point)
        {
            Vector2 mousePoint = (Vector2)point;
            // The search box side grows with the cursor scale but is capped: a scale of 12 gives
            // 480, while any scale above 30 gives 30 * 40 = 1200.
            var scale = vportRt.cursor.scale.X > 30 ? 30 : vportRt.cursor.scale.X;
            var range = scale * 40;
            Box2 bbox = new Box2(null, null).SetFromCenterAndSize(mousePoint, new Vector2(range, range));
            var lcElements = GetBoxSnapElement(bbox);
            // The snap tolerance is a screen distance converted into world units, so it stays the
            // same size on screen at every zoom.
            var maxDistance = SnapSettings.MaxDistance * vportRt.Canvas2d.ScrToWcsScale;

            Dictionary<SnapPointResult, (SnapPointType Type, Vector2 Point)> snapPointResults = new Dictionary<SnapPointResult, (SnapPointType Type, Vector2 Point)>();
            // Intersections between curves are computed first across all elements, because a
            // single element's SnapPoint only sees its own geometry.
            SnapPointResult si = SnapInteraction(lcElements, mousePoint, maxDistance);
            if (si != null)
            {
                snapPointResults.Add(si, (si.Type, si.Point));
            }
            foreach (var item in lcElements)
            {

                // Stops asking further elements once cancelled, but still ranks whatever was
                // already collected.
                if (houverTaskCTS != null && houverTaskCTS.IsCancellationRequested) break;
                var action = item.Key.RtAction as ElementAction;

                // The mouse goes into element space through the inverse matrix, the forward matrix
                // is passed as the last argument, and true marks this as a hover query. Results
                // are then compared with the world-space mouse point.
                var refPoint = action.SetViewport(vportRt).SnapPoint(this, item.Key, item.Value.Clone().Invert().MultiplyPoint(mousePoint), maxDistance, true, item.Value);

                if (refPoint != null)
                {
                    snapPointResults.Add(refPoint, (refPoint.Type, refPoint.Point));
                }

            }
            // Candidates are regrouped by point so the closest can be picked; the winning entry is
            // then looked up again by both type and point.
            CustomDictionary<Vector2, SnapPointType> points = new CustomDictionary<Vector2, SnapPointType>();
            foreach (var item in snapPointResults)
            {
                points.Add(item.Value.Point, item.Value.Type);
            }


            SnapPointResult currentResult = null;
            if (points.Count > 0)
            {
                // Sorts by world distance to the mouse; for example, candidates 3 and 5 units away
                // leave the 3-unit one first.
                var orderlist = points.OrderBy(r => r.Key.DistanceTo(mousePoint));
                var finallyResult = (orderlist.First().Value, orderlist.First().Key);
                
                currentResult = snapPointResults.FirstOrDefault(r => r.Value.Type== finallyResult.Item1&&r.Value.Point== finallyResult.Item2).Key;

            }
            if (currentResult != null)
            {
                // Only endpoints and midpoints become reference points. For other types the method
                // returns here without clearing houverTask and houverTaskCTS, and the next
                // MouseHover cancels and replaces them.
                if(currentResult.Type != SnapPointType.Midpoint && currentResult.Type != SnapPointType.Endpoint)
                    return;
                lock (syncObj)
                {
                // A stored entry matches only with both the same point and the same type.
                var temp = HoverSnapPoints.FirstOrDefault(item => item.Point == currentResult.Point&&item.Type==currentResult.Type);
                if (temp != null)
                {
                    // Hovering a stored non-temporary point again removes it, so repeated hovers
                    // toggle the marker; a temporary entry instead gathers the new reference
                    // curves.
                    if (!temp.IsTemp) HoverSnapPoints.Remove(temp);
                    else
                    {
                        temp.Curves.AddRange(currentResult.Curves);
                    }
                }
                else
                {
                    // New entries are a fresh non-temporary SnapPointResult with the result's
                    // curves appended, not the result object itself.
                    temp = new SnapPointResult();
                    temp.IsTemp = false;
                    temp.Type = currentResult.Type;
                    temp.Point = currentResult.Point;
                    temp.Element = currentResult.Element;
                    temp.Curves.AddRange(currentResult.Curves);
                    HoverSnapPoints.Add(temp);
                }
                }
            }
            // Reached only when no candidate was found or an endpoint or midpoint was recorded.
            houverTask = null;
            houverTaskCTS = null;
        }

        /// <summary>
        /// Works like DoHoverTask but decides the final snap. It drops Nearest candidates whenever
        /// any other kind exists, stores the outcome in Current, and falls back to orthogonal
        /// clamping and then SnapSubLine when nothing snapped. It receives its own cancellation
        /// source, so a newer MouseMove does not change what it polls.
        /// </summary>
        private void DoMoveTask(Vector2 mousePoint, System.Threading.CancellationTokenSource cts)
        {
            var scale = vportRt.cursor.scale.X > 30 ? 30 : vportRt.cursor.scale.X;
            var range = scale * 40;
            Box2 bbox = new Box2(null, null).SetFromCenterAndSize(mousePoint, new Vector2(range, range));

            var lcElements = GetBoxSnapElement(bbox);

            // MousePoint keeps the position the search started from, even if the fallback below
            // moves the snap point.
            SnapResult currentResult = new SnapResult();
            currentResult.MousePoint = mousePoint;

            var maxDistance = SnapSettings.MaxDistance * vportRt.Canvas2d.ScrToWcsScale;

            Dictionary<SnapPointResult, (SnapPointType Type, Vector2 Point)> snapPointResults = new Dictionary<SnapPointResult, (SnapPointType Type, Vector2 Point)>();
            SnapPointResult si = SnapInteraction(lcElements, mousePoint, maxDistance);
            if (si != null)
            {
                snapPointResults.Add(si, (si.Type, si.Point));
            }
            foreach (var item in lcElements)
            {
                if (cts != null && cts.IsCancellationRequested) break;
                var action = item.Key.RtAction as ElementAction;
                
                item.Value.Clone().Invert().GetScaleAndAngle(out Vector2 scale1, out double angle);
                // false marks this as a move query rather than a hover query.
                var refPoint = action.SetViewport(vportRt).SnapPoint(this, item.Key, item.Value.Clone().Invert().MultiplyPoint(mousePoint), maxDistance, false, item.Value);
                if (refPoint != null)
                {
                    snapPointResults.Add(refPoint, (refPoint.Type, refPoint.Point));
                }

            }
            
            CustomDictionary<Vector2, SnapPointType> points = new CustomDictionary<Vector2, SnapPointType>();
            foreach (var item in snapPointResults)
            {
                points.Add(item.Value.Point, item.Value.Type);
            }

            // A cancelled task returns here before touching Current, leaving Current and the task
            // fields to the newer call.
            if (cts != null && cts.IsCancellationRequested) return;
            // A Nearest hit always loses to any other type, even a farther one: with an endpoint 4
            // units away and a nearest point 1 unit away, only the endpoint remains.
            if (points.Where(r=>r.Value!=SnapPointType.Nearest).Count() > 0)
            {
                foreach (var item in points.Where(r => r.Value == SnapPointType.Nearest).ToList())
                {
                    points.Remove(item.Key);
                }
            }

            if (points.Count > 0)
            {
                var orderlist = points.OrderBy(r => r.Key.DistanceTo(mousePoint));
                var finallyResult = (orderlist.First().Value, orderlist.First().Key);
                // Recovers the full result, with its curves, for the winning type and point.
                var finallyRefPoint = snapPointResults.FirstOrDefault(r => r.Value.Type == finallyResult.Item1 && r.Value.Point == finallyResult.Item2);

                currentResult.SetSnap(finallyRefPoint.Key);
            }
                

            // A non-null SnapPoint after SetSnap counts as an object snap; otherwise the fallbacks
            // below run.
            if (currentResult.SnapPoint != null)
            {
                currentResult.HasSnaped = true;
                Current = currentResult;
            }
            else
            {
                currentResult.HasSnaped = false;

                if (ViewportRuntime.IsOrthogonality)
                {

                    // With orthogonal mode on and any non-null placed point, the mouse is clamped
                    // to the horizontal or vertical through the last pre-point. This alone counts
                    // as snapped, even if SnapSubLine then finds nothing.
                    if (PrePoints.Any(p=>p!=null))
                    {
                        currentResult.HasSnaped = true;
                        Vector2 prePoint = PrePoints.LastOrDefault().Clone();
                        mousePoint = SnapOnceOrtho(mousePoint, prePoint);
                    }
                }

                // Extension and perpendicular guides from hover points are tried on the possibly
                // clamped point. A hit replaces the result; otherwise the clamped or raw mouse
                // point is used as it is.
                var sresult = SnapSubLine(mousePoint, maxDistance);
                if (sresult != null)
                {
                    currentResult.SetSnap(sresult);
                    Current = currentResult;
                }
                else
                {
                    currentResult.SnapPoint = mousePoint;
                    Current = currentResult;
                }
            }


            // Clears the fields only if no newer MouseMove has replaced them, so a newer task
            // stays reachable for the next call to cancel.
            if (moveTaskCTS == cts)
            {
                moveTask = null;
                moveTaskCTS = null;
            }
        }

        /// <summary>
        /// Returns the hover reference points tied to an element, either directly through Element
        /// or through the Tag of one of their curves. The break stops a point being added once per
        /// matching curve, and an empty list means there are none.
        /// </summary>
        public List<SnapPointResult> GetRefPoints(LcElement element)
        {
            List<SnapPointResult> refPoints = new List<SnapPointResult>();
            // Matches are gathered into a new list under the lock, so callers can iterate the
            // result while the tasks keep editing HoverSnapPoints.
            lock (syncObj)
            foreach (var item in HoverSnapPoints)
            {
                if (element == item.Element)
                {
                    refPoints.Add(item);
                }
                else
                {
                    foreach (var item1 in item.Curves)
                    {
                        if (item1.Curve?.Tag == element)
                        { refPoints.Add(item); break; }
                    }
                }
            }
            return refPoints;
        }

        /// <summary>
        /// Snaps to the vertical or horizontal through prePoint when the mouse is within tolerance
        /// of it. The result holds the foot of the perpendicular and one ShortCutPoint reference
        /// curve from prePoint to that foot, with Type left at its default. Returns null for a null
        /// prePoint, when no line is close enough, or when ShortCutPoint snapping is off.
        /// </summary>
        public SnapPointResult SnapHorzVert(Vector2 prePoint, Vector2 mousePoint)
        {
            if (prePoint == null) return null;

            // Four long segments start at prePoint: two vertical (positive and negative Y) and two
            // horizontal (negative and positive X).
            Line2d left = new Line2d(prePoint, new Vector2(prePoint.X, prePoint.Y + 5000000));
            Line2d leftDown = new Line2d(prePoint, new Vector2(prePoint.X, prePoint.Y - 5000000));
            Line2d up = new Line2d(prePoint, new Vector2(prePoint.X - 5000000, prePoint.Y));
            Line2d down = new Line2d(prePoint, new Vector2(prePoint.X + 5000000, prePoint.Y));

            var maxDistance = SnapSettings.MaxDistance * vportRt.Canvas2d.ScrToWcsScale;

            MathEx.PointToLineDistance(left.Start, left.End, mousePoint, out Vector2 point, out double distance);
            Vector2 point1 = null;
            // The segments are checked in order and the first match wins; each test also requires
            // the mouse to lie on that segment's side of prePoint. Example: prePoint (0,0), mouse
            // (0.5,100) and tolerance 1 give distance 0.5 to the upward vertical with Y above 0,
            // so the foot (0,100) is taken.
            if (Math.Abs(distance) < maxDistance && leftDown.Start.Y < mousePoint.Y)
            {
                point1 = point;
            }
            else
            {
                MathEx.PointToLineDistance(leftDown.Start, leftDown.End, mousePoint, out point, out distance);
                if (Math.Abs(distance) < maxDistance && leftDown.Start.Y > mousePoint.Y)
                {
                    point1 = point;
                }
                else
                {
                    MathEx.PointToLineDistance(up.Start, up.End, mousePoint, out point, out distance);
                    if (Math.Abs(distance) < maxDistance && up.Start.X > mousePoint.X)
                    {
                        point1 = point;
                    }
                    else
                    {
                        MathEx.PointToLineDistance(down.Start, down.End, mousePoint, out point, out distance);
                        if (Math.Abs(distance) < maxDistance && down.Start.X < mousePoint.X)
                        {
                            point1 = point;
                        }
                    }
                }
            }
            // Also clears the move task fields; a DoMoveTask still running then no longer matches
            // them at its end and leaves them alone.
            moveTask = null;
            moveTaskCTS = null;

            var Snap = SnapSettings.Current;
            if (point1 != null && Snap.PointType.Has(SnapPointType.ShortCutPoint))
            {
                SnapPointResult result = new SnapPointResult() { Point = point1 };
                SnapRefCurve snapRefCurve = new SnapRefCurve(SnapPointType.ShortCutPoint, new Line2d(prePoint, point1));

                result.Curves.Add(snapRefCurve);
                return result;
            }
            return null;

        }

        /// <summary>
        /// Finds curve intersections among all elements in the search box and returns one near the
        /// mouse as an Intersection result. Returns null when object or intersection snapping is
        /// off, or when no intersection lies within maxDistance.
        /// </summary>
        private SnapPointResult SnapInteraction(Dictionary<LcElement, Matrix3> lcElements, Vector2 point, double maxDistance)
        {
            SnapPointResult result = new SnapPointResult();

            var Snap = SnapSettings.Current;
            if (Snap.ObjectOn && Snap.PointType.Has(SnapPointType.Intersection))
            {
                List<Vector2> intersection = new List<Vector2>();
                List<Curve2d> curves = new List<Curve2d>();
                foreach (var element in lcElements)
                {
                    // Each curve is transformed by its element's matrix, so curves from different
                    // elements are intersected in one coordinate space.
                    element.Key.GetCurves().ForEach(curve => curves.Add(curve.Clone().ApplyMatrix(element.Value)));
                }

                // Pairs include i == j, so each curve is also intersected with itself. With fewer
                // than two curves the outer loop does not run and null is returned.
                for (int i = 0; i < curves.Count - 1; i++)
                {
                    for (int j = i; j < curves.Count; j++)
                    {
                        var intersect1 = Intersect2d.CurveWithCurve(curves[i], curves[j]);
                        if (intersect1 != null)
                        {
                            // Null entries and NaN coordinates are dropped, and Contains keeps a
                            // point from being listed twice under Vector2's equality.
                            intersect1.RemoveAll(v => v == null);
                            foreach (var item in intersect1)
                            {
                                if (item != null && !double.IsNaN(item.X) && !double.IsNaN(item.Y) && !intersection.Contains(item))
                                {
                                    intersection.Add(item);
                                }
                            }
                        }
                    }
                }

                if (intersection.Count == 0) return null;

                // Every intersection within tolerance adds a reference curve, but Point holds the
                // last one found rather than the closest. For example, with hits 0.2 and 0.8 away
                // in that order, Point is the 0.8 one.
                foreach (var item in intersection)
                {
                    if ((point - item).Length() <= maxDistance)
                    {
                        result.Point = item;
                        result.Type = SnapPointType.Intersection;
                        // The reference curve is a zero-length line at the hit point.
                        result.Curves.Add(new SnapRefCurve(SnapPointType.Intersection, new Line2d(item, item)));
                    }
                }
            }
            // No curves means there was no hit in range or the setting was off.
            if (result.Curves.Count > 0)
                return result;
            return null;
        }

        /// <summary>
        /// Builds guide candidates from the stored hover points. With ExtensionPoint enabled it
        /// uses the endless extension of a line, or the full circle of an arc, through each
        /// endpoint; with OrthogonalBringFoot enabled it uses the perpendicular through each
        /// endpoint or midpoint of a line. The candidate nearest the mouse wins and is always
        /// reported as ExtensionPoint, carrying every guide curve that ends there.
        /// </summary>
        private SnapPointResult SnapSubLine(Vector2 mousePoint, double maxDistance)
        {
            var Snap = SnapSettings.Current;
            SnapPointResult result = new SnapPointResult();
            // Keyed by candidate point, so guides from several hover points that meet at the same
            // point are merged under one key.
            CustomDictionary<Vector2, List<Curve2d>> resultDic =new CustomDictionary<Vector2, List<Curve2d>>();

            lock (syncObj)
            foreach (var item in HoverSnapPoints)
            {
                if (Snap.PointType.Has(SnapPointType.ExtensionPoint) && item.Type == SnapPointType.Endpoint)
                {
                    foreach (var item1 in item.Curves)
                    {
                        if (item1.Type == SnapPointType.Endpoint)
                        {
                            if (item1.Curve is Line2d l)
                            {
                                var dir = l.Dir;
                                XLine2d croLine = new XLine2d(item.Point, dir);
                                
                                // Nearest point on the endless line within maxDistance; Item2 is
                                // null when the mouse is too far away.
                                var refInterSection = croLine.SnapPoint(mousePoint, null,maxDistance,SnapPointType.Nearest);
                                if (refInterSection.Item2 != null)
                                {
                                    if (!resultDic.ContainsKey(refInterSection.Item2))
                                    {
                                        List<Curve2d> newCurve = new List<Curve2d>() { new Line2d(item.Point, refInterSection.Item2) };
                                        resultDic.Add(refInterSection.Item2, newCurve);
                                    }
                                    else
                                    {
                                        // Indexes with the stored key returned by GetContainsKey
                                        // rather than with the new point.
                                        resultDic[resultDic.GetContainsKey(refInterSection.Item2)].Add(new Line2d(item.Point, refInterSection.Item2));
                                    }
                                }
                            }
                            if (item1.Curve is Arc2d a)
                            {

                                Circle2d refCurve = new Circle2d(a.Center, a.Radius);
                                var refInterSection = refCurve.SnapPoint(mousePoint, null, maxDistance, SnapPointType.Nearest);
                                if (refInterSection.Item2 != null)
                                {
                                    // The guide arc runs from the hover endpoint around the arc's
                                    // center to the candidate. Its direction depends on which end
                                    // the hover point is and whether the candidate lies on the
                                    // original arc: at the start point, a candidate on the arc
                                    // keeps the arc's direction and one off it reverses it; at the
                                    // end point the rule is inverted.
                                    Arc2d newArc = Arc2d.CreatePCE(item.Point, a.Center, refInterSection.Item2, false);
                                    if (item.Point== a.Startp)
                                    {
                                        newArc.IsClockwise = a.IsPointOn(refInterSection.Item2)? a.IsClockwise: !a.IsClockwise;
                                    }
                                    else
                                    {
                                        newArc.IsClockwise = a.IsPointOn(refInterSection.Item2) ? !a.IsClockwise : a.IsClockwise;
                                    }
                                    if (!resultDic.ContainsKey(refInterSection.Item2))
                                    {
                                        List<Curve2d> newCurve = new List<Curve2d>() { newArc };
                                        resultDic.Add(refInterSection.Item2, newCurve);
                                    }
                                    else
                                    {
                                        resultDic[resultDic.GetContainsKey(refInterSection.Item2)].Add(newArc);
                                    }
                                }
                            }

                        }
                    }
                }

                if (Snap.PointType.Has(SnapPointType.OrthogonalBringFoot))
                {
                    if (item.Type == SnapPointType.Endpoint||item.Type==SnapPointType.Midpoint)
                    {
                        foreach (var item1 in item.Curves)
                        {
                            if (item1.Curve is Line2d l)
                            {
                                // The guide direction is the line direction rotated 90 degrees
                                // about the hover point, then normalized; a line along (1,0) gives
                                // a guide along the Y axis.
                                var dir = (item.Point + l.Dir * 10).RotateAround(item.Point, MathEx.DegreeToRadian(90)) - item.Point;
                                XLine2d croLine = new XLine2d(item.Point, dir.Normalize());
                                var refInterSection = croLine.SnapPoint(mousePoint, null, maxDistance, SnapPointType.Nearest);
                                if (refInterSection.Item2 != null)
                                {
                                    if (!resultDic.ContainsKey(refInterSection.Item2))
                                    {
                                        List<Curve2d> newCurve = new List<Curve2d>() { new Line2d(item.Point, refInterSection.Item2) };
                                        resultDic.Add(refInterSection.Item2, newCurve);
                                    }
                                    else
                                    {
                                        resultDic[resultDic.GetContainsKey(refInterSection.Item2)].Add(new Line2d(item.Point, refInterSection.Item2));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (resultDic.Count > 0)
            {
                // The candidate nearest the mouse wins; for example, candidates 2 and 6 units away
                // pick the 2-unit one with all its guide curves.
                var orderlist = resultDic.OrderBy(r => r.Key.DistanceTo(mousePoint));
                result.Point = orderlist.First().Key;
                result.Type = SnapPointType.ExtensionPoint;
                foreach (var item in orderlist.First().Value)
                {
                    result.Curves.Add(new SnapRefCurve(SnapPointType.ExtensionPoint, item));
                }
                
            }

            // Point stays null when no candidate was collected.
            if (result.Point != null)
                return result;
            return null;
        }

        /// <summary>
        /// Clamps mousePoint in place to the horizontal or vertical through prePoint, whichever
        /// axis has the larger offset, and can then round the remaining offset toward prePoint to a
        /// multiple of SnapIntLength. Example: prePoint (0,0), mouse (10,3) and length 4 give
        /// (8,0); mouse (-10,3) gives (-8,0), because C# % keeps the dividend's sign. Equal offsets
        /// take the vertical branch.
        /// </summary>
        public Vector2 SnapOnceOrtho(Vector2 mousePoint, Vector2 prePoint)
        {
            if (Math.Abs(mousePoint.Y - prePoint.Y) < Math.Abs(mousePoint.X - prePoint.X))
            {
                mousePoint.Y = prePoint.Y;
                if (SnapSettings.SnapInt)
                    mousePoint.X -= (mousePoint.X - prePoint.X) % Convert.ToDouble(SnapSettings.SnapIntLength);
            }
            else
            {
                mousePoint.X = prePoint.X;
                if (SnapSettings.SnapInt)
                    mousePoint.Y -= (mousePoint.Y - prePoint.Y) % Convert.ToDouble(SnapSettings.SnapIntLength);
            }
            return mousePoint;
        }


        /// <summary>
        /// Draws a plus marker at each stored hover point, with arms RefPointSize long and the
        /// paint anchored at the point. It holds syncObj while iterating because the hover task may
        /// edit the list.
        /// </summary>
        internal void DrawSnapRefPoints(LcCanvas2d canvas)
        {
            var refPoints = vportRt.SnapRt.HoverSnapPoints;
            float halfSize = SnapSettings.RefPointSize / 2f;
            lock (syncObj)
            foreach (SnapPointResult item in refPoints)
            {
                 var pos = item.Point;
                AlbeDor.Runtime.Constants.SnapPaint.SizeByPixelAnchor = pos;
               
                var nA1 = new AlbeDor.MathLib.Vector2(pos.X - halfSize, pos.Y-0);
                var nB1 = new AlbeDor.MathLib.Vector2(pos.X + halfSize, pos.Y+0);
                canvas.DrawLine(Constants.SnapPaint, nA1, nB1);

                var nA2 = new AlbeDor.MathLib.Vector2(pos.X,pos.Y- halfSize);
                var nB2 = new AlbeDor.MathLib.Vector2(pos.X,pos.Y + halfSize);
                canvas.DrawLine(Constants.SnapPaint, nA2, nB2);
            }
        }

        /// <summary>
        /// Draws nothing until a move task has set Current.
        /// </summary>
        internal void DrawSnapPoint(LcCanvas2d canvas)
        {
            var SnapResult = vportRt.SnapRt.Current;
            if (SnapResult == null)
                return;
            DrawShapeCurves(canvas, SnapResult);
        }

        /// <summary>
        /// Draws the marker shape for the result type at the snap point, plus the guide curves for
        /// ExtensionPoint and OrthogonalBringFoot. Types without a case draw nothing. halfSize uses
        /// integer division, so an aperture of 9 gives 4.
        /// </summary>
        private void DrawShapeCurves(LcCanvas2d canvas, SnapResult snapResult)
        {
            int halfSize = AppRuntime.Preferences.Draft.SnapApertureSize / 2;
            Vector2 pos = snapResult.SnapPoint;
            Constants.SnapPaint.SizeByPixelAnchor = pos;
            Constants.SnapRefPaint.SizeByPixelAnchor = pos;
            switch (snapResult.Type)
            {
                case SnapPointType.Endpoint:
                    var nA = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var nC = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var nD = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nB = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    canvas.DrawLine(Constants.SnapPaint, nA, nB);
                    canvas.DrawLine(Constants.SnapPaint, nB, nC);
                    canvas.DrawLine(Constants.SnapPaint, nC, nD);
                    canvas.DrawLine(Constants.SnapPaint, nD, nA);
                    break;
                // The circle radius is the distance to a point offset by halfSize / 2 on both
                // axes, again with integer division: halfSize 4 gives offset 2 and a radius of
                // about 2.83.
                case SnapPointType.Center:
                    var ntargetSnapPoint1 = new Vector2(pos.X - halfSize / 2, pos.Y - halfSize / 2);
                    var targetDistance1 = pos.DistanceTo(ntargetSnapPoint1);
                    canvas.DrawArc(Constants.SnapPaint, pos, targetDistance1, 0, Math.PI * 2, false);
                    break;
                // A square rotated about pos by Matrix3.Rotate(45, pos), drawn as a closed
                // outline.
                case SnapPointType.Quadrant:
                    var ntriangleP1 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var ntriangleP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var ntriangleP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var ntriangleP4 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    var matrix3 = Matrix3.Rotate(45, pos);

                    ntriangleP1 = matrix3.MultiplyPoint(ntriangleP1);
                    ntriangleP2 = matrix3.MultiplyPoint(ntriangleP2);
                    ntriangleP3 = matrix3.MultiplyPoint(ntriangleP3);
                    ntriangleP4 = matrix3.MultiplyPoint(ntriangleP4);

                    canvas.DrawLine(Constants.SnapPaint, ntriangleP1, ntriangleP4);
                    canvas.DrawLine(Constants.SnapPaint, ntriangleP4, ntriangleP2);
                    canvas.DrawLine(Constants.SnapPaint, ntriangleP2, ntriangleP3);
                    canvas.DrawLine(Constants.SnapPaint, ntriangleP3, ntriangleP1);
                    break;
                // A triangle whose corners lie close to halfSize from pos (0.86 and 0.5 give about
                // 0.995 times halfSize), then rotated about pos by Matrix3.Rotate(180, pos).
                case SnapPointType.Midpoint:
                    var ntriangleP9 = new Vector2(pos.X, pos.Y - halfSize);
                    var ntriangleP10 = new Vector2(pos.X - halfSize * 0.86f, pos.Y + halfSize / 2);
                    var ntriangleP11 = new Vector2(pos.X + halfSize * 0.86f, pos.Y + halfSize / 2);
                    var matrix2 = Matrix3.Rotate(180, pos);

                    ntriangleP9 = matrix2.MultiplyPoint(ntriangleP9);
                    ntriangleP10 = matrix2.MultiplyPoint(ntriangleP10);
                    ntriangleP11 = matrix2.MultiplyPoint(ntriangleP11);

                    canvas.DrawLine(Constants.SnapPaint, ntriangleP9, ntriangleP10);
                    canvas.DrawLine(Constants.SnapPaint, ntriangleP10, ntriangleP11);
                    canvas.DrawLine(Constants.SnapPaint, ntriangleP11, ntriangleP9);
                    break;
                // Two sides of a square plus two short strokes meeting at pos.
                case SnapPointType.Perpendicular:
                    var npeP1 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var npeP2 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    var npeP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var npeP4 = new Vector2(pos.X - halfSize, pos.Y);
                    var npeP5 = new Vector2(pos.X, pos.Y - halfSize);
                    canvas.DrawLine(Constants.SnapPaint, npeP1, npeP2);
                    canvas.DrawLine(Constants.SnapPaint, npeP1, npeP3);
                    canvas.DrawLine(Constants.SnapPaint, npeP4, pos);
                    canvas.DrawLine(Constants.SnapPaint, npeP5, pos);
                    break;
                // An eight-armed star: a plus and an X sharing pos.
                case SnapPointType.Node:
                    var nnoP1 = new Vector2(pos.X - halfSize, pos.Y);
                    var nnoP2 = new Vector2(pos.X + halfSize, pos.Y);
                    var nnoP3 = new Vector2(pos.X, pos.Y + halfSize);
                    var nnoP4 = new Vector2(pos.X, pos.Y - halfSize);
                    var nnoP5 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var nnoP6 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var nnoP7 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nnoP8 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    canvas.DrawLine(Constants.SnapPaint, nnoP1, nnoP2);
                    canvas.DrawLine(Constants.SnapPaint, nnoP3, nnoP4);
                    canvas.DrawLine(Constants.SnapPaint, nnoP5, nnoP6);
                    canvas.DrawLine(Constants.SnapPaint, nnoP8, nnoP7);
                    break;
                case SnapPointType.Intersection:
                    var nisP1 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var nisP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var nisP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nisP4 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    canvas.DrawLine(Constants.SnapPaint, nisP1, nisP2);
                    canvas.DrawLine(Constants.SnapPaint, nisP3, nisP4);
                    break;
                // Hourglass: both diagonals plus the bottom and top edges of the square.
                case SnapPointType.Nearest:
                    var nsP1 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    var nsP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    canvas.DrawLine(Constants.SnapPaint, nsP1, nsP2);
                    var nsP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nsP4 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    canvas.DrawLine(Constants.SnapPaint, nsP3, nsP4);
                    canvas.DrawLine(Constants.SnapPaint, nsP1, nsP3);
                    canvas.DrawLine(Constants.SnapPaint, nsP4, nsP2);
                    break;
                // A circle of radius halfSize with a line along Y = pos.Y + halfSize.
                case SnapPointType.Tangent:
                    var ntP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var ntP1 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    canvas.DrawArc(Constants.SnapPaint, pos, (double)halfSize, 0, Math.PI * 2, false);
                    canvas.DrawLine(Constants.SnapPaint, ntP2, ntP1);
                    break;
                // An X in the reference paint, then every guide curve SnapSubLine attached.
                case SnapPointType.ExtensionPoint:
                    var nqP1 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    var nqP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var nqP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nqP4 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    canvas.DrawLine(Constants.SnapRefPaint, nqP1, nqP3);
                    canvas.DrawLine(Constants.SnapRefPaint, nqP4, nqP2);
                    foreach (var item in snapResult.Curves)
                    {
                        canvas.DrawCurve(Constants.SnapExtensionLinePaint, item.Curve);
                    }
                    break;
                case SnapPointType.OrthogonalBringFoot:
                    var nqpP1 = new Vector2(pos.X - halfSize, pos.Y + halfSize);
                    var nqpP2 = new Vector2(pos.X + halfSize, pos.Y + halfSize);
                    var nqpP3 = new Vector2(pos.X + halfSize, pos.Y - halfSize);
                    var nqpP4 = new Vector2(pos.X - halfSize, pos.Y - halfSize);
                    canvas.DrawLine(Constants.SnapRefPaint, nqpP1, nqpP3);
                    canvas.DrawLine(Constants.SnapRefPaint, nqpP4, nqpP2);

                    foreach (var item in snapResult.Curves)
                    {
                        canvas.DrawCurve(Constants.SnapExtensionLinePaint, item.Curve);
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws a marker at srp for every reference curve type in snapCurves, whereas
        /// DrawShapeCurves draws only the result type. Extension, parallel, shortcut and foot types
        /// also draw their guide geometry. The work sits in a local function that is called once at
        /// the end.
        /// </summary>
        private void InitSnapAperture(List<SnapRefCurve> snapCurves, Vector2 srp, List<SnapPointResult> refPoints, LcCanvas2d canvas)
        {
            void SetSnapApertureSize()
            {
                int halfSize = AppRuntime.Preferences.Draft.SnapApertureSize / 2;
                foreach (var item in snapCurves)
                {
                    switch (item.Type)
                    {
                        case SnapPointType.Endpoint:
                            var nA = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            var nC = new Vector2(srp.X + halfSize, srp.Y + halfSize);

                            var nD = new Vector2(srp.X + halfSize, srp.Y - halfSize);

                            var nB = new Vector2(srp.X - halfSize, srp.Y + halfSize);

                            canvas.DrawLine(Constants.SnapPaint, nA, nB);
                            canvas.DrawLine(Constants.SnapPaint, nB, nC);
                            canvas.DrawLine(Constants.SnapPaint, nC, nD);
                            canvas.DrawLine(Constants.SnapPaint, nD, nA);
                            break;
                        case SnapPointType.Center:
                            var ntargetSnapPoint1 = new Vector2(srp.X - halfSize / 2, srp.Y - halfSize / 2);
                            var targetDistance1 = srp.DistanceTo(ntargetSnapPoint1);
                            canvas.DrawArc(Constants.SnapPaint, srp, targetDistance1, 0, Math.PI * 2, false);
                            break;
                        case SnapPointType.Quadrant:
                            var ntriangleP1 = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            var ntriangleP2 = new Vector2(srp.X + halfSize, srp.Y + halfSize);
                            var ntriangleP3 = new Vector2(srp.X + halfSize, srp.Y - halfSize);
                            var ntriangleP4 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            var matrix3 = Matrix3.Rotate(45, srp);

                            ntriangleP1 = matrix3.MultiplyPoint(ntriangleP1);
                            ntriangleP2 = matrix3.MultiplyPoint(ntriangleP2);
                            ntriangleP3 = matrix3.MultiplyPoint(ntriangleP3);
                            ntriangleP4 = matrix3.MultiplyPoint(ntriangleP4);

                            canvas.DrawLine(Constants.SnapPaint, ntriangleP1, ntriangleP4);
                            canvas.DrawLine(Constants.SnapPaint, ntriangleP4, ntriangleP2);
                            canvas.DrawLine(Constants.SnapPaint, ntriangleP2, ntriangleP3);
                            canvas.DrawLine(Constants.SnapPaint, ntriangleP3, ntriangleP1);
                            break;
                        case SnapPointType.Midpoint:
                            var ntriangleP9 = new Vector2(srp.X, srp.Y - halfSize);
                            var ntriangleP10 = new Vector2(srp.X - halfSize * 0.86f, srp.Y + halfSize / 2);
                            var ntriangleP11 = new Vector2(srp.X + halfSize * 0.86f, srp.Y + halfSize / 2);
                            var matrix2 = Matrix3.Rotate(180, srp);

                            ntriangleP9 = matrix2.MultiplyPoint(ntriangleP9);
                            ntriangleP10 = matrix2.MultiplyPoint(ntriangleP10);
                            ntriangleP11 = matrix2.MultiplyPoint(ntriangleP11);

                            canvas.DrawLine(Constants.SnapPaint, ntriangleP9, ntriangleP10);
                            canvas.DrawLine(Constants.SnapPaint, ntriangleP10, ntriangleP11);
                            canvas.DrawLine(Constants.SnapPaint, ntriangleP11, ntriangleP9);
                            break;
                        case SnapPointType.Nearest:
                            var nsP5 = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            var nsP6 = new Vector2(srp.X + halfSize, srp.Y + halfSize);
                            canvas.DrawLine(Constants.SnapPaint, nsP5, nsP6);

                            var nsP7 = new Vector2(srp.X + halfSize, srp.Y - halfSize);
                            var nsP8 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            canvas.DrawLine(Constants.SnapPaint, nsP7, nsP8);
                            canvas.DrawLine(Constants.SnapPaint, nsP5, nsP7);
                            canvas.DrawLine(Constants.SnapPaint, nsP8, nsP6);
                            break;
                        case SnapPointType.Perpendicular:
                            var npeP1 = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            var npeP2 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            var npeP3 = new Vector2(srp.X + halfSize, srp.Y - halfSize);
                            var npeP4 = new Vector2(srp.X - halfSize, srp.Y);
                            var npeP5 = new Vector2(srp.X, srp.Y - halfSize);
                            canvas.DrawLine(Constants.SnapPaint, npeP1, npeP2);
                            canvas.DrawLine(Constants.SnapPaint, npeP1, npeP3);
                            canvas.DrawLine(Constants.SnapPaint, npeP4, srp);
                            canvas.DrawLine(Constants.SnapPaint, npeP5, srp);
                            break;
                        case SnapPointType.Tangent:
                            var ntP2 = new Vector2(srp.X + halfSize, srp.Y + halfSize);
                            var ntP1 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            canvas.DrawArc(Constants.SnapPaint, srp, (double)halfSize, 0, Math.PI * 2, false);
                            canvas.DrawLine(Constants.SnapPaint, ntP2, ntP1);
                            break;
                        case SnapPointType.ExtensionPoint:
                            var nsqP1 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            var nsqP2 = new Vector2(srp.X + halfSize, srp.Y + halfSize);
                            var nsqP3 = new Vector2(srp.X + halfSize, srp.Y - halfSize);
                            var nsqP4 = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            canvas.DrawLine(Constants.SnapRefPaint, nsqP1, nsqP3);
                            canvas.DrawLine(Constants.SnapRefPaint, nsqP4, nsqP2);

                            DrawExtensionLine(canvas, item, srp, refPoints);
                            break;
                        // Clears the pixel anchor before drawing the marker and the guide lines.
                        case SnapPointType.ParallelLine:
                            Constants.SnapPaint.SizeByPixelAnchor = null;
                            var npvP1 = new Vector2(srp.X - halfSize, srp.Y);
                            var npvP2 = new Vector2(srp.X + halfSize, srp.Y);
                            var npvP3 = new Vector2(srp.X, srp.Y + halfSize);
                            var npvP4 = new Vector2(srp.X, srp.Y - halfSize);
                            canvas.DrawLine(Constants.SnapPaint, npvP1, npvP2);
                            canvas.DrawLine(Constants.SnapPaint, npvP3, npvP4);
                            DrawParallelLine(canvas, item, srp);
                            break;
                        case SnapPointType.ShortCutPoint:
                            // Draws the full line through the shortcut start and srp, extended
                            // 50000 units past each. Example: start (0,0) and srp (10,0) give
                            // scale 5000, so the ends are (50010,0) and (-50000,0). Coincident
                            // points give zero length and a non-finite scale.
                            Line2d extensionLine = item.Curve as Line2d;

                            var startPoint = extensionLine.Start;
                            var direction = startPoint - srp;
                            var scale = 50000 / direction.Length();
                            var oppositePoint = srp - scale * direction;

                            direction = srp - startPoint;
                            scale = 50000 / direction.Length();

                            Vector2 oppositePoint2 = startPoint - scale * direction;

                            Vector2 startPoint2 = oppositePoint;
                            Constants.SnapPaint.SizeByPixelAnchor = null;
                            canvas.DrawLine(Constants.SnapPaint, oppositePoint2, startPoint2);

                            // The anchor is restored at srp for a doubled-size X marker.
                            Constants.SnapPaint.SizeByPixelAnchor = srp;
                            var npP1 = new Vector2(srp.X - halfSize * 2, srp.Y - halfSize *2);
                            var npP2 = new Vector2(srp.X + halfSize * 2, srp.Y + halfSize *2);


                            canvas.DrawLine(Constants.SnapPaint, npP1, npP2);
                            var npP3 = new Vector2(srp.X + halfSize * 2, srp.Y - halfSize * 2);
                            var npP4 = new Vector2(srp.X - halfSize * 2, srp.Y + halfSize * 2);
                            canvas.DrawLine(Constants.SnapPaint, npP3, npP4);
                            break;
                        // An X marker, then the foot line itself drawn with the anchor cleared.
                        case SnapPointType.OrthogonalBringFoot:
                            var line = item.Curve as Line2d;

                            var nqsP1 = new Vector2(srp.X - halfSize, srp.Y - halfSize);
                            var nqsP2 = new Vector2(srp.X + halfSize, srp.Y + halfSize);
                            canvas.DrawLine(Constants.SnapPaint, nqsP1, nqsP2);
                            var nqsP3 = new Vector2(srp.X + halfSize, srp.Y - halfSize);
                            var nqsP4 = new Vector2(srp.X - halfSize, srp.Y + halfSize);
                            canvas.DrawLine(Constants.SnapPaint, nqsP3, nqsP4);
                            Constants.SnapPaint.SizeByPixelAnchor = null;
                            canvas.DrawLine(Constants.SnapPaint, line.Start, line.End);
                            break;
                    }
                }
            }
            SetSnapApertureSize();
        }

        /// <summary>
        /// Draws the extension guide from srp back to the end of the reference curve nearest the
        /// relevant hover point. That hover point is the last entry in refPoints whose first curve
        /// has the same curve type, or a default Vector2 when there is none.
        /// </summary>
        private void DrawExtensionLine(LcCanvas2d canvas, SnapRefCurve snapCurve, Vector2 srp, List<SnapPointResult> refPoints)
        {
            Curve2d Curve2d = snapCurve.Curve;
            switch (Curve2d.Type)
            {
                case Curve2dType.Line2d:
                    var line = Curve2d as Line2d;
                    var lineEnd = line.Start;
                    var lineStart = line.End;
                    Vector2 lineRefEnd = new Vector2();
                    if (refPoints != null)
                    {
                        foreach (var item in refPoints)
                        {
                            // item.Curves[0] requires every reference point to carry at least one
                            // curve, and the last matching entry wins.
                            if (item.Curves[0].Curve is Line2d)
                            {
                                lineRefEnd = item.Point;
                            }
                        }
                    }
                    var distance1 = lineRefEnd.DistanceTo(lineEnd);
                    var distance2 = lineRefEnd.DistanceTo(lineStart);
                    // If the hover point is farther from line.Start than from line.End, the guide
                    // goes to line.End, otherwise to line.Start. For example, a hover point (10,0)
                    // on a line from (0,0) to (10,0) draws from srp to (10,0).
                    if (distance1 > distance2)
                        canvas.DrawLine(Constants.SnapExtensionLinePaint, srp, lineStart);
                    else
                        canvas.DrawLine(Constants.SnapExtensionLinePaint, srp, lineEnd);
                    break;
                case Curve2dType.Arc2d:
                    var arc = Curve2d as Arc2d;
                    var arcStart = arc.Startp;
                    var arcEnd = arc.Endp;
                    var arcRefEnd = new Vector2();
                    if (refPoints != null)
                    {
                        foreach (var item in refPoints)
                        {
                            if (item.Curves[0].Curve is Arc2d)
                            {
                                arcRefEnd = item.Point;
                            }
                        }
                    }
                    var arcDistance1 = arcRefEnd.DistanceTo(arcStart);
                    var arcDistance2 = arcRefEnd.DistanceTo(arcEnd);
                    // Arcs use the same choice: when the hover point is nearer the end, the sweep
                    // runs from EndAngle to srp's angle, otherwise from StartAngle, with the
                    // direction flag set from IsClockwise.
                    if (arcDistance1 > arcDistance2)
                    {
                        // srp's polar angle about the center in degrees is moved into [0, 360) and
                        // converted back to radians: srp straight below the center gives -90, then
                        // 270, then 3π/2.
                        var ang = Math.Atan2(srp.Y - arc.Center.Y, srp.X - arc.Center.X) * 180 / Math.PI;
                        if (ang < 0)
                        {
                            ang += 360;
                        }
                        if (!arc.IsClockwise)
                        {
                            canvas.DrawArc(Constants.SnapExtensionLinePaint, arc.Center, arc.Radius, arc.EndAngle, ang / 180 * Math.PI, false);
                        }
                        else
                        {
                            canvas.DrawArc(Constants.SnapExtensionLinePaint, arc.Center, arc.Radius, arc.EndAngle, ang / 180 * Math.PI, true);
                        }
                    }
                    else
                    {
                        var ang = Math.Atan2(srp.Y - arc.Center.Y, srp.X - arc.Center.X) * 180 / Math.PI;
                        if (ang < 0)
                        {
                            ang += 360;
                        }
                        if (!arc.IsClockwise)
                        {
                            canvas.DrawArc(Constants.SnapExtensionLinePaint, arc.Center, arc.Radius, arc.StartAngle, ang / 180 * Math.PI, true);
                        }
                        else
                        {
                            canvas.DrawArc(Constants.SnapExtensionLinePaint, arc.Center, arc.Radius, arc.StartAngle, ang / 180 * Math.PI, false);
                        }
                    }
                    break;
                case Curve2dType.Ellipse2d:
                    var ellipse = Curve2d as Ellipse2d;
                    // Closed ellipses get no guide.
                    if (!ellipse.IsClosed)
                    {
                        var ellipseStart = Ellipse2d.GetEllipseSP(ellipse);
                        var ellipseEnd = Ellipse2d.GetEllipseEP(ellipse);
                        var ellipseRefEnd = new Vector2();
                        if (refPoints != null && refPoints.Count > 0)
                        {
                            foreach (var item in refPoints)
                            {
                                if (item.Curves[0].Curve is Ellipse2d)
                                {
                                    ellipseRefEnd = item.Point;
                                }
                            }
                        }
                        var ellipseDistance1 = ellipseRefEnd.DistanceTo(ellipseStart);
                        var ellipseDistance2 = ellipseRefEnd.DistanceTo(ellipseEnd);
                        // srp's angle relative to the ellipse's rotation, wrapped into [0, 2π): an
                        // angle of π/2 with rotation π/6 gives π/3.
                        var angel = ((((srp - ellipse.Center).Angle()) - ((Ellipse2d)Curve2d).Rotation) + Math.PI * 2) % (Math.PI * 2);
                        if (ellipseDistance1 > ellipseDistance2)
                            canvas.DrawEllipse(Constants.SnapExtensionLinePaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse.EndAngle, angel, ellipse.Rotation, false);
                        else
                            canvas.DrawEllipse(Constants.SnapExtensionLinePaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse.StartAngle, angel, ellipse.Rotation, true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws the reference line and a segment from srp to the last placed point in the
        /// parallel-line paint; non-line curves draw nothing. PrePoints must not be empty, because
        /// Last() throws on an empty list.
        /// </summary>
        private void DrawParallelLine(LcCanvas2d canvas, SnapRefCurve snapCurve, Vector2 srp)
        {
            Curve2d Curve2d = snapCurve.Curve;
            if (Curve2d.Type == Curve2dType.Line2d)
            {
                var line = Curve2d as Line2d;

                canvas.DrawLine(Constants.SnapParallelLine, line.Start, line.End);
                canvas.DrawLine(Constants.SnapParallelLine, srp, PrePoints.Last());

            }

        }




        /// <summary>
        /// Draws each Line2d in the runtime's RefCurves; other curve types are skipped.
        /// </summary>
        internal void DrawSnapRefCurves(LcCanvas2d canvas)
        {
            foreach (var item in vportRt.SnapRt.RefCurves)
            {
                if (item is Line2d l)
                {
                    canvas.DrawLine(Constants.SnapParallelLine, l.Start, l.End);
                }
            }
        }
    }

}
