/*
 * Gathers drawing calls as LightObject3D render objects grouped by LcPaint, for display by a
 * three.js-style renderer. Every Draw method first checks the ClipRegions stack: when any region
 * is pushed, curves go through RenderCurveWithClipRegion; otherwise they are rendered directly and
 * most paths then flush RenderCache.RenderCanvas. Add is the common sink: it applies the paint's Z
 * offset, sets up screen-space dashed materials, and wraps pixel-sized objects in anchor groups.
 * Resize and ReScale later update those materials and groups. SHX text becomes polylines and TTF
 * text becomes triangle meshes; bitmaps become textured quads.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;
using System.Collections.Concurrent;
using System.Linq;
using AlbeDor.SHX;
using ThreeJs4Net.Ttf;
using System.Collections.Generic;
using System;
using System.Drawing;

namespace ThreeJs4Net
{
    /// <summary>
    /// Canvas that keeps its render objects and pixel-sized state between draw calls, so that
    /// resize and zoom can adjust them later.
    /// </summary>
    public class LcCanvasGlobal : LcCanvas2d
    {
        /// <summary>
        /// Raised by Resize after the base resize, carrying both the old and the new width and
        /// height.
        /// </summary>
        public event Action<LcCanvas2d, CanvasSizeChangedEventArgs> SizeChanged;

        /// <summary>
        /// Raised by ReScale after the new scales are stored and every pixel-sized group has been
        /// rescaled.
        /// </summary>
        public event Action<LcCanvas2d> ScaleChanged;

        /// <summary>
        /// Objects passed to Add, with one list per paint key as the dictionary compares paints;
        /// GetRenderObjs hands out this same dictionary.
        /// </summary>
        private Dictionary<LcPaint, ListEx<LightObject3D>> renderObjs = new Dictionary<LcPaint, ListEx<LightObject3D>>();

        /// <summary>
        /// Anchor groups created by Add for paints with a SizeByPixelAnchor. ReScale resets their
        /// scale, and a group leaves this list when its RemovedEvent fires.
        /// </summary>
        private ListEx<LightObject3D> objSizeByPixel = new ListEx<LightObject3D>();

        /// <summary>
        /// Materials from screen-dash paints, each recorded once. Resize pushes the new canvas size
        /// into the LineScrDashedMaterial entries.
        /// </summary>
        private ListEx<Material> matSizeByPixel = new ListEx<Material>();

        public ListEx<LcCanvas2d> Children = new ListEx<LcCanvas2d>();

        /// <summary>
        /// Stack of active clip regions. Any nonzero count sends draw calls through the clipping
        /// path, so PushClipRegion and PopClipRegion must be called in pairs.
        /// </summary>
        internal Stack<ClipRegion> ClipRegions { get; } = new Stack<ClipRegion>();

        /// <summary>
        /// Render buffer bound to this canvas. Direct draws fill it and RenderCanvas flushes it;
        /// DrawTextShapeWithInclination reads back its render objects.
        /// </summary>
        internal CanvasCache RenderCache;

        public LcCanvasGlobal()
        {
            RenderCache = new ThreeJs4Net.CanvasCache(this);
            // Per-container cache read by DrawContainerRef, which fills each container id on first
            // use.
            BlkRenderFlags = new();
        }

        /// <summary>
        /// Returns a plain LcCanvas2d carrying this canvas's copied state. It is not an
        /// LcCanvasGlobal, so it has none of the render-object lists or clip stack.
        /// </summary>
        public LcCanvas2d CreateCanvas()
        {
            LcCanvas2d canvasNew = new LcCanvas2d();

            canvasNew.Copy(this);

            return canvasNew;
        }

        /// <summary>
        /// Sink for all render objects. It mutates the passed objects and returns this canvas for
        /// chaining. Steps run in order: Z offset, dashed-material setup, pixel-size grouping, then
        /// storage under the paint.
        /// </summary>
        public LcCanvas2d Add(LcPaint pen, params LightObject3D[] objs)
        {
            if (pen.ZOffset != 0)
            {
                foreach (var obj in objs)
                {
                    // The translation is applied in place to the caller's objects, not to copies.
                    obj.TranslateZ(pen.ZOffset);
                }
            }

            if (pen.IsScrDashLine)
            {
                // Flattens the materials of all objects and skips objects whose materials list is
                // null.
                objs.Where(o => null != o.materials).SelectMany(o => o.materials).ToArray().forEach((m, index) =>
                {
                    if (m is LineDashedMaterial dashMat)
                    {
                        // World-unit dashes are sized from the current screen-to-world scale by
                        // ResetDashLineMaterial.
                        ResetDashLineMaterial(dashMat);
                    }

                    if (m is LineScrDashedMaterial dashMat2)
                    {
                        // Screen-unit dashes need the canvas pixel size; Resize keeps this value
                        // current afterwards.
                        dashMat2.resolution.Set(this.Width, this.Height);
                    }

                    // PushNoRepeat keeps a material that is shared by several objects from being
                    // listed twice.
                    matSizeByPixel.PushNoRepeat(m as Material);
                });

            }

            if (pen.SizeByPixelAnchor != null)
            {
                var g = new LightGroup();
                foreach (var obj in objs)
                {
                    // Moves each object into anchor-local coordinates, so that the group's scale
                    // acts about the anchor rather than about the world origin.
                    obj.position.Add(0 - pen.SizeByPixelAnchor.X, 0 - pen.SizeByPixelAnchor.Y, 0);
                }
                g.Add(objs);
                g.position.Set(pen.SizeByPixelAnchor.X, pen.SizeByPixelAnchor.Y, double.NaN);
                // Content is drawn in pixel units and scaled to world units. With anchor (10,20)
                // and ScrToWcsScale 0.5, a point at (14,20) becomes local (4,0) and lands at world
                // (12,20), keeping a constant on-screen size.
                g.scale.Set(this.ScrToWcsScale, this.ScrToWcsScale, 1);
                objSizeByPixel.Push(g);

                // When the group is removed from its parent, the handler detaches itself and drops
                // the group from objSizeByPixel, so ReScale stops touching it.
                g.RemovedEvent += OnObjSizeByPixelRemoved;
                // From here on only the wrapping group is stored under the paint, not the
                // individual objects.
                objs = new[] { g };
            }

            // Appends to the existing list for this paint, or starts a new list on first use.
            if (renderObjs.ContainsKey(pen))
            {
                renderObjs[pen].Push(objs);
            }
            else
            {
                renderObjs.Add(pen, objs.ToListEx());
            }

            return this;
        }

        /// <summary>
        /// Handler for a pixel-sized group's removal. It unsubscribes first, so the handler runs at
        /// most once per group.
        /// </summary>
        private void OnObjSizeByPixelRemoved(EventArgs e)
        {
            var obj = (e.target as LightObject3D);
            obj.RemovedEvent -= OnObjSizeByPixelRemoved;
            objSizeByPixel.Remove(obj);
        }

        /// <summary>
        /// Empties only the per-paint objects; objSizeByPixel and matSizeByPixel keep their
        /// entries, so ReScale and Resize still update them.
        /// </summary>
        public void Clear()
        {
            this.renderObjs.Clear();
        }

        public Dictionary<LcPaint, ListEx<LightObject3D>> GetRenderObjs()
        {
            return renderObjs;
        }

        /// <summary>
        /// The old size is captured before base.Resize runs, so the event can report both sizes.
        /// </summary>
        public override LcCanvas2d Resize(double width, double height)
        {
            var bkWidth = this.Width;
            var bkHeight = this.Height;

            base.Resize(width, height);

            // Only LineScrDashedMaterial entries depend on pixel size; world-unit
            // LineDashedMaterial entries are left as they are.
            for (int i = 0; i < matSizeByPixel.Length; i++)
            {
                var m = matSizeByPixel[i];
                if (m is LineScrDashedMaterial dashedM)
                {
                    dashedM.resolution.Set(width, height);
                    dashedM.needsUpdate = true;
                }
            }

            this.SizeChanged?.Invoke(this, new CanvasSizeChangedEventArgs()
            {
                OldHeight = bkHeight,
                OldWidth = bkWidth,
                NewHeight = height,
                NewWidth = width
            });

            return this;
        }

        /// <summary>
        /// Stores both scales as given, without checking that they are reciprocals. The world
        /// diagonal is derived from them: a 1000-pixel diagonal at 0.2 world units per pixel gives
        /// 200.
        /// </summary>
        public LcCanvas2d ReScale(double scrToWcsScale, double wcsToScrScale)
        {
            this.ScrToWcsScale = scrToWcsScale;
            this.WcsToScrScale = wcsToScrScale;

            this.DiagonalLengthWorld = this.DiagonalLength * this.ScrToWcsScale;

            // Keeps pixel-sized groups at a constant screen size under the new zoom.
            foreach (var objPixel in this.objSizeByPixel)
            {
                objPixel.scale.Set(this.ScrToWcsScale, this.ScrToWcsScale, 1);
            }

            this.ScaleChanged?.Invoke(this);

            return this;
        }

        /// <summary>
        /// Converts a 6-pixel dash and a 3-pixel gap into world units. At ScrToWcsScale 0.5 this
        /// gives a dash of 3 and a gap of 1.5; needsUpdate makes the material pick up the change.
        /// </summary>
        public void ResetDashLineMaterial(LineDashedMaterial dashMat)
        {
            dashMat.gapSize = 3 * this.ScrToWcsScale;
            dashMat.dashSize = 6 * this.ScrToWcsScale;
            dashMat.scale = 0.5;
            dashMat.needsUpdate = true;
        }

        /// <summary>
        /// Without a matrix, the region instance is pushed unchanged. With a matrix, its outline is
        /// sampled at screen precision, transformed, and rebuilt as a closed chain of Line2d
        /// segments, keeping IsOpposite.
        /// </summary>
        public void PushClipRegion(ClipRegion region, Matrix3 matrix = null)
        {
            //把插图块中的区域，转换为屏幕坐标系中的区域
            if (matrix != null)
            {
                var pts = region.Region.GetPoints(-1, this.WcsToScrScale);
                // ApplyMatrix3 changes each sampled point in place, so the transformed points are
                // used directly.
                foreach (var pt in pts) pt.ApplyMatrix3(matrix);
                var newRegion = new Polyline2d();

                newRegion.Curve2ds = new List<Curve2d>();
                for (int i = 0; i < pts.Length; i++)
                {
                    var p1 = pts[i];
                    // The modulo wraps the last point back to the first, which adds the closing
                    // segment.
                    var p2 = pts[(i + 1) % pts.Length];
                    // A segment is skipped when its two end points compare equal, so repeated
                    // samples add no segments.
                    if (p1 != p2)
                    {
                        newRegion.Curve2ds.Add(new Line2d(p1, p2));
                    }
                }

                region = new ClipRegion(newRegion, region.IsOpposite);
            }

            this.ClipRegions.Push(region);
        }

        /// <summary>
        /// Stack.Pop throws when the stack is empty, so each pop must match an earlier push.
        /// </summary>
        public void PopClipRegion()
        {
            this.ClipRegions.Pop();
        }

        /// <summary>
        /// 绘制插入的块
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="matrix"></param>
        public override void DrawContainerRef(long containerId, Matrix3 matrix)
        {
            // GetOrAdd calls DrawBlockCmd only the first time a container id is seen. Each cached
            // tree is walked, and every line, mesh or point node gets a cloned geometry with the
            // matrix baked in and keeps its shared material. This leaves the cached objects
            // untouched for the next insertion with a different matrix.
            var m4 = matrix.ToMatrix4();
            var items = this.BlkRenderFlags.GetOrAdd(containerId, DrawBlockCmd) as IEnumerable<LightObject3D>;
            foreach (var lightObject3d in items)
            {
                lightObject3d.traverse(lobjitm =>
                {
                    if (lobjitm.geometry != null)
                    {
                        var geoClone = lobjitm.geometry.Clone();
                        geoClone.ApplyMatrix(m4);

                        LightObject3D objNew = null;
                        if (lobjitm is LightLine)
                        {
                            objNew = new LightLine(geoClone, true, (lobjitm as LightLine).material);
                        }
                        else if (lobjitm is LightMesh)
                        {
                            objNew = new LightMesh(geoClone, (lobjitm as LightMesh).material);
                        }
                        else if (lobjitm is LightPoint)
                        {
                            objNew = new LightPoint(geoClone, (lobjitm as LightPoint).material);
                        }

                        if (objNew != null)
                        {
                            // Block contents are stored under LcPaint.Default, not under a caller
                            // paint.
                            Add(LcPaint.Default, objNew);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// With clipping active, the points are wrapped in a PointLine2d and clipped by DrawCurve.
        /// Otherwise they are rendered directly and flushed at once.
        /// </summary>
        public override void DrawPointsLine(LcPaint paint, params Vector2[] points)
        {
            if (this.ClipRegions.Count > 0)
            {
                var curve = new PointLine2d() { Points = points.ToList() };
                DrawCurve(paint, curve);
            }
            else
            {
                this.RenderPointsLine(paint, points);
                this.RenderCache.RenderCanvas();
            }
        }

        /// <summary>
        /// On the unclipped path the rectangle becomes a closed five-point chain. With x=0, y=0,
        /// width 2 and height 1: (0,0),(2,0),(2,1),(0,1),(0,0).
        /// </summary>
        public override void DrawRect(LcPaint paint, double x, double y, double width, double height)
        {
            if (this.ClipRegions.Count > 0)
            {
                DrawCurve(paint, new Rect2d() { Min = new Vector2(x, y), Max = new Vector2(x + width, y + height) });
            }
            else
            {
                var p1 = new Vector2(x, y);
                var p2 = new Vector2(x + width, y + height);
                var points = new[] { p1, new Vector2(x + width, y), p2, new Vector2(x, y + height), p1 };
                this.DrawPointsLine(paint, points);
            }
        }

        /// <summary>
        /// The vectors are cloned before the transform, so the caller's start and end stay
        /// unchanged.
        /// </summary>
        public override void DrawLine(LcPaint paint, Vector2 start, Vector2 end, Matrix3 matrix = null)
        {
            if (matrix != null)
            {
                start = start.Clone().ApplyMatrix3(matrix);
                end = end.Clone().ApplyMatrix3(matrix);
            }

            if (this.ClipRegions.Count > 0)
            {
                DrawCurve(paint, new Line2d(start, end));
            }
            else
            {
                this.DrawPointsLine(paint, new[] { start, end });
            }
        }

        /// <summary>
        /// This overload always goes through DrawCurve, which itself chooses between the clipped
        /// and the direct path.
        /// </summary>
        public override void DrawLine(LcPaint paint, Vector2 start, Vector2 end)
        {
            DrawCurve(paint, new Line2d(start, end));
        }

        /// <summary>
        /// Sampling density follows WcsToScrScale times the matrix's largest scale, so an arc
        /// enlarged by the matrix gets more points. The points are transformed in place before
        /// DrawPointsLine handles clipping.
        /// </summary>
        public override void DrawArc(LcPaint paint, Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise, Matrix3 matrix = null)
        {
            var maxScale = matrix != null ? matrix.GetMaxScale() : 1;
            var pts = Arc2d.GetPoints(-1, this.WcsToScrScale * maxScale, center, radius, startAngle, endAngle, isClockwise);
            if (matrix != null)
            {
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i].ApplyMatrix3(matrix);
                }
            }

            DrawPointsLine(paint, pts);
        }

        public override void DrawArc(LcPaint paint, Vector2 center, double radius, double startAngle, double endAngle, bool isClockwise)
        {
            Arc2d a = new();
            a.Center = center;
            a.Radius = radius;
            a.StartAngle = startAngle;
            a.EndAngle = endAngle;
            a.IsClockwise = isClockwise;
            DrawCurve(paint, a);
        }

        /// <summary>
        /// The unclipped path samples the ellipse itself and renders it as closed only when the
        /// sweep equals 2π within FloatEQ tolerance.
        /// </summary>
        public override void DrawEllipse(LcPaint paint, Vector2 center, double radiusX, double radiusY, double startAngle, double endAngle, double rotation, bool isClockwise)
        {
            if (this.ClipRegions.Count > 0)
            {
                var curve = new Ellipse2d(center.X, center.Y, radiusX, radiusY, startAngle, endAngle, isClockwise, rotation);
                DrawCurve(paint, curve);
            }
            else
            {
                var points = Ellipse2d.GetPoints(-1, this.WcsToScrScale, center, radiusX, radiusY, startAngle, endAngle, rotation, isClockwise);
                bool closed = Math.Abs(endAngle - startAngle).FloatEQ(Math.PI * 2);
                this.RenderPointsLine(paint, points, closed);
                this.RenderCache.RenderCanvas();
            }
        }

        /// <summary>
        /// 填充的图案是O中间扣除I的区域
        /// </summary>
        /// <param name="outLoop">外边界</param>
        /// <param name="innerLoops"></param>
        public override void DrawLoopWithHoles(LcPaint paint, Curve2d outLoop, params Curve2d[] innerLoops)
        {
            // The outer loop and every hole are sampled at the current screen precision before
            // rendering.
            var outPoints = outLoop.GetPoints(-1, this.WcsToScrScale);
            var holePoints = innerLoops.Select(h => h.GetPoints(-1, this.WcsToScrScale)).ToArray();

            if (this.ClipRegions.Count <= 0)
            {
                // RenderPolygonWithHoles fills the outer points minus the hole point arrays, and
                // RenderCanvas then flushes the result.
                this.RenderPolygonWithHoles(paint, outPoints, holePoints);
                this.RenderCache.RenderCanvas();
            }
        }

        #region CurveEx of render

        public override void DrawCurve(LcPaint paint, Curve2d curve, Matrix3 matrix)
        {
            // A null matrix counts as scale 1 for sampling precision.
            var maxScale = matrix != null ? matrix.GetMaxScale() : 1;

            if (this.ClipRegions.Count > 0)
            {
                this.RenderCurveWithClipRegion(paint, curve, this.ClipRegions, matrix, maxScale);
            }
            else
            {
                this.RenderCurve(paint, curve, matrix, maxScale);
            }

            this.RenderCache.RenderCanvas();
        }

        public override void DrawCurve(LcPaint paint, Curve2d curve, Vector2 offset = null)
        {
            if (this.ClipRegions.Count > 0)
            {
                this.RenderCurveWithClipRegion(paint, curve, this.ClipRegions, offset);
            }
            else
            {
                this.RenderCurve(paint, curve, offset);
            }

            this.RenderCache.RenderCanvas();
        }

        /// <summary>
        /// On the unclipped path every curve is rendered first and the cache is flushed once at the
        /// end, not after each curve.
        /// </summary>
        public override void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves, Vector2 offset = null)
        {
            if (this.ClipRegions.Count > 0)
            {
                this.RenderCurvesWithClipRegion(paint, curves, this.ClipRegions, offset);
            }
            else
            {
                foreach (var curve in curves)
                {
                    this.RenderCurve(paint, curve, offset);
                }
            }

            this.RenderCache.RenderCanvas();
        }

        public override void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves, Matrix3 matrix)
        {
            if (this.ClipRegions.Count > 0)
            {
                this.RenderCurvesWithClipRegion(paint, curves, this.ClipRegions, matrix);
            }
            else
            {
                // Unlike DrawCurve, this overload reads the matrix's scale without a null check,
                // so the unclipped path needs a non-null matrix.
                var maxScale = matrix.GetMaxScale();
                foreach (var curve in curves)
                {
                    this.RenderCurve(paint, curve, matrix, maxScale);
                }
            }

            this.RenderCache.RenderCanvas();
        }

        #endregion

        #region 文字绘制
        /// <summary>
        /// 绘制文本，如果本函数效率较慢，请使用DrawText2
        /// </summary>
        /// <param name="paint"></param>
        /// <param name="text"></param>
        /// <param name="matrix"></param>
        /// <param name="charBoxes"></param>
        public override void DrawText(LcTextPaint paint, string text, Matrix3 matrix, out List<Box3> charBoxes)
        {
            // charBoxes receives one entry per drawn character. In the SHX path the entries are in
            // text coordinates before rotation and matrix; in the TTF path they are the glyph
            // boxes before flipping.
            charBoxes = new List<Box3>();

            // A null Position means the text starts at the origin.
            var position = paint.Position ?? new Vector2();
            var rotation = MathEx.DegreeToRadian(paint.Rotation);
            var oblique = MathEx.DegreeToRadian(paint.Oblique);
            var widthFactor = paint.WidthFactor;

            var font = FontManager.GetFont(paint.FontName);

            var size = paint.Size;
            if (font is ShxFont shxFont)
            {
                var bigFont = FontManager.GetFont(paint.FontName2) as ShxFont;
                Vector2 penPos = position.Clone();

                var mat = new Matrix3();
                foreach (var c in text)
                {
                    //先取单字节否则取双字节
                    var code = c;
                    TextShape charShape = shxFont.GetTextShape(code, size);
                    // Single-byte shapes are tried first and the big font only when they are
                    // missing and FontName2 is an SHX font.
                    if (charShape == null && bigFont != null) charShape = bigFont.GetTextShape(code, size);
                    // Characters missing from both fonts fall back to a full-width question mark
                    // from the big font, or the main font when there is none, so the pen still
                    // advances by a width.
                    if (charShape == null) charShape = (bigFont ?? shxFont).GetTextShape('？', size);//绘图一个替代字符
                    // When even the substitute shape is missing, the character is skipped: no
                    // stroke, no box and no pen advance.
                    if (charShape == null) continue;

                    // MakeTranslation resets mat for each character. Rotation about the text
                    // position is then premultiplied, followed by the caller's matrix, so the
                    // translation is applied first and the caller's matrix last.
                    mat.MakeTranslation(penPos.X, penPos.Y);
                    if (!rotation.IsEqualZero(1e-8))
                    {
                        mat.Premultiply(new Matrix3().MakeRotationAround(position, rotation));
                    }
                    mat.Premultiply(matrix);

                    if (oblique.IsEqualZero(1e-8))
                    {
                        this.DrawTextShape(paint, charShape, mat);
                    }
                    else
                    {
                        this.DrawTextShapeWithInclination(paint, charShape, oblique, mat);
                    }

                    var penPosLast = penPos.Clone();
                    // The pen advances by glyph width plus WordSpace. With size 10, width 6 and
                    // WordSpace 1, a character at pen x 0 gets the box (0,0)-(7,10), and the next
                    // pen x is 7.
                    penPos.Add(charShape.Width + paint.WordSpace, 0);
                    var penPosCurr = penPos.Clone().Add(0, size);

                    charBoxes.Add(new Box3(penPosLast.ToVector3(), penPosCurr.ToVector3()));
                }
            }
            else if (font is TtfFont ttfFont)
            {
                //文字采用ThreeJs模型绘制以提升效率
                var paintNew = paint;

                var material = RenderMaterialManager.GetMaterial(paintNew, false);
                // Side 0 is the front side in three.js numbering, so triangles must face the
                // viewer; this is why the index order is reversed further down.
                material.side = 0;

                // Glyphs are laid out from the origin; the text position is applied later, in the
                // flip matrix.
                var penPos = new Vector2();
                var charShapeGeos = new ListEx<ShapeGeometry>();
                var textBox = new Box3();
                foreach (var c in text)
                {
                    double advanceWidth = 0;
                    var charShape = ttfFont.GetTextShape(c, size, paint.StrokeWidth);
                    if (charShape != null)
                    {
                        advanceWidth = ttfFont.GetAdvanceWidth(c, size);
                    }
                    else
                    {
                        charShape = ttfFont.GetTextShape('？', size, paint.StrokeWidth);//还是显示，绘图一个替代字符
                        advanceWidth = ttfFont.GetAdvanceWidth('？', size);
                    }

                    var charGeo = new ShapeGeometry(charShape.Shapes);
                    // Scaling after translation also scales the pen offset, so spacing shrinks or
                    // stretches with the glyphs: a glyph at pen x 10 with factor 0.8 starts at x
                    // 8.
                    charGeo.translate(penPos.X, penPos.Y, 0);

                    if (!widthFactor.FloatEQ(1))
                    {
                        charGeo.scale(widthFactor, 1, 1);
                    }

                    charGeo.computeBoundingBox();
                    charBoxes.Add(charGeo.boundingBox);
                    // textBox is the union of all glyph boxes; its center is the pivot for the
                    // flip below.
                    textBox.Union(charGeo.boundingBox);

                    charShapeGeos.Push(charGeo);

                    penPos.Add(advanceWidth, 0);
                }

                //所有的字绕中心点翻转180度
                var textCenter = textBox.GetCenter();
                foreach (var charShapeGeo in charShapeGeos)
                {
                    // Moves the text center to the origin, turns it by π about X (which negates y
                    // and z), moves it back, then shifts it to the text position. A point 3 above
                    // the center ends up 3 below it.
                    var m4 = new Matrix4()
                        .MakeTranslation(-textCenter.X, -textCenter.Y, -textCenter.Z)
                        .Premultiply(new Matrix4().MakeRotationX(Math.PI))
                        .Premultiply(new Matrix4().MakeTranslation(textCenter.X, textCenter.Y, textCenter.Z))
                        .Premultiply(new Matrix4().MakeTranslation(position.X, position.Y, 0));

                    //对gemetry的原理，第一个绘制的在下层不会被后面覆盖
                    Array.Reverse(charShapeGeo.index.intArray);

                    charShapeGeo.applyMatrix(m4);

                    if (!oblique.IsEqualZero(1e-8))
                    {
                        // The slant is applied after placement, about the baseline height
                        // position.Y.
                        charShapeGeo.Incline(oblique, position.Y);
                    }

                    // A fresh matrix applies rotation about the position first and the caller's
                    // matrix second.
                    m4 = new Matrix4();

                    if (!rotation.IsEqualZero(1e-8))
                    {
                        m4.Premultiply(new Matrix3().MakeRotationAround(position, rotation).ToMatrix4());
                    }

                    m4.Premultiply(matrix.ToMatrix4());

                    charShapeGeo.applyMatrix(m4);

                    // Each glyph becomes its own mesh stored under the paint; this path does not
                    // use RenderCache.
                    this.Add(paintNew, new LightMesh(new LightGeometry(charShapeGeo), material));
                }
            }
        }

        /// <summary>
        /// Draws text from shapes cached by TextManager, keyed by style, size, oblique, width
        /// factor, stroke width and character code. All vertices go into RenderCache through a
        /// shared transform, and the cache is flushed once per string.
        /// </summary>
        public override void DrawText2(LcTextPaint paint, string text, Matrix3 matrix)
        {
            //位置，角度，倾斜等参数
            var position = paint.Position;
            var rotation = MathEx.DegreeToRadian(paint.Rotation);
            var oblique = MathEx.DegreeToRadian(paint.Oblique);
            var widthFactor = paint.WidthFactor;
            var size = paint.Size;

            var font = FontManager.GetFont(paint.FontName);

            //初始化渲染缓冲与属性
            {
                // The paint must be set on the cache before lines or shapes are added to it.
                this.RenderCache.SetPaint(paint);
            }

            var key = new LcTextParams()
            {
                TextStyleName = paint.FontName,
                TextStyleName2 = paint.FontName2,
                Size = size,
                Oblique = oblique,
                WidthFactor = widthFactor,
                StrokeWidth = paint.StrokeWidth
            };

            // When there is a rotation, translate becomes the caller's matrix times the rotation
            // about the position, so vertices are rotated first.
            Matrix3 translate = matrix;
            if (!rotation.IsEqualZero(1e-8))
            {
                Matrix3 rot = new Matrix3().MakeRotationAround(position, rotation);
                rot.Premultiply(translate);
                translate = rot;
            }

            Vector2 off = position.Clone();
            // The lambda captures off, which is advanced after every character, so each
            // character's vertices get its own pen offset at the time of adding.
            var action = new Action<Vector2>(v =>
            {
                v.Add(off);
                v.ApplyMatrix3(translate);
            });

            for (int i = 0; i < text.Length; i++)
            {
                // key.Code is overwritten for every character, so the 'a' fallback does not carry
                // over to the next character.
                var c = key.Code = text[i];

                var tsInfo = TextManager.GetShapeNoClone(ref key);
                if (tsInfo == null)
                {
                    key.Code = 'a';//绘图一个替代字符
                    tsInfo = TextManager.GetShapeNoClone(ref key);
                }
                if (tsInfo == null) continue;

                var geoInfos = tsInfo.GeometryInfo;

                if (font is ShxFont)
                {
                    // Spaces add no geometry but still advance the pen below.
                    if (c != ' ')
                    {
                        for (int j = 0; j < geoInfos.Length; j++)
                        {
                            this.RenderCache.AddLine(geoInfos[j].shape.ToArray(), action);
                        }
                    }
                }
                else if (font is TtfFont)
                {
                    if (c != ' ')
                    {
                        for (int j = 0; j < geoInfos.Length; j++)
                        {
                            var shapeInfo = geoInfos[j];
                            this.RenderCache.AddShape(shapeInfo.shape, shapeInfo.holes, action);
                        }
                    }
                }

                // The advance uses the cached NormalBox width plus WordSpace.
                var charBox = tsInfo.NormalBox;
                var offsetX = charBox.Width + paint.WordSpace;
                off.Add(offsetX, 0);
            }

            this.RenderCache.RenderCanvas();
        }

        /// <summary>
        /// Builds one BufferGeometry from glyph outlines: SHX outlines become indexed line
        /// segments, TTF outlines become triangles. It uses a per-thread scratch vector for the
        /// point transforms.
        /// </summary>
        public static BufferGeometry GetGeometryByGeoInfo(LcFont font, ListEx<Shape.ShapePoints> geoInfos, Vector2 offsetVec, Matrix3 m3)
        {
            var g = new BufferGeometry();

            var pntUpper = ThreadContext.GetCurrThreadContext().Vector2;

            if (font is ShxFont)
            {
                var indices = new ListEx<int>();
                var positions = new ListEx<double>();
                for (int i = 0; i < geoInfos.Length; i++)
                {
                    var geoInfo = geoInfos[i];
                    var shape = geoInfo.shape;

                    // Three position values per vertex, so this is the index of the first vertex
                    // of this shape.
                    var indexOffset = positions.Length / 3;

                    for (int j = 0; j < shape.Length; j++)
                    {
                        pntUpper.Copy(shape[j]);
                        if (offsetVec != null)
                        {
                            pntUpper.Add(offsetVec);
                        }
                        if (m3 != null)
                        {
                            pntUpper.ApplyMatrix3(m3);
                        }

                        positions.Push(pntUpper.X, pntUpper.Y, 0);

                        // Joins consecutive points of a shape. Shapes of 3 and 2 points give the
                        // pairs (0,1),(1,2),(3,4), with no segment bridging two shapes.
                        if (j > 0)
                        {
                            indices.Push((indexOffset + j - 1), (indexOffset + j));
                        }
                    }
                }

                g.setAttribute("position", new Float32BufferAttribute(positions.ToArray(), 3, false), false);
                g.setIndex(indices.ToArray(), false);
            }
            else if (font is TtfFont)
            {
                var indices = new ListEx<int>();
                var positions = new ListEx<double>();
                var normals = new ListEx<double>();
                var uvs = new ListEx<double>();

                foreach (var geoInfo in geoInfos.ToArray())
                {
                    // Triangulates the outline with its holes; the positions produced are then
                    // transformed in place by m3. On this path m3 is required and offsetVec is not
                    // applied.
                    var shapeGeo = new ShapePointsGeometry(geoInfo.shape, geoInfo.holes);

                    var indexOffset = positions.Length / 3;

                    var pos = shapeGeo.attributes.get("position").array;
                    for (int i = 0; i < pos.Length; i += 3)
                    {
                        pntUpper.Set(pos[i], pos[i + 1]);
                        pntUpper.ApplyMatrix3(m3);
                        pos[i] = pntUpper.X;
                        pos[i + 1] = pntUpper.Y;
                    }

                    positions.Push(shapeGeo.attributes.get("position").array);
                    normals.Push(shapeGeo.attributes.get("normal").array);
                    uvs.Push(shapeGeo.attributes.get("uv").array);

                    // Shifts each glyph's indices past the vertices of the glyphs already pushed.
                    indices.Push(shapeGeo.index.intArray.Select(idx => idx + indexOffset).ToArray());
                }

                g.setIndex(indices.ToArray(), false);
                g.setAttribute("position", new Float32BufferAttribute(positions.ToArray(), 3, false), false);
                g.setAttribute("normal", new Float32BufferAttribute(normals.ToArray(), 3, false), false);
            }

            return g;
        }

        /// <summary>
        /// Applies the shape's own matrix first and the caller's matrix after it, then draws each
        /// polyline of the shape as a curve.
        /// </summary>
        public override void DrawTextShape(LcTextPaint paint, TextShape shape, Matrix3 matrix)
        {
            var m3 = matrix.Multiply(shape.Matrix);

            for (int i = 0; i < shape.PolyLines.Count; i++)
            {
                var polyline = shape.PolyLines[i];
                this.DrawCurve(paint, polyline, m3);
            }
        }

        private static Action<Vector2> nullAction;

        /// <summary>
        /// Each polyline is rendered untransformed and slanted about y=0 in the shape's own frame.
        /// Only then are the matrix's translation, rotation and scale put onto the object, so the
        /// slant does not follow the rotated axes. Sampling uses the matrix's largest scale.
        /// </summary>
        public override void DrawTextShapeWithInclination(LcTextPaint paint, TextShape shape, double oblique, Matrix3 matrix)
        {
            matrix.Multiply(shape.Matrix);

            matrix.GetScaleAndAngle(out var scaleVec, out var rotation);

            var maxScale = matrix != null ? matrix.GetMaxScale() : 1;

            var translateVec = matrix.GetTranslateVector();

            for (int i = 0; i < shape.PolyLines.Count; i++)
            {
                var polyline = shape.PolyLines[i];
                // nullAction leaves the points in the shape frame; the transform is carried by the
                // object's position, rotation and scale instead.
                this.RenderCurve(paint, polyline, nullAction, maxScale);

                //不需要对原始的matrix再进行缩放，但坐标采用的是matrix
                var obj = this.RenderCache.RenderObjs().FirstOrDefault();

                var geo = (obj as IGeometry).getGeometry();
                geo.Incline(oblique, 0);

                if (obj != null)
                {
                    if (translateVec != null)
                        obj.position.Set(translateVec.X, translateVec.Y, double.NaN);

                    obj.RotateZ(rotation);

                    if (scaleVec != null)
                        obj.scale.Set(scaleVec.X, scaleVec.Y, 1);
                }

                Add(paint, obj);
            }
        }
        #endregion

        #region BitMap

        public override void DrawRectPlane(LcPaint paint, double x, double y, double width, double height, double rotationAngleDegrees = 0, double fontHeight = 0)
        {
            var p1 = new Vector2(x, y);

            // The rectangle's length is the diagonal of width and height minus half the font
            // height, and its height is the font height. With width 3, height 4 and fontHeight 2,
            // the length is 4 and the unrotated corners are (x,y),(x+4,y),(x+4,y+2),(x,y+2).
            var p2 = RotatePoint(new Vector2(x + Math.Sqrt(width * width + height * height) - fontHeight / 2, y + fontHeight), new Vector2(x, y), rotationAngleDegrees);

            var points = new[] { p1, RotatePoint(new Vector2(x + Math.Sqrt(width * width + height * height) - fontHeight / 2, y), new Vector2(x, y), rotationAngleDegrees),
                            p2,
                            RotatePoint(new Vector2(x, y + fontHeight), new Vector2(x, y), rotationAngleDegrees),
                            p1 };

            if (points[0] != points.Last())
            {
                points = points.Select(p => p).ToListEx().Push(points[0]).ToArray();
            }
            // Standard 2D rotation about a center point; 90 degrees maps (1,0) about the origin to
            // (0,1).
            Vector2 RotatePoint(Vector2 point, Vector2 center, double angleDegrees)
            {
                // 将角度转换为弧度
                double angleRadians = angleDegrees * Math.PI / 180;
                // 计算旋转后的坐标
                double cosTheta = Math.Cos(angleRadians);
                double sinTheta = Math.Sin(angleRadians);
                double translatedX = point.X - center.X;
                double translatedY = point.Y - center.Y;
                double newDeltaX = translatedX * cosTheta - translatedY * sinTheta;
                double newDeltaY = translatedX * sinTheta + translatedY * cosTheta;
                double newX = newDeltaX + center.X;
                double newY = newDeltaY + center.Y;
                // 返回旋转后的点
                return new Vector2(newX, newY);
            }
            LightObject3D obj = null;
            // The closed outline is filled as a single mesh with the paint's material.
            obj = new LightMesh(new ThreeJs4Net.Shape(points.ToListEx()), RenderMaterialManager.GetMaterial(paint));
            Add(paint, obj);
        }

        public override void DrawBitMap(LcPaint paint, Bitmap bitMap, double translateX, double translateY)
        {
            // Translates every image corner by the given offset.
            DrawBitMap(paint, bitMap, p => p.Add(translateX, translateY));
        }

        public override void DrawBitMap(LcPaint paint, Bitmap bitMap, Matrix3 mat)
        {
            // Applies the matrix to every image corner.
            DrawBitMap(paint, bitMap, p => p.ApplyMatrix3(mat));
        }

        /// <summary>
        /// Maps the image onto a quad whose corners start at pixel coordinates and then pass
        /// through transform. UVs come from the untransformed corners, so the texture spans the
        /// quad corner to corner: in a 200×100 image the corner (200,100) gets UV (1,1).
        /// </summary>
        public override void DrawBitMap(LcPaint paint, Bitmap bitMap, Action<Vector2> transform)
        {
            var material = RenderMaterialManager.GetMaterial(paint, bitMap);

            var imageWidth = bitMap.Width;
            var imageHeight = bitMap.Height;

            //左下角在Image像素坐标系中和实际坐标系中均为零
            var points = new[] { new Vector2(0, 0), new Vector2(imageWidth, 0), new Vector2(imageWidth, imageHeight), new Vector2(0, imageHeight) };

            var geo = new LightGeometry(6, 1, 4, true, false, false, true);
            for (int i = 0; i < points.Length; i++)
            {
                var point = points[i];
                var xUV = point.X;
                var yUV = point.Y;
                // transform changes the point in place, which is why the UV values are read before
                // it runs.
                transform(point);

                geo.Position[i * 3] = point.X;
                geo.Position[i * 3 + 1] = point.Y;
                geo.Position[i * 3 + 2] = 0;

                geo.Uv[i * 2] = xUV / imageWidth;
                geo.Uv[i * 2 + 1] = yUV / imageHeight;

                geo.Normal[i * 3] = 0;
                geo.Normal[i * 3 + 1] = 0;
                geo.Normal[i * 3 + 2] = 1;
            }

            // Two triangles (0,1,2) and (0,2,3), counter-clockwise in image coordinates, cover the
            // quad and face +z, matching the normals.
            geo.Index[0] = 0;
            geo.Index[1] = 1;
            geo.Index[2] = 2;

            geo.Index[3] = 0;
            geo.Index[4] = 2;
            geo.Index[5] = 3;

            // One draw range covers all six indices with material index 0.
            geo.DrawRanges[0] = new GeoGrpItem { Start = 0, Count = 6, MaterialIndex = 0 };
            Add(paint, new LightMesh(geo, RenderMaterialManager.GetMaterial(paint, bitMap)));
        }

        #endregion
    }
}
