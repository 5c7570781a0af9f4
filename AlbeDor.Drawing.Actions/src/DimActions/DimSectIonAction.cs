/*
 * Builds a section-cut symbol: two end points, a viewing direction and two number labels. It also
 * draws the symbol and lets it be edited. ExecCreate asks for three points in turn, and stores
 * them in fields that DrawTemp and DrawAuxLines read to draw a live preview at the cursor. Draw,
 * DrawScale and DrawRotate rebuild the same geometry from a stored DimSectIon: two thick
 * polylines, each a 600-unit tick along SectDir plus a leg along the cut line. Each then draws the
 * two labels. GetControlGrips names five grips, and SetDragGrip and DrawDragGrip match on those
 * exact names, so the three methods must agree on the strings.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.DimActions
{
    public class DimSectIonAction:ElementAction
    {
        /// <summary>
        /// Used for the shared registry instance created in Initilize, which is built without an
        /// editor.
        /// </summary>
        public DimSectIonAction()
        {
        }
        /// <summary>
        /// Editor-bound instance for an interactive run; it writes the command name to the command
        /// line on creation.
        /// </summary>
        public DimSectIonAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：DimSectIon");
        }

        /// <summary>
        /// Registers one shared instance both in ElementActions and in the document's action table
        /// under BuiltinElementType.DimSectIon. Elements of that type are then drawn and edited
        /// through this instance.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimSectIon = new DimSectIonAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimSectIon, ElementActions.DimSectIon);
        }

        /// <summary>
        /// A single create method whose three steps match the three point prompts in ExecCreate by
        /// index (0, 1, 2).
        /// </summary>
        private static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "创建剖切符号",
                Description = "创建剖切符号",
                Steps = new LcCreateStep[]
                {
                     new LcCreateStep() {Name = "Step0", Options = "点取第一个剖切点:" },
                    new LcCreateStep() {Name = "Step1", Options = "点取第二个剖切点:" },
                      new LcCreateStep() {Name = "Step2", Options = "点取剖视方向:" },
                }
            }
        };
        /// <summary>
        /// Tracks the cursor; DrawTemp and DrawAuxLines read its InputP while a point is being
        /// picked.
        /// </summary>
        PointInputer PointInputer { get; set; }
        /// <summary>
        /// Creation state shared between ExecCreate and the preview methods: sectStart is the first
        /// pick, sectEnd the second, and sectDir the unit normal worked out from the third.
        /// </summary>
        Vector2 sectStart, sectEnd, sectDir;
    
        /// <summary>
        /// Label objects created after the first pick. DrawTemp keeps moving their Location, and
        /// ExecCreate then passes these same objects to the new element.
        /// </summary>
        AlbeDor.Core.Elements.LcText sectStartText, sectEndText;
        /// <summary>
        /// Both labels and the created element take this number; nothing here changes it, so each
        /// new symbol starts as "1" until edited through the IndexNumber property.
        /// </summary>
        string indexNumber = "1";//默认编号为1
        /// <summary>
        /// Runs the three-pick flow: first point, second point, then a point on the viewing side.
        /// The element is only created when all three succeed. Cancelling the first pick returns
        /// without EndCreating; every other path reaches EndCreating after the loop.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            LcCreateMethod curMethod = SetCurMethod(CreateMethods, 0);

            this.PointInputer = new PointInputer(docEditor);

            var createStep0 = SetCurStep(curMethod, 0);

            // Step 0: the first cut point.
            var cmdRet = await PointInputer.Execute(createStep0.Options);



            if (cmdRet.IsCancelled)
            {
                Cancel();
                return;
            }
            // A pick with no value skips straight to EndCreating and creates nothing.
            if (cmdRet.ValueX != null)
            {
                sectStart = (Vector2)cmdRet.ValueX;
         
                //需要根据剖切编号创建剖切编号文本
              sectStartText = docRt.Document.CreateObject<LcText>();
                // Both labels get height 500, the active text style and middle-centre alignment.
                // Their positions are left to DrawTemp.
                sectEndText = docRt.Document.CreateObject<LcText>();
                sectStartText.TextString = indexNumber;
                sectStartText.Height = 500;
                sectStartText.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
                sectStartText.AlignmentMode = Alignment.MiddleCenter;

                sectEndText.TextString = indexNumber;
                sectEndText.Height = 500;
                sectEndText.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
                sectEndText.AlignmentMode = Alignment.MiddleCenter;

                // The loop only repeats through the continue below, when the second pick lands
                // exactly on the first point. Every other outcome reaches the break at the bottom.
                while (true)
                {
                    //point1获取成功
                    var createStep1 = SetCurStep(curMethod, 1);
                    var cmdRet1 = await PointInputer.Execute(createStep1.Options);
                    if (cmdRet1.IsCancelled)
                    {
                        Cancel();
                        break;
                    }
                    if (cmdRet1.ValueX != null)
                    {
                        // Coincident points would give a zero-length cut line and no direction to
                        // normalize, so the user is asked again.
                        if ((Vector2)cmdRet1.ValueX == sectStart) continue;
                        sectEnd = (Vector2)cmdRet1.ValueX;
                     
                        //point2获取成功
                        var createStep2 = SetCurStep(curMethod, 2);
                        var cmdRet2 = await PointInputer.Execute(createStep2.Options);

                        // Cancelling here also falls through to the break and on to EndCreating.
                        if (cmdRet2.IsCancelled)
                        {
                            Cancel();
                        }
                        else if (cmdRet2.ValueX != null)
                        {
                            //正交方法
                            Vector2 v1 = ((Vector2)cmdRet2.ValueX - sectStart).Normalize();
                            //剖切方向
                            Vector2 v2 = (sectEnd - sectStart).Normalize();

                            // Removes the part of the third-pick direction that lies along the cut
                            // line, leaving the perpendicular side the user chose. Example: start
                            // (0,0), end (1000,0), third pick (300,400). Then v1=(0.6,0.8),
                            // v2=(1,0) and the dot product is 0.6, so nv1 = (0,0.8) normalized to
                            // (0,1).
                            Vector2 nv1 = (v1 - v1.Dot(v2) * v2).Normalize();
                            sectDir = nv1;
                            // A third pick on the cut line leaves no perpendicular part, so a
                            // fixed side is used: the cut direction turned by -π/2 about
                            // sectStart. With the usual counterclockwise-positive angle, (1,0)
                            // becomes (0,-1).
                            if (sectDir == Vector2.Zero)
                            {
                                var vt = (sectEnd - sectStart).Normalize();
                                sectDir = ((sectStart + vt * 10).RotateAround(sectStart, -Math.PI / 2) - sectStart).Normalize();
                            }
                            var dim = docRt.Document.CreateObject<DimSectIon>(sectStart, sectEnd, sectDir ,sectStartText, sectEndText, indexNumber);

                            // The new element is placed on layer "AD-INDX" and inserted into the
                            // active viewport's element set.
                            dim.Layer = "AD-INDX";
                            vportRt.ActiveElementSet.InsertElement(dim);


                        }
                    }

                    break;
                }
            }
            EndCreating();
        }

        /// <summary>
        /// Draws an orange rubber-band line from the first point to the cursor until the remaining
        /// picks are made.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (sectStart != null)
            {
                var p = PointInputer.InputP;
                if (sectEnd == null)
                {
                    //绘制sectStart->p的辅助绘图
                    canvas.DrawLine(Constants.AuxOrangePaint, sectStart, p);
                }
                else
                {
                    if (sectDir == null)
                    {

                        canvas.DrawLine(Constants.AuxOrangePaint, sectStart, p);

                    }
                }
            }
        }

        /// <summary>
        /// Live preview while creating, in three stages: only the first point picked, the second
        /// point being picked, or the viewing side being picked. The preview uses the same 600-unit
        /// ticks, 2000-unit threshold, 1000-unit legs and 1000-unit label offset as Draw.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
       
           
            if (sectStart != null)
            {
                var p = PointInputer.InputP;

                // Fixed at 1, so the tick always points along the computed normal.
                int sectSign = 1;

                //创建辅助圆用的画笔
                LcPaint auxDrawPen = GetAuxDrawPen();
                if (sectEnd == null)
                {
              

                    // When the cursor sits on the first point there is no direction yet. Only a
                    // single 600-unit tick is drawn, offset by (0,-600), with one width entry for
                    // its one segment.
                    if (p == sectStart)
                    {
                        Polyline2d polyline = new Polyline2d();
                        //第一个点状态仅仅绘制竖向的一条短线
                        Vector2 topPoint = sectStart + new Vector2(0, -600 * sectSign);
                        polyline.Curve2ds.Add(new Line2d(sectStart, topPoint));
                        polyline.LineWidths.Add((50, 50));
  
                        //绘制线条
                        canvas.DrawCurve(auxDrawPen, polyline);
                    

                        return;
                    }
                    //第二个点填上后
                    Polyline2d polyline1 = new Polyline2d();
                    Polyline2d polyline2 = new Polyline2d();
                    //线条宽度--> 双向50
                    polyline1.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
                    polyline2.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
                    //第二个点有了，剖切点朝向绘制一条线
                    Vector2 v1 = (p - sectStart).Normalize();
                    //法线方向（以上朝向）
                    Vector2 nv1 = ((sectStart + v1 * 10).RotateAround(sectStart, -Math.PI / 2) - sectStart).Normalize();

                
                    //sectStart->nv
                    polyline1.Curve2ds.Add(new Line2d(sectStart + nv1 * 600 * sectSign, sectStart));
                    polyline2.Curve2ds.Add(new Line2d(p + nv1 * 600 * sectSign, p));
                    //绘制辅助线：两个点连线
                    if (sectStart.DistanceTo(p) <= 2000)
                    {
                        Vector2 midPoint = (sectStart + p) / 2;
                        polyline1.Curve2ds.Add(new Line2d(sectStart, midPoint));
                        polyline2.Curve2ds.Add(new Line2d(p, midPoint));
                    }
                    else
                    {
                        polyline1.Curve2ds.Add(new Line2d(sectStart, sectStart+v1*1000));
                        polyline2.Curve2ds.Add(new Line2d(p, p-v1*1000));
                    }

                    // Labels sit 1000 units out along the normal from each end, beyond the
                    // 600-unit ticks.
                    sectStartText.Location = sectStart + nv1 * 1000;
                    sectEndText.Location = p + nv1 * 1000;
                    //绘制线条
                    canvas.DrawCurve(auxDrawPen, polyline1);
                    canvas.DrawCurve(auxDrawPen, polyline2);
                    (sectStartText.RtAction as ElementAction).Draw(canvas, sectStartText, Matrix3.Identity);
                    (sectEndText.RtAction as ElementAction).Draw(canvas, sectEndText, Matrix3.Identity);
                }
                else
                {

                    //sectStart->nv
                    //sectEnd->nv
                    Polyline2d polyline1 = new Polyline2d();
                    Polyline2d polyline2 = new Polyline2d();
                    //线条宽度--> 双向50
                    polyline1.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
                    polyline2.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
              

                    // Here the end points are fixed and only the viewing side follows the cursor.
                    // The normal uses the same projection and collinear fallback as in ExecCreate,
                    // so the preview matches the element that will be created.
                    Vector2 v1 = (sectEnd - sectStart).Normalize();
                    Vector2 v2 = (p - sectStart).Normalize();

                    Vector2 nv1 = (v2 - v2.Dot(v1) * v1).Normalize();
                    if (nv1 == Vector2.Zero)
                    {
                        nv1 = ((sectStart + v1 * 10).RotateAround(sectStart, -Math.PI / 2) - sectStart).Normalize();
                    }

                    //sectStart->nv
                    polyline1.Curve2ds.Add(new Line2d(sectStart + nv1 * 600 * sectSign, sectStart));
                    polyline2.Curve2ds.Add(new Line2d(sectEnd + nv1 * 600 * sectSign, sectEnd));
                    //绘制辅助线：两个点连线
                    if (sectStart.DistanceTo(sectEnd) <= 2000)
                    {
                        Vector2 midPoint = (sectStart + sectEnd) / 2;
                        polyline1.Curve2ds.Add(new Line2d(sectStart, midPoint));
                        polyline2.Curve2ds.Add(new Line2d(sectEnd, midPoint));
                    }
                    else
                    {
                        polyline1.Curve2ds.Add(new Line2d(sectStart, sectStart + v1 * 1000));
                        polyline2.Curve2ds.Add(new Line2d(sectEnd, sectEnd - v1 * 1000));
                    }


                    sectStartText.Location = sectStart + nv1 * 1000;
                    sectEndText.Location = sectEnd + nv1 * 1000;
                    //绘制线条
                    canvas.DrawCurve(auxDrawPen, polyline1);
                    canvas.DrawCurve(auxDrawPen, polyline2);

                    (sectStartText.RtAction as ElementAction).Draw(canvas, sectStartText, Matrix3.Identity);
                    (sectEndText.RtAction as ElementAction).Draw(canvas, sectEndText, Matrix3.Identity);


                }

            }
        }

        /// <summary>
        /// Draws a stored element from its SectStart, SectEnd, SectDir and SectMid. The matrix is
        /// passed to DrawCurve and to each label's own Draw rather than applied to the points here.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {

            DimSectIon dim = element as DimSectIon;
            var displayPen = GetDrawPen(element, true);
            //剖视线（由于要将路径分为剖视线和剖视语句）
            Polyline2d polyline1 = new Polyline2d();
            Polyline2d polyline2 = new Polyline2d();
            //线条宽度--> 双向50
            polyline1.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
            polyline2.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
            
            // Unit direction of the cut line, used for the 1000-unit legs on long cuts.
            Vector2 v1 = (dim.SectEnd - dim.SectStart).Normalize();
            //sectStart->nv
            //sectEnd->nv
            polyline1.Curve2ds.Add(new Line2d(dim.SectStart + dim.SectDir * 600 ,dim.SectStart));
            polyline2.Curve2ds.Add(new Line2d(dim.SectEnd + dim.SectDir * 600 , dim.SectEnd));
            //绘制辅助线：两个点连线
            if(dim.SectStart.DistanceTo(dim.SectEnd) <=2000)
            {
                // Uses the element's SectMid rather than averaging the end points as the preview
                // does.
                polyline1.Curve2ds.Add(new Line2d(dim.SectStart, dim.SectMid));
                polyline2.Curve2ds.Add(new Line2d(dim.SectEnd, dim.SectMid));
            }
            else
            {
                polyline1.Curve2ds.Add(new Line2d(dim.SectStart, dim.SectStart + v1 * 1000));
                polyline2.Curve2ds.Add(new Line2d(dim.SectEnd, dim.SectEnd - v1 * 1000));
            }
         
            //绘制线条
            canvas.DrawCurve(displayPen, polyline1, matrix);
            canvas.DrawCurve(displayPen, polyline2, matrix);

            (dim.SectStartText.RtAction as ElementAction).Draw(canvas, dim.SectStartText, matrix);
            (dim.SectEndText.RtAction as ElementAction).Draw(canvas, dim.SectEndText, matrix);
        }

        /// <summary>
        /// Transforms the end points first and builds the lines from them, so DrawCurve is called
        /// without the matrix. SectDir and the 600 and 1000 lengths are used untransformed.
        /// </summary>
        public override void DrawScale(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DimSectIon dim = element as DimSectIon;
            var displayPen = GetDrawPen(element, true);

            var sectStart = dim.SectStart.Clone().ApplyMatrix3(matrix);
            var sectEnd = dim.SectEnd.Clone().ApplyMatrix3(matrix);
            // The midpoint is recomputed from the transformed ends, not taken from SectMid.
            var sectMid = (sectStart + sectEnd) / 2;
            //剖视线（由于要将路径分为剖视线和剖视语句）
            Polyline2d polyline1 = new Polyline2d();
            Polyline2d polyline2 = new Polyline2d();
            //线条宽度--> 双向50
            polyline1.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
            polyline2.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };

            Vector2 v1 = (sectEnd - sectStart).Normalize();
            //sectStart->nv
            //sectEnd->nv
            polyline1.Curve2ds.Add(new Line2d(sectStart + dim.SectDir * 600  , sectStart));
            polyline2.Curve2ds.Add(new Line2d(sectEnd + dim.SectDir * 600 ,  sectEnd));
            //绘制辅助线：两个点连线
            if (sectStart.DistanceTo(sectEnd) <= 2000)
            {
                polyline1.Curve2ds.Add(new Line2d(sectStart, sectMid));
                polyline2.Curve2ds.Add(new Line2d(sectEnd, sectMid));
            }
            else
            {
                polyline1.Curve2ds.Add(new Line2d(sectStart, sectStart + v1 * 1000));
                polyline2.Curve2ds.Add(new Line2d(sectEnd, sectEnd - v1 * 1000));
            }
            //绘制线条
            canvas.DrawCurve(displayPen, polyline1);
            canvas.DrawCurve(displayPen, polyline2);
  
            //文本转换变量
            var matrixText1 = Matrix3.GetMove(dim.SectStart, sectStart);
            var matrixText2 = Matrix3.GetMove(dim.SectEnd, sectEnd);
            (dim.SectStartText.RtAction as ElementAction).Draw(canvas,  dim.SectStartText, matrixText1); 
            (dim.SectEndText.RtAction as ElementAction).Draw(canvas,  dim.SectEndText, matrixText2); 
        }


        /// <summary>
        /// Draws the lines through the rotation matrix. The labels are only moved to where their
        /// rotated locations land, so their text is not turned with the matrix.
        /// </summary>
        public override void DrawRotate(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DimSectIon dim = element as DimSectIon;
            var displayPen = GetDrawPen(element, true);
            //剖视线（由于要将路径分为剖视线和剖视语句）
            Polyline2d polyline1 = new Polyline2d();
            Polyline2d polyline2 = new Polyline2d();
            //线条宽度--> 双向50
            polyline1.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };
            polyline2.LineWidths = new List<(double, double)>() { (50, 50), (50, 50) };

            Vector2 v1 = (dim.SectEnd - dim.SectStart).Normalize();
            //sectStart->nv
            //sectEnd->nv
            polyline1.Curve2ds.Add(new Line2d(dim.SectStart + dim.SectDir * 600, dim.SectStart));
            polyline2.Curve2ds.Add(new Line2d(dim.SectEnd + dim.SectDir * 600, dim.SectEnd));
            //绘制辅助线：两个点连线
            if (dim.SectStart.DistanceTo(dim.SectEnd) <= 2000)
            {
                polyline1.Curve2ds.Add(new Line2d(dim.SectStart, dim.SectMid));
                polyline2.Curve2ds.Add(new Line2d(dim.SectEnd, dim.SectMid));
            }
            else
            {
                polyline1.Curve2ds.Add(new Line2d(dim.SectStart, dim.SectStart + v1 * 1000));
                polyline2.Curve2ds.Add(new Line2d(dim.SectEnd, dim.SectEnd - v1 * 1000));
            }
            //绘制线条
            canvas.DrawCurve(displayPen, polyline1, matrix);
            canvas.DrawCurve(displayPen, polyline2, matrix);

            // Clones are transformed so that the element's stored locations stay unchanged.
            var sectStart1Location = dim.SectStartTextLocation.Clone().ApplyMatrix3(matrix);
            var sectEnd1Location = dim.SectEndTextLocation.Clone().ApplyMatrix3(matrix);
            //文本转换变量
            var matrixText1 = Matrix3.GetMove(dim.SectStartTextLocation, sectStart1Location);
            var matrixText2 = Matrix3.GetMove(dim.SectEndTextLocation, sectEnd1Location);

            (dim.SectStartText.RtAction as ElementAction).Draw(canvas, dim.SectStartText, matrixText1);
            (dim.SectEndText.RtAction as ElementAction).Draw(canvas, dim.SectEndText, matrixText2);
        }

        /// <summary>
        /// Drag state written by SetDragGrip while a grip is moving and read by DrawDragGrip: the
        /// grip name, the cursor position and the element being dragged.
        /// </summary>
        string _gripName;
        Vector2 _position;
        DimSectIon _dim;
        /// <summary>
        /// Draws a faded copy (transparency "80") showing the result of the current drag, plus an
        /// orange line from the grip's original position to the cursor. It does nothing until
        /// SetDragGrip has stored an element.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {

            //获取拖拽外观元素副本，设置半透明，跟随拖拽点进行绘制
            if (_dim == null) return;
            var element = _dim.Clone() as DimSectIon;
            element.Transparency = "80";

            if(_gripName == "SectStart")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectStart, _position);
                Vector2 normal = (_dim.SectEnd - _dim.SectStart).Normalize();
                // An end grip can only slide along the cut line: the cursor offset is projected
                // onto the line's direction. Example: start (0,0), end (1000,0), cursor
                // (-200,300): the dot product with (1,0) is -200, so the new start is (-200,0).
                Vector2 v = (_position - _dim.SectStart).Dot(normal) * normal;
                Vector2 newSectStart = _dim.SectStart + v;

                element.SectStart = newSectStart;

                //执行拷贝后对象的绘制
                Draw(canvas, element, Matrix3.Identity);
            }
            if(_gripName == "SectEnd")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectEnd, _position);
                Vector2 normal = (_dim.SectEnd - _dim.SectStart).Normalize();
                Vector2 v = (_position - _dim.SectEnd).Dot(normal) * normal;
                Vector2 newSectEnd = _dim.SectEnd + v;

                element.SectEnd = newSectEnd;

                //执行拷贝后对象的绘制
                Draw(canvas, element, Matrix3.Identity);
            }
            if (_gripName == "SectMid")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectMid, _position);
                // The mid grip moves the whole symbol, so the original element is drawn through a
                // translation by the cursor offset rather than by editing the copy.
                Vector2 offset = _position - _dim.SectMid;

                //移动变换下的副本元素可以直接通过drawmove绘制，并且辅助线绘制偏移的线段
                Matrix3 matrix = new Matrix3().MakeTranslation(offset.X, offset.Y);
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectMid, _position);
                Draw(canvas, _dim, matrix);

            }
            // Label grips move only the label; the copy is drawn with the label at the cursor.
            if (_gripName == "SectStartTextLocation")
            {
                //拖拽端点变动的辅助线
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectStartTextLocation, _position);
                element.SectStartTextLocation = _position;
              
                Draw(canvas, element, Matrix3.Identity);
            }
            if (_gripName == "SectEndTextLocation")
            {
                //拖拽端点变动的辅助线
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.SectEndTextLocation, _position);
                element.SectEndTextLocation = _position;
                Draw(canvas, element, Matrix3.Identity);
            }
        }
        /// <summary>
        /// Returns five grips in a fixed order: start, end, midpoint and the two label locations.
        /// Each grip's Name is the key that SetDragGrip and DrawDragGrip match.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimSectIon dim = element as DimSectIon;

            List<ControlGrip> gs = new List<ControlGrip>();

            ControlGrip startGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectStart",
                Position = dim.SectStart
            };

            gs.Add(startGrip);
            ControlGrip endGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectEnd",
                Position = dim.SectEnd
            };

            gs.Add(endGrip);
            ControlGrip midGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectMid",
                Position = dim.SectMid
            };

            gs.Add(midGrip);
            ControlGrip startTextGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectStartTextLocation",
                Position = dim.SectStartTextLocation
            };

            gs.Add(startTextGrip);
            ControlGrip endTextGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectEndTextLocation",
                Position = dim.SectEndTextLocation
            };

            gs.Add(endTextGrip);

            return gs.ToArray();
        }
        /// <summary>
        /// During a drag (isEnd false) this only records the grip, cursor and element for
        /// DrawDragGrip. When the drag ends it applies the same rules to the real element: end
        /// points are projected onto the cut line, while the midpoint and label locations are set
        /// to the cursor position.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimSectIon dim = element as DimSectIon;
            _dim = dim;
            if(isEnd==false)
            {
                //绘制过程中的更新
                _gripName = grip.Name;
                _position = position;
                return;
            }
            if(grip.Name == "SectStart")
            {
                // The direction is read from the element before SectStart is replaced, so it is
                // the cut line as it was when the drag began.
                Vector2 normal = (dim.SectEnd - dim.SectStart).Normalize();
                Vector2 v = (position - dim.SectStart).Dot(normal) * normal;
                Vector2 newSectStart = dim.SectStart + v;

                dim.SectStart = newSectStart;
            }
            if (grip.Name == "SectEnd")
            {
                
                Vector2 normal = (dim.SectEnd - dim.SectStart).Normalize();
                Vector2 v = (position - dim.SectEnd).Dot(normal) * normal;
                Vector2 newSectEnd = dim.SectEnd + v;

                dim.SectEnd = newSectEnd;
            }
            if(grip.Name == "SectMid")
            {
                // How moving the midpoint shifts the rest of the symbol is left to the element's
                // SectMid setter.
                dim.SectMid = position;
                
            }
            if(grip.Name == "SectStartTextLocation")
            {
                dim.SectStartTextLocation = position;
            }
            if (grip.Name == "SectEndTextLocation")
            {
                dim.SectEndTextLocation = position;
            }
        }
        /// <summary>
        /// Exposes three editable values in the "Data" category. Input that does not parse, or is
        /// not positive (heights and depths), or is empty (the number) is ignored and leaves the
        /// old value.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
                {
                    new PropertyObserver()
                    {
                        Name="TextHeight",
                        DisplayName="编号文字字高",
                        CategoryName = "Data",
                        CategoryDisplayName = "数据",
                        Getter = (ele)=>{
                            return (ele as DimSectIon).TextHeight;
                        },
                        Setter = (ele, value)=>{
                            // Rejects non-numeric text and zero or negative heights, so the text
                            // height stays positive.
                            if(double.TryParse(value.ToString(), out var v))
                            {
                                if (v > 0)
                                    (ele as DimSectIon).TextHeight = v;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name="IndexNumber",
                        DisplayName="编号",
                        CategoryName = "Data",
                        CategoryDisplayName = "数据",
                        Getter = (ele)=>{
                            return (ele as DimSectIon).IndexNumber;
                        },
                        Setter = (ele, value)=>{
                           
                            // An empty string would leave the labels blank, so it is not accepted.
                            if(value.ToString() !="")
                                (ele as DimSectIon).IndexNumber = value.ToString();
                            
                        }
                    },
                     new PropertyObserver()
                    {
                        Name="SectDepth",
                        DisplayName="深度",
                        CategoryName = "Data",
                        CategoryDisplayName = "数据",
                        Getter = (ele)=>{
                            return (ele as DimSectIon).SectDepth;
                        },
                        Setter = (ele, value)=>{
                            // Same rule as the text height: only a positive number replaces the
                            // depth.
                            if(double.TryParse(value.ToString(),out var v))
                            {
                                if(v>0)
                                    (ele as DimSectIon).SectDepth = v;
                            }
                               
                           
                        }
                    },
                };
        }
        /// <summary>
        /// Adds a "Sect" group after the base groups, with one command button, "SectToView".
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var groups = base.GetTabButtonGroups();
            TabButtonGroup sectionGroup = new TabButtonGroup()
            {
                Name = "Sect",
                Text = "剖切定位",
                Buttons = new List<TabButton>()
                {
                    new TabButton()
                    {
                        Name = "SectToView",
                        Text = "定位到剖面图",
                        IsCommand = true,
                    }
                }
            };
            groups.Add(sectionGroup);
            return groups;
        }
    }
}
