/*
 * Implements the interactive command that creates layout viewports, and also draws, grip-edits and
 * exposes properties for existing LcPViewport elements. ExecCreate runs the prompt sequence
 * defined in the static CreateMethods. Its first step either takes two corner points for a
 * rectangular viewport or branches by option letter: to polyline input, to setting IsClockVP on
 * selected viewports, or to building a viewport from a picked circle or closed polyline. Each
 * branch that completes jumps to a shared end label, which clears p0, p1 and inputer and calls
 * EndCreating; a cancel leaves through Cancel instead. GetControlGrips fills the grips field that
 * SetDragGrip, DrawDragGrip and GetNewShapes read later.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    public class LayoutViewportAction : ContainerRefAction
    {
        private DrawingEditRuntime docEditor;
        /// <summary>
        /// Holds the viewport most recently built by ExecCreate; neither the end label nor Cancel
        /// clears it.
        /// </summary>
        private LcPViewport lcPViewport;
        /// <summary>
        /// Value chosen at the ON/OFF prompt, which is copied onto each selected viewport; it
        /// persists between runs, so an answer other than ON or OFF reuses the previous value.
        /// </summary>
        private bool isClockVP;
        /// <summary>
        /// Point inputer for the corner prompts; DrawTemp reads its InputP as the live cursor for
        /// the rectangle preview.
        /// </summary>
        PointInputer inputer;
        ElementSetInputer elementSetInputer;
        ElementInputerOnce elementInputerOnce;
        /// <summary>
        /// First corner; DrawTemp previews a rectangle only while p0 is set and p1 is still null.
        /// </summary>
        Vector2 p0;
        Vector2 p1;

        /// <summary>
        /// Registers one shared instance for the LayoutViewport element type, so the document
        /// routes drawing, grips and properties of viewports to this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.LayoutViewport = new LayoutViewportAction();
            LcDocument.ElementActions.Add(BuiltinElementType.LayoutViewport, ElementActions.LayoutViewport);
        }

        /// <summary>
        /// Leaves docEditor unset; the editor-taking constructor is the one that fills it.
        /// </summary>
        public LayoutViewportAction()
        { }

        public LayoutViewportAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            // The cast yields null when the editor is not a DrawingEditRuntime.
            this.docEditor = docEditor as DrawingEditRuntime;
        }

        static LayoutViewportAction()
        {
            // One create method with four steps; ExecCreate reads Steps[0] to Steps[3] by index,
            // so their order must stay as listed.
            CreateMethods = new LcCreateMethod[]
            {
                new LcCreateMethod(){
                    Name = "VP",
                    Description = "-VPORTS",
                    Steps = new LcCreateStep[]
                    {
                        new LcCreateStep()
                        {
                            Name = "Step0",
                            Options = "-VPORTS 指定视口的角点或[多边形(P)对象[O]锁定(L)]："
                        },
                        new LcCreateStep()
                        {
                            Name = "Step1",
                            Options = "-VPORTS 视口视图锁定[开(ON) 关(OFF)]："
                        },
                        new LcCreateStep()
                        {
                            Name = "Step2",
                            Options = "-VPORTS 选择对象："
                        },
                        new LcCreateStep()
                        {
                            Name = "Step3",
                            Options = "-VPORTS 选择要剪切视口的对象："
                        },
                    }

                },
            };
        }

        public async void ExecCreate(string[] args = null)
        {
            commandCtrl.WriteInfo("命令：Viewport");
            await StartCreating();
            var curMethod = CreateMethods[0];
            var step0 = curMethod.Steps[0];
            inputer = new PointInputer(docEditor);
            elementSetInputer = new ElementSetInputer(docEditor);
            elementInputerOnce = new ElementInputerOnce(docEditor);
            // Becomes ClockVP only through the L option, and is checked later before the flag is
            // applied to selected viewports.
            SelectType selectType = SelectType.None;
            // Repeats the first prompt until a point arrives; an empty answer or an option other
            // than P, L or O leaves p0 null and loops again.
            do
            {
                var result0 = await inputer.Execute(step0.Options);
                if (result0.IsCancelled)
                {
                    Cancel();
                    return;
                }
                // Options are examined only when no point was given, and are compared
                // case-insensitively through ToUpper.
                if (result0.ValueX == null && result0.Option != null)
                {
                    if (result0.Option.ToUpper() == "P")
                    {
                        goto startPoly;
                    }
                    else if (result0.Option.ToUpper() == "L")
                    {
                        selectType = SelectType.ClockVP;
                        goto start;
                    }
                    else if (result0.Option.ToUpper() == "O")
                    {
                        goto setVPProp;
                    }
                }
                p0 = result0.ValueX as Vector2;
            } while (p0 == null);

            var result1 = await inputer.Execute("指定对角点");
            if (inputer.isCancelled)
            {
                Cancel();
                return;
            }
            p1 = result1.ValueX as Vector2;
            // Builds the viewport from two opposite corners, for example p0 (0,0) and p1 (10,5).
            lcPViewport = new LcPViewport(p0, p1);
            InsertVP(lcPViewport);
            goto end;

        startPoly:
            var plAc = new PolyLineAction(docEditor);
            await plAc.StartCreating();
            if (!await plAc.OtherActionCreating(true))
            {
                goto end;
            }
            lcPViewport = new LcPViewport(plAc.CurrentPoly.PolyLine);
            InsertVP(lcPViewport);
            goto end;

        start:
            var step1 = curMethod.Steps[1];
            var result = await inputer.Execute(step1.Options);
            if (result.IsCancelled)
            {
                Cancel();
                return;
            }
            if (result.ValueX == null && result.Option != null)
            {
                if (result.Option.ToUpper() == "ON")
                {
                    isClockVP = true;
                }
                else if (result.Option.ToUpper() == "OFF")
                {
                    isClockVP = false;
                }
            }
            var step2 = curMethod.Steps[2];
            var result2 = await elementSetInputer.Execute(step2.Options);
            if (elementSetInputer.isCancelled)
            {
                Cancel();
                return;
            }
            // A null selection result writes a "found 0" message; an empty list ends without a
            // message.
            if (result2 == null || (result2.ValueX as List<LcElement>).Count == 0)
            {
                if (result2 != null)
                {
                    goto end;
                }
                commandCtrl.WriteInfo("选择对象或<全部选择>：指定对角点：找到0个");
                goto end;
            }
            List<LcElement> lcElements = result2.ValueX as List<LcElement>;
            // Only LcPViewport elements in the selection are changed; any other selected elements
            // are ignored.
            if (selectType == SelectType.ClockVP)
            {
                foreach (var ele in lcElements)
                {
                    if (ele is LcPViewport lcVP)
                    {
                        lcVP.IsClockVP = isClockVP;
                    }
                }
            }
            goto end;
        setVPProp:
            var step3 = curMethod.Steps[3];
            var result3 = await elementInputerOnce.Execute(step3.Options);
            if (elementInputerOnce.isCancelled)
            {
                Cancel();
                return;
            }
            // An invalid pick jumps back to this same prompt, so it repeats until a usable element
            // is picked or the prompt is cancelled.
            if (result3 == null || !(result3.ValueX is LcElement))
            {
                commandCenter.WriteInfo("选择对象：未找到对象", false);
                goto setVPProp;
            }
            LcElement lcElement = result3.ValueX as LcElement;
            // Only circles and closed polylines convert; anything else prints the invalid
            // clipping-object message and ends the command.
            Polyline2d poly = ConvertToPolyline(lcElement);
            if(poly != null)
            {
                lcPViewport = new LcPViewport(poly);
                InsertVP(lcPViewport);
            }
            else
            {
                commandCtrl.WriteInfo("视口裁剪对象无效。");
            }

        // Shared exit; clearing p0 and p1 stops DrawTemp from drawing the preview rectangle.
        end:
            p0 = null;
            p1 = null;
            inputer = null;
            EndCreating();
        }

        /// <summary>
        /// Resets the same state as the end label and also cancels pending point input on the
        /// inputer.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            p0 = null;
            p1 = null;
            inputer.Cancel();
            inputer = null;
        }

        /// <summary>
        /// A circle becomes one full arc from 0 to 2π around its center with its radius; a closed
        /// polyline returns its Curve cast to Polyline2d, which is null if the curve is another
        /// type; open polylines and other elements give null.
        /// </summary>
        Polyline2d ConvertToPolyline(LcElement lcElement)
        {
            if(lcElement is LcCircle circle)
            {
                return new Polyline2d()
                {
                    Curve2ds = new List<Curve2d>() 
                    { 
                        new Arc2d(0, 2 * Math.PI, circle.Center, circle.Radius, false) 
                    }
                };
            }
            if(lcElement is LcPolyLine polyLine)
            {
                if(polyLine.IsClosed)
                {
                    return polyLine.Curve as Polyline2d;
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts into the viewport runtime's active element set, then sets ViewportSpace to the
        /// document's model space as the content the viewport shows.
        /// </summary>
        void InsertVP(LcPViewport lcPViewport)
        {
            vportRt.ActiveElementSet.InsertElement(lcPViewport);
            lcPViewport.ViewportSpace = docRt.Document.ModelSpace;
        }

        /// <summary>
        /// Base drawing runs only when IsOpenVP is set and the viewport sits in a layout space; the
        /// ActualShape outline is drawn in every case.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            LcPViewport lcPViewport = (LcPViewport)element;

            if (lcPViewport.IsOpenVP && (lcPViewport.Parent is LcLayoutSpace))
            {
                base.Draw(canvas, element, matrix);
            }
            var pen = GetDrawPen(element, true);
            canvas.DrawCurve(pen, lcPViewport.ActualShape, matrix);
        }

        public override void DrawTemp(LcCanvas2d canvas)
        {
            base.DrawTemp(canvas);

            // While only the first corner is fixed, previews the box spanned by p0 and the current
            // cursor.
            if (p0 != null && p1 == null)
            {
                var box = new Box2().SetFromPoints(p0, inputer.InputP);
                var rect = new Rect2d { Min = box.Min, Max = box.Max };
                canvas.DrawCurve(LcPaint.Default, rect);
            }
        }

        /// <summary>
        /// Shared between GetControlGrips and the drag methods; each GetControlGrips call replaces
        /// it with a new list.
        /// </summary>
        List<ControlGrip> grips = new List<ControlGrip>();
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            grips = new List<ControlGrip>();
            LcPViewport pViewport = (LcPViewport)element;
            // Grips exist only for rectangular shapes: the four bounding-box corners plus its
            // center; other shapes get an empty array. GetNewShapes matches these names exactly,
            // including the lowercase "topleft".
            if ((pViewport.Shape as Polyline2d).IsPLRect())
            {
                var box = element.GetBoundingBox();
                {
                    ControlGrip grip = new ControlGrip();
                    grip.Element = element;
                    grip.Name = "botLeft";
                    grip.Position = box.LeftBottom;
                    grips.Add(grip);
                }
                {
                    ControlGrip grip = new ControlGrip();
                    grip.Element = element;
                    grip.Name = "botRight";
                    grip.Position = box.RightBottom;
                    grips.Add(grip);
                }
                {
                    ControlGrip grip = new ControlGrip();
                    grip.Element = element;
                    grip.Name = "topleft";
                    grip.Position = box.LeftTop;
                    grips.Add(grip);
                }
                {
                    ControlGrip grip = new ControlGrip();
                    grip.Element = element;
                    grip.Name = "topRight";
                    grip.Position = box.RightTop;
                    grips.Add(grip);
                }
                {
                    ControlGrip grip = new ControlGrip();
                    grip.Element = element;
                    grip.Name = "Center";
                    grip.Position = box.Center;
                    grips.Add(grip);
                }
            }
            return grips.ToArray();
        }

        /// <summary>
        /// Drag state stored by SetDragGrip and read by DrawDragGrip during the drag.
        /// </summary>
        string _gripName; Vector2 _position;
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LcPViewport pViewport = (LcPViewport)element;
            // Intermediate drag calls only record the grip name and cursor; the shape changes only
            // when isEnd is true.
            if(!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }
            // A shape that is not a rectangle is left unchanged at drag end.
            if ((pViewport.Shape as Polyline2d).IsPLRect())
            {
                Vector2 subVec;
                if (_gripName == "Center")
                {
                    // The center grip moves the whole viewport: GetDragCurves yields the offset
                    // subVec, and the viewport is translated by it.
                    PolyLineAction.GetDragCurves(grips, _gripName, _position, vportRt, (pViewport.Shape as Polyline2d).Curve2ds,
                        grip, position, isEnd, true, out subVec);
                    pViewport.Translate(subVec);
                }
                else
                {
                    // For a corner grip, the difference between the element's bounding-box center
                    // and the Shape's box center is passed as subVec, shifting the drag position
                    // into Shape coordinates before the rectangle is rebuilt.
                    var box = (pViewport.Shape as Polyline2d).ComputeBoundingBox(null);
                    Vector2 orginalPoint;
                    var curve2ds = GetNewShapes(_gripName, box, _position, pViewport, 
                        pViewport.GetBoundingBox().Center - box.Center, out orginalPoint);
                    pViewport.Shape = new Polyline2d()
                    {
                        Curve2ds = curve2ds
                    };
                    var newBox = (pViewport.Shape as Polyline2d).ComputeBoundingBox(null);
                    // Shifts the initial camera center by how far the shape's center moved.
                    // Example with matching boxes: bottom-left (0,0), top-right dragged from
                    // (10,10) to (14,10); the center goes from (5,5) to (7,5), so the shift is
                    // (2,0).
                    pViewport.InitCameraCenter.Add(newBox.Center - box.Center);
                }
            }
        }

        /// <summary>
        /// Returns early until SetDragGrip has stored a grip name; takes the viewport from
        /// grips[0], so GetControlGrips must have filled the list first.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            Vector2 dragposition = _position;
            if (_gripName == null)
            {
                return;
            }
            LcPViewport vp = (LcPViewport)grips[0].Element;

            // Uses the inverse of the current UCS matrix when one is set, otherwise a new Matrix3.
            Matrix3 matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();

            var box = vp.GetBoundingBox();
            Vector2 orginalPoint;
            var curves = GetNewShapes(_gripName, box, dragposition, vp, new Vector2(), out orginalPoint);
            {
                foreach (var curve in curves)
                {
                    canvas.DrawCurve(Constants.DraggingPen, curve, matrix);
                }
            }
            // Rubber-band line from the dragged grip's original position to the cursor.
            canvas.DrawLine(Constants.DraggingPen, dragposition, orginalPoint, matrix);
        }

        /// <summary>
        /// A corner grip rebuilds the rectangle from the shifted cursor and the opposite corner,
        /// which stays fixed; the center grip delegates to PolyLineAction; an unknown name returns
        /// an empty list with originalPoint at zero.
        /// </summary>
        List<Curve2d> GetNewShapes(string _gripName, Box2 box, Vector2 dragposition, LcPViewport pViewport,
            Vector2 subVec, out Vector2 originalPoint)
        {
            List<Curve2d> curve2ds = new List<Curve2d>();
            originalPoint = new Vector2();
            // The cursor minus subVec; DrawDragGrip passes a zero vector, so its preview uses the
            // raw cursor.
            var realPosition = dragposition - subVec;
            if (_gripName == "Center")
            {
                curve2ds = PolyLineAction.DrawDragCurves((pViewport.ActualShape as Polyline2d).Curve2ds, grips, dragposition, _gripName, true, out originalPoint);
            }
            else if (_gripName == "botLeft")
            {
                originalPoint = box.LeftBottom;
                curve2ds = Rect2d.TPRectang(realPosition, box.RightTop);
            }
            else if (_gripName == "topleft")
            {
                originalPoint = box.LeftTop;
                curve2ds = Rect2d.TPRectang(realPosition, box.RightBottom);
            }
            else if (_gripName == "botRight")
            {
                originalPoint = box.RightBottom;
                curve2ds = Rect2d.TPRectang(realPosition, box.LeftTop);
            }
            else if (_gripName == "topRight")
            {
                originalPoint = box.RightTop;
                curve2ds = Rect2d.TPRectang(realPosition, box.LeftBottom);
            }
            return curve2ds;
        }

        /// <summary>
        /// IsOpenVP and IsClockVP are editable; IsClipOn has only a getter, so it is shown but
        /// cannot be set here.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                new PropertyObserver()
                {
                    // The setter converts the incoming value with Convert.ToBoolean and writes it
                    // through SetProps under the property-name constant.
                    Name = nameof(LcPViewport.IsOpenVP), DisplayName="开", Getter = (ele) => (ele as LcPViewport).IsOpenVP
                    ,Setter = (ele, value) =>
                    {
                        var targetlcp = (LcPViewport)ele;
                        var v = Convert.ToBoolean(value);
                        targetlcp.SetProps((LcPViewport.PN_IsOpenVP, v));
                    }
                },
                new PropertyObserver()
                {
                    Name = nameof(LcPViewport.IsClipOn), DisplayName="剪裁", Getter = (ele) => (ele as LcPViewport).IsClipOn
                },
                new PropertyObserver()
                {
                    Name = nameof(LcPViewport.IsClockVP), DisplayName="显示锁定", Getter = (ele) => (ele as LcPViewport).IsClockVP
                    ,Setter = (ele, value) =>
                    {
                        var targetlcp = (LcPViewport)ele;
                        var v = Convert.ToBoolean(value);
                        targetlcp.SetProps((LcPViewport.PN_IsClockVP, v));
                    }
                },
            };
        }
    }
}
