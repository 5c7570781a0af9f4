/*
 * Provides the shared machinery for interactive element actions on a drawing viewport: lifecycle,
 * keyboard hooks, paint creation, grip and snap support, auxiliary preview geometry and arrowhead
 * shapes. StartAction attaches key handlers and registers the instance as the viewport's create
 * drawer. EndAction undoes both once, clears any selection, resets the command controller's method
 * and step, and sets isFinish, which also ends the polling loop in WaitFinish. Paints flow from
 * GetDrawPen through GetPaint, which caches them per document under a composite string key, into
 * CreatePaint. Subclasses override the empty virtual hooks for drawing, creating, dragging and
 * properties, and every instance shares the static auxiliary geometry properties and RefStack.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public abstract class ElementAction : ViewPortRtAction, AlbeDor.Runtime.IPropertyObserver, ICreateDrawer,IElementDrawingTabMenu
    {
        /// <summary>
        /// Created anew on each WaitFinish call; cancelling it stops the polling loop, and its
        /// token is also passed to Task.Run.
        /// </summary>
        protected System.Threading.CancellationTokenSource cts;
        /// <summary>
        /// Set to true by EndAction after its one-time teardown; it guards against a repeated
        /// teardown and is the other exit condition of WaitFinish.
        /// </summary>
        protected bool isFinish;
        /// <summary>
        /// Static, so all actions share one value; both DrawingGauxiliaryLine overloads overwrite
        /// it with the last line they drew.
        /// </summary>
        public static AlbeDor.MathLib.Line2d AuxiliaryLine2D { get; set; }
        /// <summary>
        /// Static and shared; DrawingGauxiliaryAngle replaces it on each call.
        /// </summary>
        public static AlbeDor.MathLib.Arc2d AuxiliaryArc2D { get; set; }
        /// <summary>
        /// Static like the two above, so all instances read and write the same value.
        /// </summary>
        public static AlbeDor.MathLib.Line2d RectLengthLine2D { get; set; }
        public static string CurrentEditValue { get; set; }
        private LcDimStyle dimStyle;
        /// <summary>
        /// docEditor must be a DrawingEditRuntime: otherwise the as-cast yields null, and reading
        /// ActiveViewportRt from it throws before the base constructor runs.
        /// </summary>
        protected ElementAction(AlbeDor.Runtime.IDocumentEditor docEditor) : base((docEditor as DrawingEditRuntime).ActiveViewportRt)
        { }
        /// <summary>
        /// Leaves the viewport unset; SetViewport must be called before StartAction, AttachEvents
        /// or any member that reads vportRt.
        /// </summary>
        protected ElementAction()
        { }
        /// <summary>
        /// Returns this so the call can be chained right after construction.
        /// </summary>
        public ElementAction SetViewport(ViewportRuntime vportRt) { SetViewPort(vportRt);return this; }
        /// <summary>
        /// Only the key-down and key-up slots receive handlers; DetachEvents passes the same two
        /// method groups, so the same handlers are removed.
        /// </summary>
        protected void AttachEvents()
        {
            vportRt.Control.AttachEvents(null, null, null, OnViewportKeyDown, OnViewportKeyUp, null, null, null);
        }
        /// <summary>
        /// Completes when isFinish becomes true or cts is cancelled; the loop body is empty, so the
        /// pool thread keeps re-checking both conditions until one holds. If isFinish is already
        /// true it returns at once, and a token cancelled before the task starts makes the await
        /// throw.
        /// </summary>
        protected async Task WaitFinish()
        {
            cts = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {
                while (!cts.Token.IsCancellationRequested && !isFinish)
                {
                }
            }, cts.Token);
        }
        /// <summary>
        /// AttachEvents passes null for every mouse slot, so this hook is not reached through it.
        /// </summary>
        protected virtual void OnViewportMouseEvent(string type, MouseEventRuntime e)
        {

        }
        /// <summary>
        /// Viewport key hooks, empty by default; these are the two handlers AttachEvents and
        /// DetachEvents pass to the control.
        /// </summary>
        protected virtual void OnViewportKeyDown(AlbeDor.Runtime.KeyEventRuntime e)
        { }
        protected virtual void OnViewportKeyUp(AlbeDor.Runtime.KeyEventRuntime e)
        { }
        /// <summary>
        /// Input key hooks, empty by default and not wired by AttachEvents.
        /// </summary>
        protected virtual void OnInputKeyDown(AlbeDor.Runtime.KeyEventRuntime e)
        { }
        protected virtual void OnInputKeyUp(AlbeDor.Runtime.KeyEventRuntime e)
        {
        }
        /// <summary>
        /// Nothing is awaited, so the returned task is already complete when StartAction returns;
        /// currExcuteName is set first so it is in place while StartAction runs.
        /// </summary>
        public async Task StartCreating()
        {
            currExcuteName = "Creating";
            StartAction();
        }
        /// <summary>
        /// The base start runs first, then key handlers are attached and this instance is
        /// registered through SetCreateDrawer; EndAction reverses the last two.
        /// </summary>
        public override void StartAction()
        {
            base.StartAction();
            AttachEvents();
            vportRt.SetCreateDrawer(this);
        }
        public void EndCreating()
        {
            EndAction();
        }
        /// <summary>
        /// The isFinish guard makes the teardown run once even if EndAction is called again, while
        /// base.EndAction still runs on every call.
        /// </summary>
        public override void EndAction()
        {
            if (!isFinish)
            {
                vportRt.SetCreateDrawer(null);
                DetachEvents();
               
                // Grips are cleared only when something is selected, and before the selection
                // itself is cleared.
                if (docRt.Action.SelectedElements.Count > 0)
                {
                    vportRt.ClearElementGrips();
                    docRt.Action.ClearSelects();
                }
                // Both are reset to null, so the command controller keeps no method or step of
                // this action after it ends.
                commandCtrl.SetCurMethod(null);
                commandCtrl.SetCurStep(null);
                // Also lets a pending WaitFinish loop exit.
                isFinish = true;
            }
            base.EndAction();
        }

        //AlbeDor3中的线宽是通过属性传进来的，所以需要关系映射，转化为实际的长度值
        public float GetLineType(string strName)
        {
            // The table maps each LW name to its digits read as hundredths, e.g. "LW025" gives
            // 0.25f and "LW211" gives 2.11f; ByLayer, ByBlock, Default, "LW000" and any unknown or
            // null name give 0.
            float width = 0;
            switch (strName)
            {
                case "ByLayer":
                    width = 0.0f; break;
                case "ByBlock":
                    width = 0.0f; break;
                case "Default":
                    width = 0.0f; break;
                case "LW000":
                    width = 0.00f; break;
                case "LW005":
                    width = 0.05f; break;
                case "LW009":
                    width = 0.09f; break;
                case "LW013":
                    width = 0.13f; break;
                case "LW015":
                    width = 0.15f; break;
                case "LW018":
                    width = 0.18f; break;
                case "LW020":
                    width = 0.20f; break;
                case "LW025":
                    width = 0.25f; break;
                case "LW030":
                    width = 0.30f; break;
                case "LW035":
                    width = 0.35f; break;
                case "LW040":
                    width = 0.40f; break;
                case "LW050":
                    width = 0.50f; break;
                case "LW053":
                    width = 0.53f; break;
                case "LW060":
                    width = 0.60f; break;
                case "LW070":
                    width = 0.70f; break;
                case "LW080":
                    width = 0.80f; break;
                case "LW090":
                    width = 0.90f; break;
                case "LW100":
                    width = 1.00f; break;
                case "LW106":
                    width = 1.06f; break;
                case "LW120":
                    width = 1.20f; break;
                case "LW140":
                    width = 1.40f; break;
                case "LW158":
                    width = 1.58f; break;
                case "LW200":
                    width = 2.00f; break;
                case "LW211":
                    width = 2.11f; break;
                default:
                    width = 0.0f; break;
            }
            return width;
        }


        /// <summary>
        /// Resolves the document's active color: ByLayer takes the active layer's color, ByBlock
        /// and any text that does not parse as an unsigned integer fall back to 0xFF000000, and a
        /// numeric string is used directly as the ARGB value.
        /// </summary>
        public LcPaint GetAuxDrawPen()
        {
            uint color;
            string pcolor = docRt.Document.ActiveColor;
            if (pcolor == "ByLayer")
            {
                color = docRt.Document.ActiveLayer.Color;
            }
            else if (pcolor == "ByBlock")
            {
                color = 0xFF000000;
            }
            else
            {
                if (uint.TryParse(pcolor, out var argb))
                {
                    color = argb;
                }
                else
                {
                    color = 0xFF000000;
                }
            }

            // The preview pen always uses alpha 20 whatever the resolved color, so the same color
            // gives a much fainter stroke here than in GetDrawPen.
            int alpha = 20;
            return new ThreeJs4Net.LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(color).SetAlpha(alpha),
                IsStroke = true

            };
        }

        /// <summary>
        /// Returns a shared LcPaint from docRt.DrawPenCache and builds one only when no paint
        /// exists for the key; a change to a returned paint reaches every later caller with the
        /// same key, which is why GetDrawPen clones before tinting.
        /// </summary>
        public static LcPaint GetPaint(AlbeDor.Runtime.DocumentRuntime docRt,uint color,int alpha, string lineType,double lineScale, bool isStorke = true, RenderByBlockEnum byBlockState=RenderByBlockEnum.None)
        {
            char split = '@';
            // Every parameter goes into the key, with a null lineType written as empty; e.g. color
            // 4278190080, alpha 255, no line type, scale 1000, stroke and None give
            // "4278190080@255@@1000@True@None".
            string cKey = $"{color}{split}{alpha}{split}{lineType??""}{split}{lineScale}{split}{isStorke}{split}{byBlockState}";
            ThreeJs4Net.LcPaint paint = docRt.DrawPenCache.GetOrAdd(cKey, (cKey) =>
            {
                // The factory rebuilds the arguments by splitting the key on '@'; byBlockState is
                // not parsed back but taken from the enclosing call, which matches because it is
                // already part of the key.
                var strs = cKey.Split(split);
                var _color =  uint.Parse(strs[0]);
                int _alpha = int.Parse(strs[1]);
                string _lineType = strs[2];
                double _lineScale = double.Parse(strs[3]);
                bool _IsStorke = bool.Parse(strs[4]);

                ThreeJs4Net.LcPaint paint = CreatePaint(docRt.Document, _color, _alpha, _lineType, _lineScale, _IsStorke, byBlockState);

                return paint;
            });
            return paint;
        }
        /// <summary>
        /// A null or empty name, "Continuous" or "连续" leaves typeDef null, so the paint gets no
        /// dash pattern; other names are looked up in doc.LineTypes, and a lookup without a
        /// Definition also leaves it null.
        /// </summary>
        public  static LcPaint CreatePaint(AlbeDor.Core.LcDocument doc, uint color, int alpha, string lineType,double lineScale, bool isStroke, RenderByBlockEnum byBlockState = RenderByBlockEnum.None)
        {
            LcLineTypeCommonDefinition typeDef = null;
            if (!string.IsNullOrEmpty(lineType) && lineType != "Continuous" && lineType!="连续")
            {
                typeDef  = doc.LineTypes[lineType]?.Definition;
            }

            LcPaint paint = CreatePaint(doc,color, alpha, typeDef, lineScale, isStroke, byBlockState);
  
            return paint;
        }
        /// <summary>
        /// The color's alpha is replaced by the alpha argument; when lineTypeDef is present, its
        /// name, dash commands (an empty array when null), length, shape flag and text-shape info
        /// are copied into a RenderLineType.
        /// </summary>
        public static LcPaint CreatePaint(AlbeDor.Core.LcDocument doc, uint color, int alpha, LcLineTypeCommonDefinition lineTypeDef, double lineScale, bool isStroke, RenderByBlockEnum byBlockState = RenderByBlockEnum.None)
        {
            var paint = new ThreeJs4Net.LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(color).SetAlpha(alpha),
                IsStroke = isStroke
            };

            if (lineTypeDef != null)
            {
                paint.LineType = new ThreeJs4Net.RenderLineType()
                {
                    Name = lineTypeDef.Name,
                    DrawCommands = lineTypeDef.DrawCommands ?? Array.Empty<double>(),
                    Length = lineTypeDef.Length,
                    IsShape = lineTypeDef.IsShape,
                    TextShapeInfo = lineTypeDef.TextShapeLTInfos
                };
            }
            // A scale of exactly 0 is stored as 1, so a zero scale still renders the pattern at
            // unit scale.
            paint.LineTypeScale = lineScale == 0 ? 1  : lineScale;
            paint.RenderByBlockState = byBlockState;
            return paint;
        }
 
        /// <summary>
        /// Builds the element's pen from its line type, scale, color, transparency and layer lock,
        /// reusing the cached paint where possible, and returns a tinted copy when the element is
        /// selected.
        /// </summary>
        public virtual LcPaint GetDrawPen(LcElement element, bool isStroke = true)
        {
            var doc = docRt.Document;
            LcLineType lineType = element.GetLineType()  ;

            // A line type whose definition has length 0 is treated as none, so GetPaint receives a
            // null name and the paint gets no dash pattern.
            if (lineType is { Definition.Length: 0.0 })
            {
                lineType = null;
            }
            var lineScale = element.LineTypeScale;
            //线型比例要乘以1000才正确显示？
            lineScale *= 1000;

            uint colorValue = element.GetColorValue();
            var tContent = element.GetTransparencyValue().ToByteValue();
            // Transparency is subtracted from the document's full alpha, so a transparency byte of
            // 0 gives LcDocument.Alpha.
            int alpha =  LcDocument.Alpha - (int)tContent;
            // Elements on a locked layer are drawn at full LcDocument.Alpha, whatever their own
            // transparency.
            if (element.GetLayerValue() != null && element.GetLayerValue().IsLocked)
                alpha = LcDocument.Alpha;

            LcPaint drawPen = GetPaint(docRt, colorValue, alpha, lineType?.Name, lineScale, isStroke,element.ByBlockState);

            if (element.IsSelected)
            {
                // The cached paint is cloned before tinting, so the shared cache entry keeps its
                // original color.
                var pen = drawPen.Clone();
                // Ratio 0.5 mixes the element color and the selection color in equal parts on R, G
                // and B, and the element color's alpha is kept.
                pen.Color = BlendColor(pen.Color, AlbeDor.Runtime.Constants.SelectedPen.Color, 0.5);
                return pen;
            }
            else
            {
                return drawPen;
            }
        }
        /// <summary>
        /// Linear blend per channel after clamping ratio to [0, 1]; e.g. R values 1.0 and 0.0 at
        /// ratio 0.25 give 0.75, and a ratio of 3 acts as 1, returning c2's RGB with c1's alpha.
        /// </summary>
        public static Color BlendColors(Color c1, Color c2, double ratio)
        {
            ratio = Math.Max(Math.Min(ratio, 1), 0);
            double r = c1.R* (1 - ratio) + c2.R* ratio;
            double g = c1.G * (1 - ratio) + c2.G * ratio;
            double b = c1.B * (1 - ratio) + c2.B * ratio;
            double a = c1.A;
            return new Color(r, g, b, a);
        }
        /// <summary>
        /// Instance wrapper over BlendColors.
        /// </summary>
        public Color BlendColor(Color c1, Color c2, double ratio)
        {
            return BlendColors(c1, c2, ratio);
        }
        /// <summary>
        /// 预览显示辅助线
        /// </summary>
        /// <param name="canvas"></param>
        public virtual void DrawAuxLines(ThreeJs4Net.LcCanvas2d canvas)
        { }
        /// <summary>
        /// 预览显示
        /// </summary>
        /// <param name="canvas"></param>
        public virtual void DrawTemp(ThreeJs4Net.LcCanvas2d canvas)
        { }
        /// <summary>
        /// Creation hooks, each empty here; each overload receives the element plus the transform
        /// data of one edit mode: a matrix, a mirror angle, a base point with a scale factor, or a
        /// scale vector.
        /// </summary>
        public virtual void CreateElement(LcElement element, AlbeDor.MathLib.Matrix3 matrix)
        { }
        /// <summary>
        /// 创建分割线
        /// </summary>
        /// <param name="polyCurves"></param>
        public virtual void CreatePolyLine(List<AlbeDor.MathLib.Curve2d> polyCurves)
        {
        }
        public virtual void CreateMirrorElement(LcElement element, AlbeDor.MathLib.Matrix3 matrix,double mirrAngel)
        { }
        public virtual void CreateElement(LcElement element, AlbeDor.MathLib.Vector2 basePoint,double scaleFactor)
        { }
        public virtual void CreateElement(LcElement element, double scaleFactor, AlbeDor.MathLib.Matrix3 matrix)
        { }
        public virtual void CreateElement(LcElement element, AlbeDor.MathLib.Vector2 basePoint, AlbeDor.MathLib.Vector2 scaleVector)
        { }
        /// <summary>
        /// Turns the offset into a translation matrix and forwards it to the matrix overload, so
        /// subclasses can override only that one.
        /// </summary>
        public virtual void Draw(LcCanvas2d canvas, LcElement element, AlbeDor.MathLib.Vector2 offset)
        {
            Draw(canvas, element, AlbeDor.MathLib.Matrix3.GetTranslate(offset));
        }
        public virtual void Draw(LcCanvas2d canvas, LcElement element, AlbeDor.MathLib.Matrix3 matrix)
        {
        }
        /// <summary>
        /// Detaches only the key handlers; create-drawer reset, selection clearing and the isFinish
        /// flag are handled in EndAction, not here.
        /// </summary>
        public override void Cancel()
        {
            DetachEvents();
            base.Cancel();
        }
        protected void DetachEvents()
        {
            vportRt.Control.DetachEvents(null, null, null, OnViewportKeyDown, OnViewportKeyUp, null, null, null);
        }
        #region 夹点
        /// <summary>
        /// For an IConnect element, returns an arrow grip for each connector that has not
        /// connected, placed 20 screen units along the connector's direction; e.g. with
        /// ScrToWcsScale 0.5 the grip sits 10 world units from the connector point. Other elements
        /// yield null, and an element whose connectors are all connected yields an empty array.
        /// </summary>
        public virtual ControlGrip[] GetControlGrips(LcElement element)
        {
            if(element is IConnect connect)
            {
                ListEx<ControlGrip> grips = new();
                for (int i = 0; i < connect.Connectors.Length; i++)
                {
                    var connector = connect.Connectors[i];
                    if (!connector.HasConnected)
                    {
                        ControlGrip grip = new ControlGrip()
                        {
                            Element = element,
                            Name = connector.Name,
                            Position = connector.Point.ToVector2().AddScaledVector(connector.Direction.ToVector2(), 20 * vportRt.Canvas2d.ScrToWcsScale),
                            Data = connector,
                            Shape = GripShape.Arrow,
                            Angle = connector.Direction.ToVector2().Angle()
                        };
                        grips.Push(grip);
                    }
               
                }
                return grips.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Grip drag hooks, empty by default.
        /// </summary>
        public virtual void StartDragGrip(LcElement element,ControlGrip grip)
        {
           
        }
        public virtual void SetDragGrip(LcElement element, ControlGrip grip, AlbeDor.MathLib.Vector2 position,bool isEnd)
        { }
        public virtual void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        { }
        #endregion

        #region 属性显示
        /// <summary>
        /// The element type argument is ignored by default, and the parameterless overload decides
        /// the result.
        /// </summary>
        public virtual List<PropertyObserver> GetPropertyObservers(ElementType eleType = null)
        {
            return GetPropertyObservers();
        }
        /// <summary>
        /// Returns an empty list by default, so an action without overrides shows no properties.
        /// </summary>
        public virtual List<PropertyObserver> GetPropertyObservers()
        {
            return new();
        }
        #endregion
        #region 绘制方式
        /// <summary>
        /// index must lie within methods; the chosen method is both handed to commandCtrl and
        /// returned.
        /// </summary>
        public LcCreateMethod SetCurMethod(LcCreateMethod[] methods, int index)
        {
            commandCtrl.SetCurMethod(methods[index]);
            return methods[index];
        }
        #endregion
        #region 交互步骤
        /// <summary>
        /// stepIdx must lie within method.Steps and defaults to the first step.
        /// </summary>
        public LcCreateStep SetCurStep(LcCreateMethod method, int stepIdx = 0)
        {
            commandCtrl.SetCurStep(method.Steps[stepIdx]);
            return method.Steps[stepIdx];
        }
        #endregion
        #region  对象捕捉
        /// <summary>
        /// Collects reference points for perpendicular snapping and maps each into the space
        /// matrix3 maps from, by applying its inverse to a clone so the source points stay
        /// unchanged.
        /// </summary>
        protected List<Vector2> GetPerPoints(Matrix3 matrix3)
        {
            Matrix3 matrix3Inv = matrix3.Clone();
            matrix3Inv.Invert();
            List<Vector2> perPoints = new List<Vector2>();
            // The document's previous snap point, if set, is the first candidate.
            if(docRt.Document.SnapPrePoint!=null)
            {
                perPoints.Add(docRt.Document.SnapPrePoint.Clone().ApplyMatrix3(matrix3Inv));
            }

            // While a grip is being dragged, the first selected grip's position is added, then for
            // each grip the end of its segment that it does not move.
            if (vportRt.CheckStatus(ViewportStatus.DragGrip) && vportRt.SelectedGrips != null)
            {
                perPoints.Add(vportRt.SelectedGrips[0].Position.Clone().ApplyMatrix3(matrix3Inv));

                foreach (var grip in vportRt.SelectedGrips)
                {
                    if (grip.Element.GetCurve() is Curve2d curve)
                    {
                        // A line grip named Start adds the line's End and one named End adds its
                        // Start, i.e. the endpoint that stays put.
                        if (curve is Line2d)
                        {
                            string name = grip.Name;
                            if (name == "Start")
                            {
                                perPoints.Add((curve as Line2d).End.Clone().ApplyMatrix3(matrix3Inv));
                            }
                            else if (name == "End")
                            {
                                perPoints.Add((curve as Line2d).Start.Clone().ApplyMatrix3(matrix3Inv));
                            }
                        }
                        else if (curve is Polyline2d pline && int.TryParse(System.Text.RegularExpressions.Regex.Replace(grip.Name, @"[^0-9]+", ""), out var idx) && grip.Name.StartsWith("Line"))
                        {
                            // Polyline grips are handled only when the name starts with "Line";
                            // all non-digits are stripped to get the segment index, e.g.
                            // "Line12End" gives 12. A start grip adds its segment's end and then
                            // the previous segment's start.
                            if (grip.Name.EndsWith("Start"))
                            {
                                Vector2 endVer = (pline.Curve2ds[idx] as Line2d).End.Clone().ApplyMatrix3(matrix3Inv);
                                if (!perPoints.Contains(endVer))
                                {
                                    perPoints.Add(endVer);
                                }

                                // On a closed polyline index -1 wraps to the last segment, e.g.
                                // "Line0Start" on a closed 4-segment polyline adds segment 0's end
                                // and segment 3's start; on an open one nothing more is added.
                                idx -= 1;
                                if (idx < 0 && pline.IsClosed)
                                {
                                    idx = pline.Curve2ds.Count - 1;
                                }

                                if (idx >= 0)
                                {
                                    if (pline.Curve2ds[idx] is Line2d seg)
                                    {
                                        var start = seg.Start.Clone().ApplyMatrix3(matrix3Inv);
                                        if (!perPoints.Contains(start))
                                        {
                                            perPoints.Add(start);
                                        }
                                    }
                                }
                            }
                            else if (grip.Name.EndsWith("End"))
                            {
                                // An end grip adds its segment's start and then the next segment's
                                // end; on a closed polyline the index past the last wraps to 0,
                                // e.g. "Line3End" of 4 closed segments adds segment 3's start and
                                // segment 0's end.
                                Vector2 startVer = (pline.Curve2ds[idx] as Line2d).Start.Clone().ApplyMatrix3(matrix3Inv);
                                if (!perPoints.Contains(startVer))
                                {
                                    perPoints.Add(startVer);
                                }
                                idx += 1;
                                if (idx >= pline.Curve2ds.Count && pline.IsClosed)
                                {
                                    idx = 0;
                                }
                                if (idx < pline.Curve2ds.Count)
                                {
                                    if (pline.Curve2ds[idx] is Line2d seg)
                                    {
                                        var end = seg.End.Clone().ApplyMatrix3(matrix3Inv);
                                        if (!perPoints.Contains(end))
                                        {
                                            perPoints.Add(end);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return perPoints;
        }

        public static class SR
        {
            public const string PointError = "需要点或选项关键字。";
        }

        /// <summary>
        /// Static, so all actions push to and pop from the same stack.
        /// </summary>
        public static System.Collections.Generic.Stack<LcContainerRef> RefStack { get; }= new System.Collections.Generic.Stack<LcContainerRef>();
        /// <summary>
        /// Returns the snap candidate on the element nearest to point, or null when object snap is
        /// off or no curve of the element yields a point.
        /// </summary>
        public virtual SnapPointResult SnapPoint(SnapRuntime snapRt, LcElement element, Vector2 point, double maxDistance, bool IsReturn, Matrix3 matrix3)
        {
            var snapSetting = SnapSettings.Current;
            var result = new SnapPointResult()
            {
                Element = element
            };

            if (snapSetting.ObjectOn)
            {
                List<Vector2> perPoints = new List<Vector2>();
                // Perpendicular reference points are gathered only when a perpendicular snap type
                // is enabled; otherwise the curves get an empty list.
                if (snapSetting.PointType.Has(SnapPointType.NearestPer) || snapSetting.PointType.Has(SnapPointType.PerpendicularAndExtension))
                    perPoints = GetPerPoints(matrix3);

                Dictionary<Curve2d, (SnapPointType, Vector2)> adaptResult = new Dictionary<Curve2d, (SnapPointType, Vector2)>();
                // The search square is centered on point with side 2 × maxDistance, e.g.
                // maxDistance 5 at (0,0) spans (-5,-5) to (5,5).
                var polygon = new Box2().SetFromCenterAndSize(point, new Vector2(maxDistance * 2, maxDistance * 2)).ToPolygon();
                foreach (var curve in element.GetCurves())
                {
                    // Each curve reports at most one type and point, and a null point drops the
                    // curve.
                    var (newType, newPoint) = curve.SnapPoint(point, perPoints, maxDistance, snapSetting.PointType, polygon);
                    if (newPoint != null)
                    {
                        adaptResult.Add(curve, (newType, newPoint));
                    }
                }

                // Candidates are re-keyed by point so the nearest can be picked by its distance to
                // the query point.
                CustomDictionary<Vector2, SnapPointType> adaptResult2 = new CustomDictionary<Vector2, SnapPointType>();
                foreach (var item in adaptResult)
                {
                    adaptResult2.Add(item.Value.Item2, item.Value.Item1);
                }

                if (adaptResult2.Count > 0)
                {
                    var finallyResult = adaptResult2.OrderBy(r => r.Key.DistanceTo(point))
                        .Select(r => (r.Value, r.Key)).First();

                    // The source curve is found again by matching the chosen (type, point) tuple
                    // against the per-curve results.
                    Curve2d snapCurve = adaptResult.FirstOrDefault(r => r.Value == finallyResult).Key;

                    // The chosen point is cloned and transformed by matrix3, so the result does
                    // not hold the curve's own vector.
                    result.Point = finallyResult.Item2.Clone().ApplyMatrix3(matrix3);
                    result.Type = finallyResult.Item1;
                    result.Curves.Add(new SnapRefCurve(finallyResult.Item1, snapCurve));
                }
            }

            if (result.Point != null)
            {
                return result;
            }
            return null;
        }
        /// <summary>
        /// Returns null by default, meaning no interaction snap.
        /// </summary>
        public virtual SnapPointResult SnapInteraction(SnapRuntime snapRt, List<LcElement> elements, Vector2 point, double maxDistance, bool IsReturn)
        {
            return null;
        }
        #endregion
        /// <summary>
        /// startPoint 尖端
        /// 画三角形（箭头）
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <param name="hight"></param>
        public static AlbeDor.MathLib.Polygon2d CreateTriangle(Vector2 startPoint, Vector2 endPoint, double hight, bool reverse = false)
        {
            // vertices[2] is the tip at startPoint; the base midpoint p lies hight away along the
            // axis, away from endPoint by default and toward it when reverse is set, and the two
            // base corners sit hight / 6 on either side, so the base is hight / 3 wide.
            Vector2[] vertices = new Vector2[3];
            vertices[2] = startPoint;
            Vector2 p = new Vector2();
            if (!reverse)
            {
                // A vertical axis would make the slope infinite, so the base is placed straight
                // above or below the tip, on the side away from endPoint.
                if ((startPoint.X - endPoint.X) == 0)
                {
                    p.X = startPoint.X;
                    // e.g. start (0,0), end (0,10), hight 6: start is below end, so p is (0,-6)
                    // and the base runs from (-1,-6) to (1,-6).
                    p.Y = startPoint.Y + (startPoint.Y > endPoint.Y ? hight : -hight);

                    vertices[0] = new Vector2(p.X - hight / 6, p.Y);
                    vertices[1] = new Vector2(p.X + hight / 6, p.Y);
                }
                else
                {
                    // e.g. start (0,0), end (10,0), hight 6: p = (0,0) + (-1,0)·6 = (-6,0); k is
                    // 0, so p1 = (-6,1) and p2 = (-6,-1), and the corners come out at (-6,-1) and
                    // (-6,1).
                    p = startPoint + (startPoint - endPoint).Normalize() * hight;
                    double k = (startPoint.Y - endPoint.Y) / (startPoint.X - endPoint.X);
                    // The base is built along the perpendicular slope -1/k; a horizontal axis
                    // gives k = 0, so its base is taken as vertical.
                    double linek = -(1 / k);
                    double b = p.Y - linek * p.X;
                    var p1 = k == 0 ? new Vector2(p.X, p.Y + 1) : new Vector2(p.X + 1, linek * (p.X + 1) + b);
                    var p2 = k == 0 ? new Vector2(p.X, p.Y - 1) : new Vector2(p.X - 1, linek * (p.X - 1) + b);
                    // p1 and p2 lie on the perpendicular through p on opposite sides, so stepping
                    // hight / 6 from p along p - p1 and p - p2 gives one corner on each side of
                    // the axis.
                    vertices[1] = p + hight / 6 * (p - p1).Normalize();
                    vertices[0] = p + hight / 6 * (p - p2).Normalize();
                }
            }
            else
            {
                // The reverse branches repeat the steps above with p placed toward endPoint.
                if ((startPoint.X - endPoint.X) == 0)
                {
                    p.X = startPoint.X;
                    p.Y = startPoint.Y + (startPoint.Y < endPoint.Y ? hight : -hight);

                    vertices[0] = new Vector2(p.X - hight / 6, p.Y);
                    vertices[1] = new Vector2(p.X + hight / 6, p.Y);
                }
                else
                {
                    // e.g. start (0,0), end (10,0), hight 6 now gives p = (6,0) and corners (6,-1)
                    // and (6,1).
                    p = startPoint + (endPoint - startPoint).Normalize() * hight;
                    double k = (startPoint.Y - endPoint.Y) / (startPoint.X - endPoint.X);
                    double linek = -(1 / k);
                    double b = p.Y - linek * p.X;
                    var p1 = k == 0 ? new Vector2(p.X, p.Y + 1) : new Vector2(p.X + 1, linek * (p.X + 1) + b);
                    var p2 = k == 0 ? new Vector2(p.X, p.Y - 1) : new Vector2(p.X - 1, linek * (p.X - 1) + b);
                    vertices[1] = p + hight / 6 * (p - p1).Normalize();
                    vertices[0] = p + hight / 6 * (p - p2).Normalize();

                }
            }

            return new AlbeDor.MathLib.Polygon2d() { Points = vertices };

        }
        /// <summary>
        /// Works in UCS: point1 is startpoint moved length toward endpoint and point2 is endpoint
        /// moved length toward startpoint. Each is then rotated about its own endpoint, and the two
        /// lines from the endpoints plus the line joining point1 and point2 are drawn through
        /// UcsToWcsMatrix.
        /// </summary>
        public AlbeDor.MathLib.Line2d DrawingGauxiliaryLine( LcCanvas2d canvas,double length,Vector2 startpoint,Vector2 endpoint)
        {
            startpoint = vportRt.ConvertWcsToUcs( startpoint);
            endpoint = vportRt.ConvertWcsToUcs( endpoint);

            var size =Vector2.Distance(startpoint,endpoint);

            // secondPoint lies on the horizontal through startpoint at the segment's length, as
            // the reference for the side test below.
            var secondPoint =new  Vector2(startpoint.X+size,startpoint.Y);

            var dir = (endpoint-startpoint).Normalize();
            var point1 = startpoint + dir* length;

            var dir2 =( startpoint-endpoint).Normalize();
            var point2 = endpoint + dir2 * length;

            // The first rotation pair is used when PointLocation reports 1 for endpoint against
            // startpoint→secondPoint and the segment is not horizontal within 1e-8; a horizontal
            // segment, e.g. (0,0) to (10,0), always takes the second pair.
            if (Line2d.PointLocation(endpoint, startpoint, secondPoint) == 1 && !MathEx.FloatEQ(endpoint.Y, startpoint.Y, 1e-8))
            {
                // The two points are turned by 270 and 90 respectively, swapped in the other
                // branch; rotating about its own endpoint keeps each at distance length from that
                // endpoint.
                var matrix3 = MathLib.Matrix3.Rotate(270, startpoint);
                var matrix33 = MathLib.Matrix3.Rotate(90, endpoint);

                point1 = matrix3.MultiplyPoint(point1);
                point2 = matrix33.MultiplyPoint(point2);
            }
            else//顺时针
            {
                var matrix3 = MathLib.Matrix3.Rotate(90, startpoint);
                var matrix33 = MathLib.Matrix3.Rotate(270, endpoint);

                point1 = matrix3.MultiplyPoint(point1);
                point2 = matrix33.MultiplyPoint(point2);
            }

            var matrix = vportRt.UcsToWcsMatrix;
            canvas.DrawLine(Runtime.Constants.AuxGrayPaint, startpoint, point1, matrix);
            canvas.DrawLine(Runtime.Constants.AuxGrayPaint, endpoint, point2, matrix);
            canvas.DrawLine(Runtime.Constants.AuxGrayPaint, point1, point2, matrix);
            // The stored line is in UCS coordinates, since point1 and point2 are never converted
            // back.
            AuxiliaryLine2D= new Line2d(point1, point2);
            return AuxiliaryLine2D;
        }
        /// <summary>
        /// Draws a horizontal reference line from startpoint of the segment's length and an arc of
        /// that radius from it to endpoint's direction, then stores the matching Arc2d in UCS.
        /// </summary>
        public AlbeDor.MathLib.Arc2d DrawingGauxiliaryAngle( ThreeJs4Net.LcCanvas2d canvas, Vector2 startpoint, Vector2 endpoint)
        {
            startpoint = vportRt.ConvertWcsToUcs(startpoint);
            endpoint = vportRt.ConvertWcsToUcs(endpoint);

            var size = Vector2.Distance(endpoint, startpoint);

            var secondPoint = new Vector2(startpoint.X + size, startpoint.Y);

            canvas.DrawLine(Runtime.Constants.AuxGrayPaint, startpoint, secondPoint, vportRt.UcsToWcsMatrix);

            // Angle from the positive X axis in radians, in (-π, π]; e.g. endpoint directly below
            // startpoint gives -π/2 and takes the first branch.
            var angle2 = Math.Atan2((endpoint.Y - startpoint.Y), (endpoint.X - startpoint.X));

            if (angle2 < 0)
            {
                canvas.DrawArc(Runtime.Constants.AuxGrayPaint, startpoint, size, 0, angle2, true, vportRt.UcsToWcsMatrix);
                // For a negative angle the arc's points are passed starting at endpoint, otherwise
                // starting at secondPoint, with startpoint as the middle argument in both.
                AuxiliaryArc2D = AlbeDor.MathLib.Arc2d.CreatePCE(endpoint, startpoint, secondPoint, false);
            }
            else
            {
                canvas.DrawArc(Runtime.Constants.AuxGrayPaint, startpoint, size, 0, angle2, false, vportRt.UcsToWcsMatrix);
                AuxiliaryArc2D = AlbeDor.MathLib.Arc2d.CreatePCE(secondPoint, startpoint, endpoint, false);

            }

            return AuxiliaryArc2D;
        }
        /// <summary>
        /// Unlike the other overload, this one draws in the canvas's own coordinates without UCS
        /// conversion; point1 is center moved RadiusY toward p1, then turned about center by 90 or
        /// 270 depending on which side of center→p1 movepoint lies.
        /// </summary>
        public AlbeDor.MathLib.Line2d DrawingGauxiliaryLine(ThreeJs4Net.LcCanvas2d canvas, Vector2 movepoint, Vector2 center, Vector2 p1, double RadiusY)
        {
            Vector2 point1 = null;

            if (Line2d.PointLocation(movepoint, center, p1) == 1)
            {
                var matrix3 = MathLib.Matrix3.Rotate(90, center);
                var dir = (p1 - center).Normalize();
                point1 = center + dir * RadiusY;
                point1 = matrix3.MultiplyPoint(point1);
                canvas.DrawLine(Runtime.Constants.AuxGrayPaint, center, point1);

            }
            else//顺时针
            {
                var matrix3 = MathLib.Matrix3.Rotate(270, center);
                var dir = (p1 - center).Normalize();
                point1 = center + dir * RadiusY;
                point1 = matrix3.MultiplyPoint(point1);
                canvas.DrawLine(Runtime.Constants.AuxGrayPaint, center, point1);

            }
            // Overwrites the same static AuxiliaryLine2D as the other overload.
            AuxiliaryLine2D = new Line2d(center, point1);
            return AuxiliaryLine2D;
        }

        /// <summary>
        /// 单元素缩放预览显示
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        public virtual void DrawScale(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            // Scale, rotate and mirror previews default to drawing through the transform matrix;
            // the default DrawMirror ignores axisDir.
            Draw(canvas, element, matrix);
        }

        public virtual void DrawRotate(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            Draw(canvas, element, matrix);
        }
        public virtual void DrawMirror(LcCanvas2d canvas, LcElement element, Matrix3 matrix, Vector2 axisDir)
        {
            Draw(canvas, element, matrix);
        }

        /// <summary>
        /// Stretch preview draws nothing unless overridden.
        /// </summary>
        public virtual void DrawStretch(LcCanvas2d canvas, LcElement element,Vector2 translate, Box2 box)
        {
        }

        #region 基础操作
        /// <summary>
        /// Two groups of buttons, each flagged IsCommand; a new list is built on every call.
        /// </summary>
        public virtual List<TabButtonGroup> GetTabButtonGroups()
        {
            return new List<TabButtonGroup>() {
                new TabButtonGroup(){ Buttons=new List<TabButton> {
                            new TabButton(){ Name="Pan", Text="平移", IsCommand=true },
                            new TabButton(){ Name="SCALE", Text="缩放", IsCommand=true },
                        } },
                new TabButtonGroup(){ Buttons=new List<TabButton> {
                            new TabButton(){ Name="QuickSelect", Text="快速选择", IsCommand=true },
                            new TabButton(){ Name="Find", Text="查找", IsCommand=true },
                            new TabButton(){ Name="Options", Text="选项", IsCommand=true },
                            new TabButton(){ Name="FloorsSelect", Text="层间选择", IsCommand=true },
                        } }
            };
        }
        /// <summary>
        /// Builds a fresh tab on each call; ele does not affect the result.
        /// </summary>
        public TabItem GetTabItem(LcElement ele = null)
        {
            return new TabItem() { Name = "BasicOperation", Text = "基础操作", ButtonGroups = GetTabButtonGroups() };
        }
    
        /// <summary>
        /// null means no command is tied to a double-click by default.
        /// </summary>
        public virtual string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            return null;
        }
        #endregion
        /// <summary>
        /// Returns the first layer with that exact name, creating and adding one when none exists;
        /// isOff applies only to a newly created layer, never to an existing one.
        /// </summary>
        public static LcLayer GetLayerByName(AlbeDor.Runtime.DocumentRuntime docRt, string layerName, bool isOff = false)
        {
            var layer = docRt.Document.Layers.FirstOrDefault(n => n.Name == layerName);
            if (layer == null)
            {
                // New layers get color 0xFFFFFFFF, a "连续" line type, transparency 0 and
                // IsPlottable false.
                layer = docRt.Document.CreateObject<AlbeDor.Core.LcLayer>();

                layer.Name = layerName;
                layer.Color = 0xFFFFFFFF;
                layer.SetLineType(new LcLineType("连续"));
                layer.Transparency = 0;
                layer.IsOff = isOff;
                layer.IsPlottable = false;
                docRt.Document.Layers.Add(layer);
            }
            return layer;
        }
        public virtual void CtrlHitSelect(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
        
        }
        public virtual void ResetDragEle()
        {
        }

        /// <summary>
        /// Builds an arrowhead as a Polyline2d at basePoint, rotated by angle in degrees via angle
        /// / 180 · π (e.g. 90 gives π/2); a type name outside the five handled is replaced by
        /// "建筑标记" first.
        /// </summary>
        public static AlbeDor.MathLib.Polyline2d GetArrowShape(string type, AlbeDor.MathLib.Vector2 basePoint, double size, double angle)
        {
            if (type != "建筑标记" && type != "实心闭合" && type != "点" && type != "空心闭合" && type != "箭头")
            {
                type = "建筑标记";
            }
            var polyline = new AlbeDor.MathLib.Polyline2d();
            switch (type)
            {
                case  "实心闭合":
                    {
                        // One line of length size whose width grows from 0 to 8/25 of size, e.g.
                        // size 2.5 gives an end width of 0.8.
                        var x = size * 8 / 25;
                        var l1 = new AlbeDor.MathLib.Line2d(basePoint, basePoint + AlbeDor.MathLib.Vector2.UnitX * size);
                        l1.RotateAround(basePoint, angle / 180 * Math.PI);
        
                        polyline.Curve2ds.Add(l1);
                        polyline.LineWidths.Add((0, x));
                        return polyline;
                    }
              
                case "空心闭合":
                    {
                        // Closed triangle with its apex at basePoint and a base 8/25 of size wide
                        // at distance size; all three lines are rotated about basePoint by the
                        // same angle.
                        var x = size * 8 / 25;
                        var v2 = basePoint + AlbeDor.MathLib.Vector2.UnitX * size + AlbeDor.MathLib.Vector2.UnitY * x / 2;
                        var v3 = basePoint + AlbeDor.MathLib.Vector2.UnitX * size - AlbeDor.MathLib.Vector2.UnitY * x / 2;

                        var l1 = new AlbeDor.MathLib.Line2d(basePoint, v2);
                        var l2 = new AlbeDor.MathLib.Line2d(v2, v3);
                        var l3 = new AlbeDor.MathLib.Line2d(v3, basePoint);

                        l1.RotateAround(basePoint, angle / 180 * Math.PI);
                        l2.RotateAround(basePoint, angle / 180 * Math.PI);
                        l3.RotateAround(basePoint, angle / 180 * Math.PI);

                        polyline.Curve2ds = new(3) { l1, l2, l3 };
                        polyline.IsClosed = true;
                        return polyline;
                    }
                 
                case "箭头":
                    {
                        // One line of length size centered on basePoint, width 0 to size / 8, e.g.
                        // size 4 gives an end width of 0.5.
                        var x = size * 1 / 8;
                        var l1 = new AlbeDor.MathLib.Line2d(basePoint + AlbeDor.MathLib.Vector2.UnitX * size / 2, basePoint - AlbeDor.MathLib.Vector2.UnitX * size / 2);
                        l1.RotateAround( basePoint, angle / 180 * Math.PI);
                        polyline.Curve2ds.Add(l1);
                        polyline.LineWidths.Add((0, x));
                        return polyline;
                    }
          
                case "建筑标记":
                    {
                        // A line of length size·√2 centered on basePoint and turned an extra 45°,
                        // so each end lies size / 2 off along both rotated axes; constant width
                        // 0.15·size, e.g. size 2 gives length about 2.83 and width 0.3.
                        var width = size * 0.15;
                        var len = size * Math.Sqrt(2);
                        var l1 = new AlbeDor.MathLib.Line2d(basePoint - AlbeDor.MathLib.Vector2.UnitX * len/ 2, basePoint + AlbeDor.MathLib.Vector2.UnitX * len / 2);
                        l1.RotateAround(basePoint, (angle + 45) / 180 * Math.PI);
                        polyline.Curve2ds.Add(l1);
                        polyline.LineWidths.Add((width, width));
                        return polyline;
                    }

                case "点":
                    {
                        // Two half-circle arcs of radius size / 4 around basePoint, each with
                        // constant width size / 2, closed into one loop.
                        var x = size * 0.5;
                        var radius = size * 0.25;
                        var lu = new AlbeDor.MathLib.Arc2d(0, Math.PI, basePoint, radius, false);
                        var ld = new AlbeDor.MathLib.Arc2d(Math.PI, Math.PI * 2, basePoint, radius, false);

                        polyline.Curve2ds.Add(lu);
                        polyline.Curve2ds.Add(ld);

                        polyline.LineWidths = new(2) { (x, x), (x, x) };
                        polyline.IsClosed = true;
                        return polyline;
                    }
                default:
                    return null;
            }
        }
        /// <summary>
        /// Holds the list object that PropertyAction._sharedPropertyObservers referred to when this
        /// type was initialized, so both names reach the same list unless that field is later
        /// reassigned.
        /// </summary>
        private static List<PropertyObserver> _sharedPropertyObservers = AlbeDor.Runtime.PropertyAction._sharedPropertyObservers;
    }
}
