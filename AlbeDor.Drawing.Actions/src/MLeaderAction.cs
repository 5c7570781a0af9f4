using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using netDxf.Tables;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    // 多重引线标注
    // 引线标注类
    public class MLeaderAction:ElementAction
    {
        public MLeaderAction()
        { }

        /// <summary>
        /// The editor-bound constructor is the one used for interactive creation, and it writes its
        /// command prompt through commandCtrl as soon as the action is built.
        /// </summary>
        public MLeaderAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Line");
           
        }

        /// <summary>
        /// Holds one create method with three prompts; ExecCreate reads only the first two in
        /// order, asking first for the arrow point and then for the baseline point.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "MLeader",
                Description = "创建引线标注",
                Steps=new LcCreateStep[]
                {
                    new LcCreateStep(){ Name="Step0" , Options="指定引线箭头的位置或 [引线基线优先(L)/内容优先(C)/选项(O)] <引线基线优先>:"},
                    new LcCreateStep(){ Name="Step1" , Options="指定引线基线的位置:"},
                    new LcCreateStep(){ Name="Step2" , Options="指定引线箭头的位置:"},
                }
            },
            
        };
        /// <summary>
        /// Registers a shared instance, built without an editor, as the action for MLeader
        /// elements, so drawing, grips and double-click handling for existing leaders go through
        /// it.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.MLeader = new MLeaderAction();
            LcDocument.ElementActions.Add(BuiltinElementType.MLeader, ElementActions.MLeader);
        }
        LcTextStyle textStyle;
        TextEditAction textEditAction;
        public Vector2 PrePoint { get; set; }
        /// <summary>
        /// StartPoint is the arrow tip; EndPoint is the baseline point, and as a field it keeps its
        /// value from one ExecCreate run to the next.
        /// </summary>
        private Vector2 StartPoint;
        private Vector2 EndPoint;

    
        private Vector2 firstPoint { get; set; }
        private Vector2 secondPoint { get; set; }
        private PointInputer inputer { get; set; }
        private List<Curve2d> Segments { get; set; }

      

        /// <summary>
        /// Starts creation, asks for the arrow point and then the baseline point, builds a
        /// multiline text box and a leader from them, inserts and selects the leader, and then
        /// hands off to text editing; being async void, its caller cannot await it.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            this.StartCreating();
            inputer = new PointInputer(this.docEditor);


            LcCreateMethod curMethod = CreateMethods[0];
            LcCreateStep curStep = curMethod.Steps[0];

            var result = await inputer.Execute(curStep.Options);
            // With no result or no point, the method skips to the EndCreating call at the end.
            if(result!=null&&result.ValueX!=null)
            {
                StartPoint = (Vector2)result.ValueX;

                curStep = curMethod.Steps[1];
                result = await inputer.Execute(curStep.Options);
                if (result != null)
                {
                    // A picked point replaces EndPoint; an option keyword with no point keeps
                    // going with the previous EndPoint value, while no point and no option, or no
                    // earlier EndPoint, ends creation.
                    if (result.ValueX != null)
                        EndPoint = (Vector2)result.ValueX;
                    else if (result.Option == null || EndPoint == null)
                    {
                        this.EndCreating();
                        return;
                    }

                    this.EndCreating();
                    
                     vportRt.Control.SetTextEdit(false);

                    // The text box corners are offset from EndPoint, e.g. EndPoint (100,50) gives
                    // corners (108,300) and (5108,-1950).
                    Vector2 startloc = new Vector2(EndPoint.X + 8,EndPoint.Y+250);
                    Vector2 endloc = new Vector2(EndPoint.X + 5008, EndPoint.Y-2000);
                    mText = new LcMText(startloc, endloc);
                    mText.Initilize(docRt.Document);



                    LcMLeader newEnt = new LcMLeader();

                    // TextLocation sits DoglegLength to the right of EndPoint, so the dogleg start
                    // that Draw computes (TextLocation.X - DoglegLength) lands back on EndPoint:
                    // with EndPoint (100,50), TextLocation is (108,50) and the dogleg starts at
                    // (100,50).
                    newEnt.ToleranceLocation = StartPoint;
                    newEnt.DoglegLength = 8;
                    newEnt.TextLocation=new Vector2(EndPoint.X+8, EndPoint.Y); ;
                    newEnt.TextHeight = 4;
                    newEnt.Text = mText;
                    newEnt.TextStyle = docRt.Document.ActiveTextStyle;



                    // The leader is initialized against the document before it goes into the
                    // active element set.
                    newEnt.Initilize(docRt.Document);
                    vportRt.ActiveElementSet.InsertElement(newEnt);


                    mText.TextStyle = docRt.Document.ActiveTextStyle;

                    // Selects the new leader and then starts multiline text editing, with null
                    // arguments, on a fresh TextEditAction.
                    docRt.Action.SelectedElements.Add(newEnt);

                    commandCtrl.EnabledControl(true);
                    textEditAction = new TextEditAction(docEditor);
                    textEditAction.ExecMTextEdit(null);
                    return;
                }



            }

            this.EndCreating();
        }
        /// <summary>
        /// Runs the base cancel first, then removes this command's prompt from the command line.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            this.commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Reads points as consecutive pairs and adds one model-space line per pair, then stores
        /// the last pair's direction and end point on the viewport; it needs a list with an even
        /// count of at least two, since an odd count indexes past the end.
        /// </summary>
        public void CreateElements()
        {
            for (int i = 0; i < points.Count; i += 2)
            {
                var p1 = points[i];
                var p2 = points[i + 1];
                docRt.Document.ModelSpace.AddLine(p1, p2);
            }

            vportRt.CreateNormalize = (points[points.Count - 1] - points[points.Count - 2]).Normalize();
            vportRt.LastEnd = points[points.Count - 1];
        }
        #region override 方法
        //-------------------------------------
        //override 方法 
        //-------------------------------------
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            // Double-clicking a leader runs the MTEDIT command.
            return "MTEDIT";
        }

        public override void DrawAuxLines(LcCanvas2d canvas)
        {
        }
        public override void Draw(LcCanvas2d canvas,LcElement element, Vector2 offset)
        {
            // Turns the offset into a translation matrix and reuses the matrix overload.
            Draw(canvas, element, Matrix3.GetTranslate(offset));
        }
        /// <summary>
        /// Draws the leader line from the arrow tip to the dogleg start, a filled triangular
        /// arrowhead at the tip, the horizontal dogleg to TextLocation, and finally the text
        /// through its own action with the same matrix.
        /// </summary>
        public override void Draw(LcCanvas2d canvas,LcElement element, Matrix3 matrix)
        {
            LcPaint paint = LcPaint.Default;
            LcMLeader mLeader = element as LcMLeader;


            Vector2 jwPoint = new Vector2(mLeader.TextLocation.X - mLeader.DoglegLength, mLeader.TextLocation.Y);
            canvas.DrawLine(paint, mLeader.ToleranceLocation, jwPoint, matrix);

            LcPaint arrowPaint = new LcPaint() { Color = Color.White, IsStroke = false };
            Polygon2d poly = new Polygon2d();
            // The arrowhead is 4 units long and 1 unit wide, e.g. tip (0,0) with dogleg start
            // (10,0) gives v=(1,0), center (4,0), v1=(0,-1), so the triangle is (0,0), (4,-0.5),
            // (4,0.5).
            var v = (jwPoint - mLeader.ToleranceLocation).Normalize();
            var center = mLeader.ToleranceLocation + 4 * v;

            var v1 = new Vector2(v.Y, -v.X);
           
            poly.Points = new Vector2[] { mLeader.ToleranceLocation, center + 0.5 * v1, center - 0.5 * v1 };
            canvas.DrawCurve(arrowPaint, poly, matrix);
            canvas.DrawLine(paint, jwPoint, mLeader.TextLocation, matrix);

            (mLeader.Text.RtAction as ElementAction).Draw(canvas, mLeader.Text, matrix);
        }
        /// <summary>
        /// While the points are being picked, draws a rubber-band line from the arrow point to the
        /// inputer's current point; inputCalc is null when no inputer has been made yet.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            LcPaint paint = LcPaint.Default;
            var inputCalc = inputer?.InputP;
            if (this.StartPoint != null)
            {
                canvas.DrawLine(paint, this.StartPoint, inputCalc);
            }
        }

        /// <summary>
        /// Returns three grips in a fixed order: the arrow tip, the dogleg start computed as in
        /// Draw, and the text location.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcMLeader mLeader = element as LcMLeader;
            List<ControlGrip> list = new List<ControlGrip>();
            //起点
            ControlGrip startgrip=new ControlGrip() { Element=mLeader,Name="Start",Position=mLeader.ToleranceLocation};
            list.Add(startgrip);
            //终点
            Vector2 jwPoint=new Vector2(mLeader.TextLocation.X - mLeader.DoglegLength, mLeader.TextLocation.Y);
            ControlGrip endgrip = new ControlGrip() { Element = mLeader, Name = "End", Position = jwPoint };
            list.Add(endgrip);
            //这个地方指的是文字的控制点，文字的控制点和起点的作用是不一样的
            ControlGrip textstartgrip=new ControlGrip() {Element = mLeader, Name = "TextStart", Position = mLeader.TextLocation };
            list.Add(textstartgrip);
            return list.ToArray();
        }

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {

        }
        #endregion

        //引线标注处理逻辑
        public LcMText mText;
        private string _gripName;

        private Vector2 _position;
        private LcLine _line;
        private List<Vector2> points;
        private bool abandon;
    }
}
