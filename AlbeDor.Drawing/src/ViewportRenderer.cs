/*
 * Turns the viewport's element spaces into render objects, in one of two modes chosen by
 * IsStreamRender. In the plain mode, DrawElements draws each element of a dirty space onto the
 * shared canvas. It caches the resulting LightObject3D array per element in a SpaceRenderMap and
 * reuses it while the element stays clean. In stream mode, DrawElementsStream sets callbacks on
 * StreamCanvas for blocks, by-block pens, render lists and container refs, then commits only dirty
 * elements into each space's render queue. Both modes clear dirty flags after drawing, so a later
 * call skips unchanged spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class ViewportRenderer
    {
        private DocumentRuntime docRt;
        private ViewportRuntime vportRt;
        /// <summary>
        /// Replaced in the constructor by the document runtime's map.
        /// </summary>
        private ViewPortRenderMap vpRenderMap = new ViewPortRenderMap();
        public double Zoom = 1;
        public float OriginX = 100;
        public float OriginY = 100;
        public Dictionary<string, LcPaint> DrawPens = new Dictionary<string, LcPaint>();
        internal LcCanvas2d StreamCanvas = new LcCanvas2d();

        /// <summary>
        /// Chooses the render path in DrawElements, and decides whether the plain path clears dirty
        /// flags.
        /// </summary>
        internal bool IsStreamRender = false;

        private LcCanvasGlobal canvas => vportRt.canvas2d;
        Vector2 ZeroOffset = new Vector2(0, 0);

        public ViewportRenderer(DocumentRuntime docRt, ViewportRuntime vportRt)
        {
            this.docRt = docRt;
            this.vportRt = vportRt;
            this.vpRenderMap = docRt.ViewPortRenderMap;

            this.StreamCanvas.GetTextStyle = docRt.GetTextStyle;

        }

        public void Init()
        {

            // Callback the canvas uses to render a block by id: it draws the block's elements with
            // a copy of the viewport canvas and returns every render object in that block's render
            // map.
            canvas.DrawBlockCmd = (long blkId) =>
            {
                LcCanvasGlobal canvas = new LcCanvasGlobal();
                canvas.Copy(this.canvas);
                LcBlock block = docRt.Document.Blocks[blkId];
                DrawElements(block, canvas);
                return GetSpaceRenderMap(block).GetAllRenderObjs();
            };
        }

        public void DrawSelectRectByWcs(LcCanvas2d canvas, Vector2 wcsFrom, Vector2 wcsTo)
        {
            if (wcsFrom == wcsTo) return;
            if (wcsFrom == null || wcsTo == null)
            {
                return;
            }
            // The corners are built in screen space, so the rectangle stays aligned with the
            // screen axes. Each corner is then mapped in place, from screen back to WCS and then
            // into drawing coordinates.
            Vector2 beginSrcPosition = vportRt.ConvertWcsToSrc(wcsFrom);
            Vector2 endSrcPosition = vportRt.ConvertWcsToSrc(wcsTo);
            var polygon = new Box2().SetFromPoints(
                new[]
                {
                    beginSrcPosition,
                    endSrcPosition
                }).ToPolygon();
            foreach (var point in polygon.Points)
            {
                vportRt.ConvertScrToWcs(point, point);
                vportRt.ConvertWcsToDraw(point, point);
            }

            LcPaint contourPaint = null, fillPaint = null;
            // Drag direction picks the style. A drag from screen X 300 to 100 runs right to left
            // and gets the crossing fill with a dashed outline; a left-to-right drag gets the
            // included fill with a solid outline. contourPaint is the unstroked fill and fillPaint
            // the stroked outline.
            if (beginSrcPosition.X > endSrcPosition.X)
            {
                contourPaint = new LcPaint()
                {
                    Color = AlbeDor.Runtime.Constants.SelectRectFillColor_Crossed,
                    IsStroke = false,
                };
                fillPaint = new LcPaint()
                {
                    Color = new Color(16777215, -1, -1),
                    IsStroke = true,
                    IsScrDashLine = true,
                };
            }
            else
            {
                contourPaint = new LcPaint()
                {
                    Color = AlbeDor.Runtime.Constants.SelectRectFillColor_Included,
                    IsStroke = false,
                };
                fillPaint = new LcPaint()
                {
                    Color = new Color(16777215, -1, -1),
                    IsStroke = true,
                };
            }
            // Fill first, then the outline over it.
            canvas.DrawCurve(contourPaint, polygon, (Matrix3)null);
            canvas.DrawCurve(fillPaint, polygon, (Matrix3)null);

        }

        /// <summary>
        /// Returns the number of elements visited in the plain path; the stream path returns 0.
        /// </summary>
        internal int DrawElements()
        {
            int maxCount = 0;
            if (IsStreamRender)
            {
                DrawElementsStream();
            }
            else
            {
                DateTime t2 = DateTime.Now;

                canvas.BlkRenderFlags.Clear();//渲染之前要清空，递归渲染块
                // Active set first, then the deactive set; their counts add up.
                maxCount += DrawElements(vportRt.ActiveElementSet, canvas);
                maxCount += DrawElements(vportRt.DeactiveElementSet, canvas);

                var drawTime = (DateTime.Now - t2).TotalSeconds;

            }

            return maxCount;
        }

        internal int DrawElements(ElementSpace space, LcCanvasGlobal canvas)
        {
            int maxCount = 0;
            // A null or clean space draws nothing and returns 0.
            if (space == null) return maxCount;
            if (space.DirtyType == DirtyType.None)
            {
                return maxCount;
            }

            // The space flag is cleared before drawing, and only in the plain path; in stream mode
            // DrawStreamSpace handles it.
            if (!IsStreamRender) space.DirtyType = 0;
            var spaceRenderMap = GetSpaceRenderMap(space);
            int cnt = space.Elements.Count;
            var eles = space.Elements;
            for (int i = 0; i < cnt; i++)
            {
                // The count is taken once, but the list is read live. If elements are removed
                // during the loop, this check stops at the new end instead of reading past it.
                if (i > eles.Count - 1) break;

                var element = eles[i];
                // An exception from one element is caught so that the rest still draw; the element
                // is counted either way.
                try
                {
                    DrawElement(spaceRenderMap, element, canvas);
                }
                catch (Exception ex)
                {

                }
                maxCount++;
            }
            // Pools are updated once per space, after all its elements were added.
            spaceRenderMap?.RenderGroup?.UpdatePools();

            return maxCount;
        }

        private void DrawElement(SpaceRenderMap spaceRenderMap, LcElement element, LcCanvasGlobal canvas)
        {
            // Computed once and used by both the add branch and the update branch.
            bool needRender = element.Renderable && element.GetVisible();
            spaceRenderMap.AddOrUpdate(element, (e) =>
            {
                return DrawEleToCanvas(e);
            }, (e, old) =>
            {
                // Cached objects are reused only when the element is clean, its selection is
                // unchanged, it is renderable and visible, and the old array is not empty;
                // otherwise the element is redrawn.
                if (e.DirtyType == DirtyType.None && !e.IsSelectChange && needRender && old != null && old.Length > 0)
                    return old;
                //清空旧的渲染
                spaceRenderMap.ClearEleRenderMap(e);
                return DrawEleToCanvas(e);
            });
            if (element.IsSelectChange)
            {
                element.IsSelectChange = false;
            }
            // The referenced container's space and any nested references are marked clean as well.
            if (element is LcContainerRef container)
            {
                ClearContainerDirty(container);
            }
            if (!IsStreamRender) element.DirtyType = 0;

            void ClearContainerDirty(LcContainerRef containerRef)
            {
                var space = containerRef.Container;
                // Recursion stops at a clean space: its elements and nested references are not
                // visited.
                if (space.DirtyType != DirtyType.None)
                {
                    space.DirtyType = 0;
                    foreach (var item in space.Elements)
                    {
                        if (item.DirtyType != DirtyType.None)
                        {
                            item.DirtyType = 0;
                        }
                        if (item is LcContainerRef c)
                        {
                            ClearContainerDirty(c);
                        }
                    }
                }
            }

            LightObject3D[] DrawEleToCanvas(LcElement ele)
            {
                if (!needRender) return new LightObject3D[] { };//清除渲染

                var drawAction = element.RtAction as ElementAction;
                // A component instance without an action of its own falls back to the document's
                // default 2D component action.
                if (drawAction == null && element is IComponentInstance com)
                {
                    drawAction = LcDocument.Com2dActionDefault as ElementAction;
                }
                Vector2 offset = ZeroOffset;
                drawAction.SetViewport(vportRt);
                drawAction.Draw(canvas, element, offset);

                //这是改法，整体把对象创建出来
                var robjs = canvas.GetRenderObjs().Values.SelectMany(v => v).ToArray();
                // Clearing the canvas after collecting keeps one element's objects out of the next
                // element's array.
                canvas.Clear();
                robjs = robjs ?? new LightObject3D[] { };
                spaceRenderMap.RenderGroup.AddPoolObjects(robjs);
                return robjs;
            }
        }

        private void DrawElementsStream()
        {
            // Timer for the profiler record made in the finally block.
            var sw = ViewportStreamRenderProfiler.StartTimer();
            int dirtySpaceCount = 0;
            int dirtyElementCount = 0;
            int committedElementCount = 0;

            // Copies the viewport canvas state on every call, before the dirty check.
            StreamCanvas.Copy(canvas);
            // There is nothing to draw when the active set is clean and the deactive set is absent
            // or clean. This return comes before the try, so no profiler record is made for such a
            // call.
            if (
                vportRt.ActiveElementSet.DirtyType == DirtyType.None
                && (vportRt.DeactiveElementSet == null
                || vportRt.DeactiveElementSet != null && vportRt.DeactiveElementSet.DirtyType == DirtyType.None
                ))
            {
                return;
            }

            StreamCanvas.BlkRenderFlags.Clear();//渲染之前要清空，递归渲染块

            // Resolves a block id in this order: document blocks, xrefs, then blocks of resolved
            // main-file or DWG xref documents (the first match wins), then the model space id. It
            // draws that space into a copy of StreamCanvas and returns its render queue, or an
            // empty queue when nothing matches.
            StreamCanvas.DrawBlockCmd = (long blkId) =>
            {
                var canvas = new LcCanvas2d();
                canvas.Copy(StreamCanvas);

                var blkManager = docRt.Document.Blocks;
                var xrefManager = docRt.Document.Xrefs;
                var layoutManager = docRt.Document.Layouts;
                ElementSpace eleSpace = null;
                if (blkManager.Contains(blkId))
                {
                    //块
                    eleSpace = blkManager[blkId];
                }
                else if (xrefManager.Contains(blkId))
                {
                    eleSpace = xrefManager[blkId];
                }
                else
                {
                    //嵌套的图纸外部参照
                    foreach (var xref in xrefManager)
                    {
                        if (xref.xrefStatus == XrefStatus.Resolved &&
                            (xref.xrefType == XrefType.MainFile || xref.xrefType == XrefType.DwgFile))//overlay注册回调是为了排序的时候使用
                        {
                            if (xref.XrefDoc != null && xref.XrefDoc.Blocks != null)
                            {
                                if (xref.XrefDoc.Blocks.Contains(blkId))
                                {
                                    eleSpace = xref.XrefDoc.Blocks[blkId];
                                    break;
                                }
                            }
                        }
                    }
                    if (eleSpace == null)
                    {
                        var modelSpace = vportRt.docRt.Document.ModelSpace;
                        if (blkId == modelSpace.Id)
                        {
                            eleSpace = modelSpace;
                        }
                    }
                }

                if (eleSpace != null)
                {
                    DrawStreamSpace(eleSpace, canvas);
                    var spaceRenderMap = GetSpaceRenderMap(eleSpace);
                    return spaceRenderMap.RenderQueue;
                }
                else
                {
                    return new StreamRenderQueue();
                }
            };

            // ParentBlock is set only for the GetDrawPen call, so the pen is resolved against the
            // parent reference, and then it is cleared. Opacity is the top byte of the ABGR value:
            // 0x80FF0000 shifted right by 24 gives 0x80, which is 128.
            StreamCanvas.GetBlockRenderParams = (robj, parent) =>
            {
                var element = robj as LcElement;
                element.ParentBlock = parent as LcContainerRef;
                var paint = (element.RtAction as ElementAction).GetDrawPen(element, false);
                element.ParentBlock = null;
                uint colorABGR = paint.Color.GetHexABGR();
                byte colorOpactity = (byte)(colorABGR >> 24);
                var lineType = paint.LineType;

                return new ByBlockRenderParams() { Color = colorABGR, Opacity = colorOpactity, LineType = lineType };
            };

            // Draws one element onto StreamCanvas and returns the render list that drawing
            // produced.
            StreamCanvas.GetRenderList = (robj) =>
            {
                var element = robj as LcElement;
                var drawAction = element.RtAction as ElementAction;
                drawAction.SetViewport(vportRt);
                drawAction.Draw(StreamCanvas, element, ZeroOffset);

                return StreamCanvas.PopRenderList();
            };

            StreamCanvas.GetContainerRefInfo = GetContainerRefInfo;

            void DrawStreamSpace(ElementSpace eleSpace, LcCanvas2d currCanvas)
            {

                if (eleSpace == null) return;

                //渲染布局
                if (eleSpace.DirtyType != DirtyType.None) //赋值0是为了在视口渲染递归的dirty模式失效
                {
                    dirtySpaceCount++;
                    var spaceRenderMap = GetSpaceRenderMap(eleSpace);
                    // Removals are processed before new draws fill the space's queue.
                    spaceRenderMap.ProcessRemoveEles();

                    currCanvas.SetFillRenderQueue(spaceRenderMap.RenderQueue);
                    // The space is marked clean before its elements are drawn.
                    eleSpace.DirtyType = DirtyType.None;

                    var eles = eleSpace.Elements;
                    int cnt = eles.Count;
                    LcElement prevEle = null;
                    int i = 0;
                    // The while loop restarts the for loop after a failure. An exception at i = 5
                    // sets i to 6 and prevEle to eles[5], so drawing resumes after the failing
                    // element, which keeps its dirty flag.
                    while (true)
                    {
                        try
                        {
                            if (i != 0) prevEle = eles[i - 1];
                            for (; i < eles.Count; i++)
                            {
                                var element = eles[i];
                                if (element.DirtyType != DirtyType.None)
                                {
                                    dirtyElementCount++;
                                    // Elements of the deactive set get the disabled status; all
                                    // others get the normal status.
                                    if (vportRt.DeactiveElementSet == eleSpace)
                                    {
                                        element.RtStatus = ElementStatus.Disabled;
                                    }
                                    else element.RtStatus = ElementStatus.Normal;
                                    if (element.GetVisible() && element.Renderable)
                                    {
                                        var drawAction = element.RtAction as ElementAction;
                                        if (drawAction == null)
                                        {
                                            // An element without an action is skipped before the
                                            // commit, so it stays dirty, and prevEle still points
                                            // at the element before it.
                                            continue;
                                        }
                                        drawAction.SetViewport(vportRt);
                                        drawAction.Draw(currCanvas, element, ZeroOffset);

                                        if (element is IUpdateObject uo && uo.NeedUpdate)
                                        {
                                            Runtime.CanvseExtension.DrawUpdateFlag(currCanvas, element.BoundingBox, (Matrix3)null);
                                        }
                                    }
                                    // Commits after prevEle, the element walked just before this
                                    // one. A dirty element that is invisible or not renderable is
                                    // still committed, with nothing drawn.
                                    currCanvas.CommitLocalDraw(prevEle, element);

                                    committedElementCount++;
                                    // Grips are reset for every committed element.
                                    vportRt.ResetElementGrip(element);

                                    element.DirtyType = DirtyType.None;
                                }

                                prevEle = element;
                            }


                        }
                        catch (Exception ex)
                        {
                            i++;
                            continue;
                        }
                        break;
                    }
                }
            }

            // The finally block records timing and counts even when drawing throws.
            try
            {
                DrawStreamSpace(vportRt.ActiveElementSet, StreamCanvas);

                DrawStreamSpace(vportRt.DeactiveElementSet, StreamCanvas);

            }
            finally
            {
                ViewportStreamRenderProfiler.RecordDrawElements(
                    sw?.Elapsed ?? TimeSpan.Zero,
                    dirtySpaceCount,
                    dirtyElementCount,
                    committedElementCount);
            }
        }

        /// <summary>
        /// isOverlay is set only for xref references; containerId is read from the reference's
        /// container.
        /// </summary>
        private void GetContainerRefInfo(IRenderObject containerRef, out bool isXref, out bool isOverlay, out long containerId)
        {
            isXref = false;
            isOverlay = false;
            if (containerRef is LcXrefRef xref)
            {
                isXref = true;
                isOverlay = xref.Xref.IsOverlay;
            }

            containerId = (containerRef as LcContainerRef).Container.Id;
        }

        public SpaceRenderMap GetSpaceRenderMap(ElementSpace space)
        {
            return vpRenderMap.GetSpaceRenderMap(space);
        }

        /// <summary>
        /// Draws one element onto the viewport canvas at the given offset, rather than at
        /// ZeroOffset.
        /// </summary>
        private void DrawTempElement(AlbeDor.Core.LcElement element, AlbeDor.MathLib.Vector2 offset)
        {
            var drawAction = element.RtAction as ElementAction;
            drawAction.SetViewport(vportRt);
            drawAction.Draw(canvas, element, offset);


        }

        /// <summary>
        /// Draws the current grip-drag preview; an exception from it is caught so that it does not
        /// leave this method.
        /// </summary>
        public void DrawDragGrip()
        {
            try
            {
                vportRt.dragGripAction.DrawDraggingGrip(this.canvas);
            }
            catch (Exception ex) { }

        }

        private void DrawElements2()
        {
        }
    }
}
