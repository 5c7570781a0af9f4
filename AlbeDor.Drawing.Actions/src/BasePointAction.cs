/*
 * Adds the base-point command and the drawing, grip, snap and property behaviour for base-point
 * elements. ExecCreate asks for one point and creates a base point there with a radius of 150. It
 * then makes it the default base point of each Drawing element whose bounding box contains it, and
 * sets the scene's relative point when a scene exists. Draw renders the stored element,
 * DrawAuxLines shows a preview at the cursor, and SetDragGrip and DrawDragGrip share the
 * _gripName, _position and _basePoint fields between a drag in progress and its preview.
 */
namespace AlbeDor.Drawing.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlbeDor.Core;
    using AlbeDor.Core.Elements;
    using AlbeDor.Drawing;
    using AlbeDor.MathLib;
    using AlbeDor.Runtime;
    using ThreeJs4Net;

    /// <summary>
    /// 创建基准点
    /// BasePoint
    /// </summary>
    public class BasePointAction : ElementAction
    {
        /// <summary>
        /// The parameterless constructor is the one Initilize uses to register the action, so it
        /// writes no command prompt.
        /// </summary>
        public BasePointAction()
        {
        }

        /// <summary>
        /// An instance built with an editor is used for an interactive command, so it announces the
        /// command in the info area.
        /// </summary>
        public BasePointAction(IDocumentEditor docEditor) : base(docEditor)
        {
            //修改信息区输出的命令提示
            commandCtrl.WriteInfo("命令：BasePoint");
        }

        /// <summary>
        /// One creation method with a single step: ExecCreate picks method 0 and step 0 and uses
        /// that step's Options text as the point prompt.
        /// </summary>
        static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "BasePoint",
                Description = "创建基准点",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name = "Step0", Options = "指定定位点:" },//第一步
                }
            }
        };

        /// <summary>
        /// Registers one shared instance as the element action for BuiltinElementType.BasePoint,
        /// which is how the document finds the drawing, grip, snap and property code below.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.BlockRef = new BasePointAction();
            LcDocument.ElementActions.Add(BuiltinElementType.BasePoint, ElementActions.BlockRef);
        }

        private string BlockName => "BasePoint";

        /// <summary>
        /// Last point picked in ExecCreate.
        /// </summary>
        private Vector2 point { get; set; }

        /// <summary>
        /// Holds the point inputer for a running command and is cleared when creation ends;
        /// DrawAuxLines also replaces it on every call.
        /// </summary>
        private PointInputer inputer { get; set; }

        /// <summary>
        /// 创建基准点
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            LcDocument doc = docRt.Document;
            StartCreating();
            inputer = new PointInputer(docEditor);
            var method = SetCurMethod(CreateMethods, 0);
            var step = SetCurStep(method, 0);
            InputResult result = await inputer.Execute(step.Options);

            // Both a user cancel and an empty result end the command through Cancel, so nothing is
            // created.
            if (inputer.isCancelled)
            {
                Cancel();
                return;
            }
            if (result == null || result.ValueX == null)
            {
                Cancel();
                return;
            }
            // Creation uses fixed values: the picked point and a radius of 150, which Draw turns
            // into circles of 100 and 50.
            point = (Vector2)result.ValueX;
            LcBasePoint lcBasePoint = doc.CreateObject<LcBasePoint>();
            lcBasePoint.Point = point;
            lcBasePoint.Radius = 150;
            lcBasePoint.IsFireChangedEvent = true;
            vportRt.ActiveElementSet.InsertElement(lcBasePoint);
            //查询基点内部的Drawing,并将基点设置给它，作为默认基点
            var drawings = docRt.Document.ModelSpace.Elements
                .Where(x => x.Type == BuiltinElementType.Drawing).ToList();
            // Uses the bounding box as a polygon, so a Drawing counts only if the new point lies
            // inside its box. Because each match is overwritten, a newer base point replaces the
            // default set by an earlier one.
            foreach (LcDrawing d in drawings)
            {
                if (lcBasePoint.IncludedByBox(d.BoundingBox.ToPolygon()))
                {
                    d.BuildingBasePoint = lcBasePoint;
                }
            }
            //总平图设置场景基点
            if (docRt.Document.Scene != null)
            {
                docRt.Document.Scene.RelativePoint = lcBasePoint.Point;
            }

            // The inputer is cleared before EndCreating so the finished command keeps no reference
            // to it.
            inputer = null;
            EndCreating();
        }

        /// <summary>
        /// Turns the offset into a translation matrix so both overloads share one drawing path.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offSet)
        {
            Draw(canvas, element, Matrix3.GetTranslate(offSet));
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            LcBasePoint lcBasePoint = element as LcBasePoint;

            if (lcBasePoint == null)
                return;

            // Integer thirds of the radius: with a radius of 150 the circles are 100 and 50. The
            // two crosshair lines each span 2 × Radius through the point.
            DrawCircle(lcBasePoint.Radius / 3 * 2);
            DrawCircle(lcBasePoint.Radius / 3);
            DrawLine(lcBasePoint.Point + new Vector2(0, lcBasePoint.Radius),
                lcBasePoint.Point - new Vector2(0, lcBasePoint.Radius));
            DrawLine(lcBasePoint.Point + new Vector2(lcBasePoint.Radius, 0),
                lcBasePoint.Point - new Vector2(lcBasePoint.Radius, 0));

            void DrawCircle(double Radius)
            {
                // Only the centre goes through the matrix; the radius is passed in untransformed
                // units.
                Matrix3 matrix3 = matrix;
                Vector2 point = matrix3.MultiplyPoint(lcBasePoint.Point);

                LcPaint paint = new LcPaint();
                paint.Color = AlbeDor.MathLib.Color.White;
                paint.IsStroke = true;
                AlbeDor.MathLib.Circle2d circle = new AlbeDor.MathLib.Circle2d();
                circle.Radius = Radius;
                circle.Center = point;
                canvas.DrawCurve(paint, circle);
            }

            void DrawLine(Vector2 vStart, Vector2 vEnd)
            {
                Matrix3 matrix3 = matrix;
                var start = matrix3.MultiplyPoint(vStart);
                var end = matrix3.MultiplyPoint(vEnd);

                LcPaint paint = new LcPaint();
                paint.Color = AlbeDor.MathLib.Color.White;
                paint.IsStroke = true;

                canvas.DrawLine(paint, start, end);
            }
        }

        /// <summary>
        /// Exposes one grip, named "Point", at the element's position; SetDragGrip matches on that
        /// name.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcBasePoint lcBasePoint = element as LcBasePoint;
            List<ControlGrip> grips = new List<ControlGrip>();
            grips.Add(new ControlGrip()
            {
                Element = lcBasePoint,
                Name = "Point",
                Position = lcBasePoint.Point,
            });

            return grips.ToArray();
        }

        string _gripName;
        Vector2 _position;
        LcBasePoint _basePoint;
        /// <summary>
        /// While dragging (isEnd false), only the grip name and cursor position are stored for
        /// DrawDragGrip. The element's Point changes only when the drag ends on the "Point" grip.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LcBasePoint basePoint = element as LcBasePoint;
            _basePoint = basePoint;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                if (grip.Name == "Point")
                {
                    basePoint.Point = position;
                }
            }
        }

        /// <summary>
        /// Draws the gray preview circles at the dragged position while the "Point" grip is moving,
        /// otherwise at the stored point. It draws nothing until SetDragGrip has run.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_basePoint == null)
                return;

            void DrawCircle(double Radius)
            {
                Vector2 p = _basePoint.Point;
                if (_gripName == "Point")
                {
                    p = _position;
                }
                AlbeDor.MathLib.Circle2d circle = new AlbeDor.MathLib.Circle2d();
                circle.Radius = Radius;
                circle.Center = p;
                var pen = new LcPaint();
                pen.Color = MathLib.Color.Gray;
                pen.IsStroke = true;
                canvas.DrawCurve(pen, circle);
            }

            DrawCircle(_basePoint.Radius / 3 * 2);
            DrawCircle(_basePoint.Radius / 3);
        }

        /// <summary>
        /// Preview at the cursor during placement. The fixed sizes 100, 50 and 150 match what Draw
        /// shows for the default radius of 150 (2/3, 1/3 and full radius).
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            inputer = new PointInputer(docEditor);
            Vector2 movePoint = inputer.InputP;
            var pen = new LcPaint();
            pen.Color = MathLib.Color.Gray;
            pen.IsStroke = true;
            draw(100);
            draw(50);
            int length = 150;

            Vector2 start = movePoint + new MathLib.Vector2(length, 0);
            Vector2 end = movePoint - new MathLib.Vector2(length, 0);
            drawLline(start, end);

            start = movePoint + new MathLib.Vector2(0, length);
            end = movePoint - new MathLib.Vector2(0, length);
            drawLline(start, end);

            void draw(double Radius)
            {
                AlbeDor.MathLib.Circle2d circle = new AlbeDor.MathLib.Circle2d();
                circle.Radius = Radius;
                circle.Center = movePoint;
                canvas.DrawCurve(pen, circle);
            }

            void drawLline(Vector2 start, Vector2 end)
            {
                canvas.DrawLine(pen, start, end);
            }
        }


        /// <summary>
        /// The X and Y setters each build a new Vector2 that keeps the other coordinate, so editing
        /// one field never moves the point along the other axis.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            List<PropertyObserver> properties = new List<PropertyObserver>(){
                new PropertyObserver(){
                    Name = "PointX",
                    DisplayName = "定位点 X 坐标",
                    Getter = (ele) => (ele as LcBasePoint).Point.X,
                    Setter = (ele,value) =>
                    {
                        LcBasePoint lcElement = ele as LcBasePoint;
                        lcElement.Point = new Vector2(Convert.ToDouble(value), lcElement.Point.Y);
                    }
                },
                new PropertyObserver(){
                    Name = "PointY",
                    DisplayName = "定位点 Y 坐标",
                    Getter = (ele) => (ele as LcBasePoint).Point.Y,
                    Setter = (ele,value) =>
                    {
                        LcBasePoint lcElement = ele as LcBasePoint;
                        double y =  Convert.ToDouble(value);
                        lcElement.Point = new Vector2(lcElement.Point.X, y);
                    }
                },
            };

            return properties;
        }

        /// <summary>
        /// Snaps only when object snap is on, the Extension2 type is enabled, and the cursor is
        /// within maxDistance of the point. In every other case it returns null.
        /// </summary>
        public override SnapPointResult SnapPoint(SnapRuntime snapRt, LcElement element, Vector2 point, double maxDistance, bool IsReturn, Matrix3 matrix3)
        {
            LcBasePoint lcBasePoint = element as LcBasePoint;
            SnapSettings sets = SnapSettings.Current;
            SnapPointResult result = new SnapPointResult();
            result.Element = element;
            if (sets.ObjectOn && sets.PointType.Has(SnapPointType.Extension2) && (point - lcBasePoint.Point).Length() <= maxDistance)
            {
                result.Point = lcBasePoint.Point;
                result.Type = SnapPointType.Extension2;
                // A zero-length line at the point is the reference curve attached to the snap.
                AlbeDor.MathLib.Line2d line = new AlbeDor.MathLib.Line2d(lcBasePoint.Point, lcBasePoint.Point);
                result.Curves.Add(new SnapRefCurve(SnapPointType.Extension2, line));
            }

            return result.Point == null ? null : result;
        }
    }
}
