/*
 * Runs the stretch command on the elements and selection windows held by the viewport. It asks for
 * a base point and a second point, or for a typed displacement. Each element whose window fully
 * contains its bounding box is then moved, and each other element is stretched against its own
 * window. SpliStretchOrMove fills the move list and the stretch map, which both the final edit in
 * ExecCreate and the live preview in DrawTrans read, so it has to run before either of them uses
 * those collections. DrawTrans draws only while pointInputer is set; ExecCreate and Cancel clear
 * it when the command ends.
 */
using System;
using System.Collections.Generic;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Drawing.Actions;

namespace AlbeDor.Drawing.Actions.Action
{
    public class StretchAction : ViewPortRtAction, ITransformDrawer
    {
        /// <summary>
        /// Working copy of the viewport's stretch elements, each keyed to the selection window it
        /// was picked with.
        /// </summary>
        private Dictionary<LcElement, Box2> SelectedElements;

        private Vector2 basePoint;
        private Vector2 endPoint;
        public Vector2 translate;
        /// <summary>
        /// Being static, the last typed displacement outlives this action and is shown as the
        /// default in the next displacement prompt; the instance field translate holds the value
        /// applied in this run.
        /// </summary>
        public static Vector2 Translate = new Vector2();

        /// <summary>
        /// The active prompt; DrawTrans reads its current input point and previews only while this
        /// is non-null.
        /// </summary>
        private PointInputer pointInputer;
        //记录被平移的对象
        private List<LcElement> moveElements;
        //记录被拉伸的对象及其选框
        public Dictionary<LcElement, Box2> stretchElements;

        private ElementSetInputer elementSetInputer;

        private Vector2 firstPoint;//窗口起点
        private Vector2 secondPoint;//窗口终点
        Box2 box;//选框
        double distance;//拉伸的长度(在拉伸时用到)
        static Vector3 distanceVector = new Vector3(0, 0, 0);

        private string cmdName;
        bool rectSelect;
        /// <summary>
        /// ExecCreate reads these steps by position: index 1 for the base point, 2 for the second
        /// point and 3 for the displacement.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
             new LcCreateMethod()
            {
                Name="S",
                Description="Stretch",
                Steps=new LcCreateStep[]
                {
                    new LcCreateStep()
                    {
                        Name="Step0",
                        Options="STRETCH选择对象：",
                    },
                    new LcCreateStep()
                    {
                        Name="Step1",
                        Options="STRETCH指定基点或[位移(D)]<位移>：",
                    },
                    new LcCreateStep()
                    {
                        Name="Step2",
                        Options="STRETCH指定第二个点或<使用第一个点作为位移>：",
                    },
                    new LcCreateStep()
                    {
                        Name="Step3",
                        Options="STRETCH指定位移",
                    },
                }
            }//0：Stretch
        };
        public StretchAction()
        {

        }
        /// <summary>
        /// Echoes the command name to the command line as soon as the action is created.
        /// </summary>
        public StretchAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCenter.WriteInfo("命令：" + "STRETCH", false);
        }

        public async void ExecCreate(string[] args = null)
        {
            currExcuteName = "Stretch";
            StartAction();
            var curMethod = CreateMethods[0];

            SelectedElements = new Dictionary<LcElement, Box2>();
            // The rest of ExecCreate works from this copy rather than from the viewport's
            // dictionary.
            foreach (KeyValuePair<LcElement, Box2> i in vportRt.StretchElements)
            {
                SelectedElements.Add(i.Key, i.Value);
            }
            docRt.Action.ClearSelects();

            //
            //options1：基点
            //
            while (true)
            {
                var step = curMethod.Steps[1];
                pointInputer = new PointInputer(docEditor);
                pointInputer.InputSystem.DynamicInput.SetInputCoordinate();

                var pointResult = await pointInputer.Execute(step.Options, false);

                // A cancelled prompt ends the command. Enter pressed in the drawing also comes back
                // as cancelled, with PressKey set, and takes the default instead.
                if (pointResult.IsCancelled && (pointInputer == null || pointInputer.PressKey != "Enter"))
                {
                    Cancel();
                    return;
                }
                // A picked point becomes the base point; with no point, the returned option
                // decides the path below.
                if (pointResult.ValueX != null)
                {
                    // Split before the second-point prompt so that DrawTrans has the move list and
                    // stretch map to preview.
                    SpliStretchOrMove(SelectedElements);
                    this.basePoint = (Vector2)pointResult.ValueX;
                    //
                    //options2：终点
                    //
                    while (true)//选择第二个点
                    {
                        step = curMethod.Steps[2];

                        pointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                        pointResult = await pointInputer.Execute(step.Options, false);
                        if (pointResult.IsCancelled && (pointInputer == null || pointInputer.PressKey != "Enter"))
                        {
                            Cancel();
                            return;
                        }

                        if (pointResult.ValueX != null)
                        {
                            this.endPoint = (Vector2)pointResult.ValueX;
                            // The displacement is the vector between the two picks; for example,
                            // base (2,3) and second point (7,3) give (5,0).
                            translate = endPoint - basePoint;
                            break;
                        }
                        // With neither a point nor an option, the base point itself is used as the
                        // displacement: a base of (5,2) moves everything by (5,2).
                        if (pointResult.Option == null)
                        {
                            translate = basePoint;
                            break;
                        }
                        else
                        {
                            // Any other keyword is rejected and the second point is asked for
                            // again.
                            commandCtrl.WriteInfo("点无效");
                            continue;
                        }
                    }
                    // Leaves the outer loop once translate has been set by the second-point loop.
                    break;
                }
                else
                {
                    // No option (the default) or the D keyword switches to typing the displacement
                    // directly.
                    if (pointResult.Option == null || pointResult.Option == "D")
                    {
                        SpliStretchOrMove(SelectedElements);
                        //
                        //options3：位移
                        //
                        while (true)
                        {
                            step = curMethod.Steps[3];

                            pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                            // The prompt shows the remembered static Translate as its default
                            // value.
                            pointResult = await pointInputer.Execute(string.Format("{0} < {1}, {2} >", step.Options, Translate.X, Translate.Y), false);
                            if (pointResult.IsCancelled && (pointInputer == null || pointInputer.PressKey != "Enter"))
                            {
                                Cancel();
                                return;
                            }

                            if (pointResult.ValueX != null)
                            {
                                // A typed point is taken as the displacement itself and is
                                // remembered for later runs of the command.
                                Translate = (Vector2)pointResult.ValueX;
                                translate = Translate;
                                break;
                            }
                            // Accepting the default reuses the remembered displacement unchanged.
                            if (pointResult.Option == null)
                            {
                                translate = Translate;
                                break;
                            }
                            else
                            {
                                commandCtrl.WriteInfo("需要点或选项关键字");
                                continue;
                            }
                        }
                        break;
                    }
                    else
                    {
                        // Any other keyword is rejected and the base point prompt repeats.
                        commandCtrl.WriteInfo("需要点或选项关键字");
                        continue;
                    }
                }

            }

            // Reached only through one of the breaks above, each of which runs after
            // SpliStretchOrMove, so both collections are filled.
            foreach (var element in moveElements)
            {
                element.Translate(translate);
            }
            // Each stretched element receives its own selection window, so it can tell which of
            // its parts lie inside.
            foreach (var pair in stretchElements)
            {
                pair.Key.Stretch(translate, pair.Value);
            }
            // The prompt is cleared before EndAction so that DrawTrans stops drawing the preview.
            pointInputer = null;
            EndAction();
        }

        public override void Cancel()
        {
            base.Cancel();
            // Clearing the prompt stops DrawTrans from drawing the preview after a cancel.
            pointInputer = null;
        }

        /// <summary>
        /// Rebuilds both collections on every call: an element whose window contains its whole
        /// bounding box goes to the move list, and every other element goes to the stretch map with
        /// its window.
        /// </summary>
        private void SpliStretchOrMove(Dictionary<LcElement, Box2> elements)
        {
            moveElements = new List<LcElement>();
            stretchElements = new Dictionary<LcElement, Box2>();
            foreach (var pair in elements)
            {
                if (pair.Value.ContainsBox(pair.Key.BoundingBox))
                {
                    moveElements.Add(pair.Key);
                }
                else
                {
                    stretchElements.Add(pair.Key, pair.Value);
                }
            }


        }

        //如果被拉伸对象被包围，则平移，否则拉伸
        public bool StretchOrMove(LcElement element, Box2 box2)
        {
            //对象被包围则平移
            if (element.IncludedByBox(box2.ToPolygon()))
            {
                return true;
            }
            // 相交
            else if (element.IntersectWithBox(box2.ToPolygon()))
            {
                // An element crossing the window still counts as moved when its defining points
                // lie inside: a circle's center, a block reference's translation, or both ends of
                // an arc, line or ellipse. Any other crossing element gives false.
                if (element is LcCircle && PointInBox((element as LcCircle).Center, box2))
                    return true;
                if (element is LcBlockRef && PointInBox((element as LcBlockRef).Matrix.GetTranslateVector(), box2))
                    return true;
                else if (element is LcArc && PointInBox((element as LcArc).Startp, box2) && PointInBox((element as LcArc).Endp, box2))
                    return true;
                else if (element is LcLine && PointInBox((element as LcLine).Start, box2) && PointInBox((element as LcLine).End, box2))
                    return true;
                else if (element is LcEllipse && PointInBox(Ellipse2d.GetEllipseSP((element as LcEllipse).Ellipse), box2) && PointInBox(Ellipse2d.GetEllipseEP((element as LcEllipse).Ellipse), box2))
                    return true;
                else
                    return false;
            }
            else
            {
                // An element that is neither enclosed by the window nor crossing it gives false.
                return false;
            }
        }
        /// <summary>
        /// Bounds are inclusive, so a point on the edge counts: the box (0,0)-(10,10) contains
        /// (10,5) but not (10.1,5).
        /// </summary>
        public static bool PointInBox(Vector2 vector, Box2 box)
        {
            Vector2 leftb = box.LeftBottom;
            Vector2 rightt = box.RightTop;

            if (vector.X <= rightt.X && leftb.X <= vector.X
                && vector.Y <= rightt.Y && leftb.Y <= vector.Y)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The preview draws an orange line from the base point to the cursor and uses cursor minus
        /// base as the offset. Moved elements are drawn through a translation matrix, and stretched
        /// ones through DrawStretch with their window. The method always returns null.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            if (basePoint != null)
            {
                if (pointInputer != null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, basePoint, pointInputer.InputP);
                    Vector2 endPoint = pointInputer.InputP - basePoint;
                    var matrix = Matrix3.GetTranslate(endPoint);
                    foreach (var element in moveElements)
                    {
                        (element.RtAction as ElementAction).SetViewport(vportRt).Draw(canvas, element, matrix);
                    }
                    foreach (var pair in stretchElements)
                    {
                        (pair.Key.RtAction as ElementAction).SetViewport(vportRt).DrawStretch(canvas, pair.Key, endPoint, pair.Value);
                    }
                }
            }
            return null;
        }


        public void DrawCache(LcCanvas2d canvas)
        {
        }

        public bool NeedUpdateCache { get; set; }

        /// <summary>
        /// Stretches the arc against the window it was selected with, as the elements' own
        /// Stretch and DrawStretch take theirs.
        /// </summary>
        public Arc2d StretchArc(Curve2d element, Vector2 moveVector, Box2 box)
        {
            Arc2d arc = element as Arc2d;
            Vector2 sp = new Vector2();
            Vector2 ep = new Vector2();
            // Despite its name, r is the height of the arc above its chord, measured from the
            // chord's midpoint to the arc's middle point; ends (0,0) and (10,0) with a middle
            // point of (5,3) give 3.
            double r = Vector2.Distance(new Vector2((arc.Startp.X + arc.Endp.X) / 2, (arc.Startp.Y + arc.Endp.Y) / 2), arc.Midp);
            Vector2 np = new Vector2();
            Matrix3 mat = new Matrix3();

            // Only an end inside the window moves, and when both ends are inside only the start
            // moves; with neither end inside, the method returns null.
            if (PointInBox(arc.Startp, box) || PointInBox(arc.Endp, box))
            {
                if (PointInBox(arc.Startp, box))
                {
                    sp = arc.Startp + moveVector;
                    ep = arc.Endp;

                }
                else
                {
                    sp = arc.Startp;
                    ep = arc.Endp + moveVector;
                }

                Vector2 mid = new Vector2((sp.X + ep.X) / 2, (sp.Y + ep.Y) / 2);

                if (!arc.IsClockwise)
                {
                    // Turning the end a quarter turn about the new chord's midpoint, with the sign
                    // set by the arc's direction, gives a unit direction perpendicular to the new
                    // chord.
                    mat = Matrix3.RotateInRadian(-Math.PI / 2, mid);
                }
                else
                {
                    mat = Matrix3.RotateInRadian(Math.PI / 2, mid);
                }

                Vector2 direct = (mat.MultiplyPoint(ep) - mid).Normalize();
                // The new middle point keeps the old height above the new chord, and the arc is
                // rebuilt through start, middle point and end.
                np = mid + r * direct;

                return Arc2d.CreateARC(sp, np, ep);
            }
            return null;
        }

        /// <summary>
        /// Returns a displacement, not a point. Without a base point it uses the X and Y of
        /// distanceVector; otherwise it goes distance units from the base point toward mp. For
        /// example, base (0,0), mp (3,4) and distance 10 give (6,8).
        /// </summary>
        public Vector2 StretchD(Vector2 basePoint, Vector3 distanceVector, double distance, Vector2 mp)
        {
            Vector2 endPoint = new Vector2();
            if (basePoint == null)
            {
                endPoint = new Vector2(distanceVector.X, distanceVector.Y);
            }
            else
            {
                endPoint = (mp - basePoint).Normalize() * distance;
            }
            return endPoint;
        }

    }
}
