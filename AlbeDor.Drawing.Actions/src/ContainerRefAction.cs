/*
 * Handles references that place a container's elements through a transform matrix. Drawing takes
 * one of three paths. Profile refs and dynamic block refs draw each contained element through its
 * own action with the combined matrix, and all other refs hand the container id to the canvas. A
 * double-click or the tab button issues REFEDIT, and GetRefEditObj builds the editing object for
 * it. A single InsertPoint grip moves the reference, with drag state held in fields between
 * SetDragGrip calls.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class ContainerRefAction : ElementAction
    {
        public static string CommandName;
        public static LcCreateMethod[] CreateMethods;
        protected ContainerRefAction(){}

        public ContainerRefAction(IDocumentEditor docRt) : base(docRt) { }

        public override void Cancel()
        {
            base.Cancel();
            this.vportRt.SetCreateDrawer(null);
            this.EndCreating();
        }

        public virtual ViewportEditingObject GetRefEditObj(LcContainerRef containerRef)
        {
            // If the referenced container holds another reference, the user picks the edit target
            // in a dialog; otherwise this reference is edited directly.
            var refCom = containerRef.Container.Elements.FirstOrDefault(ele => ele is LcContainerRef);
            var selector = null as IRefEditSelector;
            if (refCom != null)
            {
                selector = (IRefEditSelector)AppRuntime.UISystem.CreateWindow("RefEditSelector", new object[] { containerRef });
                selector.Source = containerRef;
                if (AppRuntime.UISystem.ShowDialog(selector) == LcDialogResult.OK)
                {
                    var refEdit = new RefEditingObject(vportRt, selector.Target);
                    refEdit.RefLinks = selector.RefLinks;
                    refEdit.RefMatrixes = selector.RefMatrixes;
                    // Index locates the chosen target within the chain of links returned by the
                    // selector; IndexOf gives -1 if the target is not in that array.
                    refEdit.Index = Array.IndexOf(refEdit.RefLinks, refEdit.Target);
                    return refEdit;
                }
                else
                {
                    // Cancelling the dialog returns null, so no editing object is started.
                    return null;
                }
            }
            else
            {
                // Single-level case: a chain of one link, using the reference's own matrix, at
                // index 0.
                var refEdit = new RefEditingObject(vportRt, containerRef);
                refEdit.RefLinks = new LcContainerRef[] { containerRef };
                refEdit.RefMatrixes = new Matrix3[] { containerRef.Matrix };
                refEdit.Target = containerRef;
                refEdit.Index = 0;
                return refEdit;
            }
        }
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var containerRef = element as LcContainerRef;

            List<ControlGrip> grips = new List<ControlGrip>();
            ControlGrip grip = new ControlGrip()
            {
                Element = containerRef,
                Name = "InsertPoint",
                Position = containerRef.Matrix.GetTranslateVector(),
            };
            grips.Add(grip);

            return grips.ToArray();
        }
        private string _gripName;
        private Vector2 _position;
        private Vector2 _endDrag;
        private LcContainerRef _containerRef;
 
        /// <summary>
        /// Calls with isEnd false only record the grip name and cursor; the isEnd true call moves
        /// the reference so its InsertPoint lands on the release point.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            _containerRef = element as LcContainerRef;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                if (grip.Name == "InsertPoint")
                {
                    var vec = position - _containerRef.InsertPoint;
                    _containerRef.Translate(vec);
                }
            }
        }

        public override void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        {
            if (_containerRef == null) return;

            var vec = _position - _containerRef.InsertPoint;

            // While dragging, only an orange guide line from the current insert point to the
            // cursor is drawn, not a moved copy of the contents.
            canvas.DrawLine(Constants.AuxOrangePaint, _containerRef.InsertPoint,_position);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var cr = element as LcContainerRef;
            if (cr.Container == null) return;
            // The clip region is passed on only when clipping is switched on and a region exists.
            bool clip = cr.IsClipOn && cr.ClipRegion != null;
            // The reference is pushed before drawing and popped in finally, so the stack stays
            // balanced even if drawing throws. Any exception is swallowed and the call simply
            // returns.
            RefStack.Push(cr);
            try
            {
                if (element is LcProfileRef pr)
                {
                    var matrixR = matrix * cr.Matrix;
                    foreach (var ele in cr.Container.Elements)
                    {
                        var act = (ElementAction)ele.RtAction;
                        // Each contained element takes the reference's selection and runtime
                        // status and records the reference as its parent block. These properties
                        // stay set on the shared elements after drawing.
                        ele.IsSelected = element.IsSelected;
                        ele.RtStatus = element.RtStatus;
                        ele.ParentBlock = cr;
                        act.SetViewport(vportRt);
                        act.Draw(canvas, ele, matrixR);
                    }

                    // After the contents, a marker is drawn at the insert point with the
                    // reference's pen: circles of radius 10 and 20 and a cross with 50-unit arms.
                    var drawStyle = GetDrawPen(element, true);
                    canvas.DrawArc(drawStyle,pr.InsertPoint,10,0, Math.PI*2, false);
                    canvas.DrawArc(drawStyle, pr.InsertPoint, 20, 0, Math.PI*2, false);
                    canvas.DrawLine(drawStyle, 
                        pr.InsertPoint.Clone().Add(new Vector2(0,50)),
                        pr.InsertPoint.Clone().Add(new Vector2(0,-50)));
                    canvas.DrawLine(drawStyle,
                        pr.InsertPoint.Clone().Add(new Vector2(50, 0)),
                        pr.InsertPoint.Clone().Add(new Vector2(-50, 0)));
                }
                else if (element is LcBlockRef blockRef && blockRef.IsDynamicBlock && !(cr.Container is LcBlock) )
                {
                    // Contained elements whose action is not an ElementAction are skipped. With a
                    // null caller matrix, the reference matrix is used alone.
                    var matrixR = matrix!=null? matrix * cr.Matrix:cr.Matrix;
                    foreach (var item in cr.Container.Elements)
                    {
                        if (item.RtAction is ElementAction act)
                        {
                            item.IsSelected = element.IsSelected;
                            item.RtStatus = element.RtStatus;
                            item.ParentBlock = cr;
                            act.SetViewport(vportRt);
                            act.Draw(canvas, item, matrixR);
                        }
                    }
                }
                else
                {
                    var matrixR = matrix != null? matrix * cr.Matrix : cr.Matrix;
                    // A global canvas receives only the combined matrix. Other canvases receive
                    // the reference, its own matrix and inverse, and the optional clip region.
                    if (canvas is LcCanvasGlobal gl)
                    {
                        canvas.DrawContainerRef(cr.Container.Id, matrixR);
                    }
                    else
                    {
                        canvas.DrawContainerRef(cr.Container.Id, cr, cr.Matrix, cr.MatrixInverse, clip?cr.ClipRegion:null);
                    }
                }
            }
            catch(Exception)
            {
                return;
            }
            finally {
                RefStack.Pop();
            }
        }

        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // The offset overload becomes a pure translation matrix, so both overloads share one
            // drawing path.
            Draw(canvas,element,new Matrix3().MakeTranslation(offset.X, offset.Y));
        }
    
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            // Double-clicking anywhere on a reference issues REFEDIT; the hit location and polygon
            // are not consulted.
            return "REFEDIT";
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            // Appends a group holding a single REFEDIT command button after the base groups.
            var grps= base.GetTabButtonGroups();

            var btns = new List<TabButton>()
            {
                new TabButton()
                {
                    Name = "REFEDIT",Text="在位编辑",IsCommand=true
                }
            };
            grps.Add(new TabButtonGroup() { Name = "ContainRefEdit", Buttons = btns });

            return grps;
        }
    }

}
