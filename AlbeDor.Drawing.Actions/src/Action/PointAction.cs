/*
 * Supplies the behaviour of point elements: creating one point interactively, dragging its grip,
 * editing X and Y in the property panel, and snapping to it. ExecCreate asks a PointInputer for
 * one coordinate and adds it to the active element set. Grip editing is split over calls:
 * GetControlGrips supplies a grip named "Point". SetDragGrip stores the grip name and position in
 * fields while the drag runs, and DrawDragGrip reads that stored position. The end call of
 * SetDragGrip writes the position to the point. SnapPoint returns a result only when the cursor
 * lies within maxDistance of the point.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Linq;



namespace AlbeDor.Drawing.Actions.Action
{
    public class PointAction : Curve2dAction
    {
        private List<Vector2> points;

        /// <summary>
        /// Parameterless constructor used only by Initilize to build the registered prototype,
        /// which has no document editor.
        /// </summary>
        PointAction()
        {
        }

        public PointAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Point");
        }

        /// <summary>
        /// ExecCreate reads CreateMethods[0].Steps[0], so this single step's Options text is the
        /// prompt shown for the point.
        /// </summary>
        static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod
            {
                Name = "P",
                Description = "创建点",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep{
                        Name = "Step0",
                        Options = "指定一个点/输入坐标值:"
                    }
                }
            }
        };

        /// <summary>
        /// Stores the prototype in ElementActions.LcPoint and also maps BuiltinElementType.Point to
        /// it in LcDocument.ElementActions.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.LcPoint = new PointAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Point, ElementActions.LcPoint);
 
        }

        PointInputer PointInputer { get; set; }
        Vector2 Point { get; set; }
        bool IsClosed { get; set; }
        
        /// <summary>
        /// Declared async void, so callers cannot await the end of creation; control returns to
        /// them at the first await.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();



            points = new List<Vector2>();

            this.PointInputer = new PointInputer(docEditor);

            var makeParam = CreateMethods[0];
            var firstInput = makeParam.Steps[0];

            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            InputResult result = await PointInputer.Execute(firstInput.Options);
            // The cancel flag is checked before the result, so a cancelled input ends the command
            // even if a result object came back.
            if(PointInputer.isCancelled)
            {
                Cancel();
                return;
            }
            if (result == null)
            {
                Cancel();
                return;
            }
            // A result without ValueX adds no point but still reaches EndCreating. An option of
            // "C" only flips IsClosed and adds no point either.
            if(result.ValueX != null)
            {
                if(result.Option != null)
                {
                    if (result.Option == "C")
                    {
                        IsClosed = !IsClosed;
                    }
                }
                else
                {
                    //第一个点
                    Point = (Vector2)result.ValueX;

                    points.Add(Point);
                    vportRt.ActiveElementSet.AddPoint(Point);
                }
            }
            // The inputer is dropped before EndCreating, so each ExecCreate builds a fresh one.
            PointInputer = null;
            EndCreating();

        }

        /// <summary>
        /// Expects an LcPoint. Returns one grip at the point's own position, and SetDragGrip
        /// matches it by the name "Point".
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var point = element as LcPoint;
            List<ControlGrip> grips = new List<ControlGrip>();

            var grip = new ControlGrip()
            {
                Element = point,
                Name = "Point",
                Position = point.Point
            };

            grips.Add(grip);

            return grips.ToArray();
        }

        Vector2 _position;
        string _gripName;
        LcPoint _point;
        /// <summary>
        /// Calls with isEnd false only record the grip name and cursor position for drawing. The
        /// isEnd call applies the position, using the grip name from an earlier call.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var point = element as LcPoint;
            this._point = point;
            if (!isEnd)
            {
                this._gripName = grip.Name;
                this._position = position;
            }
            else
            {
                var wcsPoint = position;
                if (_gripName == "Point")
                {
                    point.SetProps((LcPoint.PN_Point, wcsPoint));
                }
            }
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // _position stays null until SetDragGrip has run once, so nothing is drawn before a
            // drag starts.
            if (_position != null)
            {
                double tolerance = 1;
                LcPaint paint = new LcPaint
                {
                    Color = Color.White,
                    IsStroke = true,
                };
                // With tolerance 1 and a position of (10, 5), the square spans from (9, 4) with
                // width and height 2, centred on the cursor.
                canvas.DrawRect(paint, _position.X - tolerance, _position.Y - tolerance, tolerance * 2, tolerance * 2);
            }
        }

        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                new PropertyObserver
                {
                    Name = "PointX",
                    DisplayName = "位置 X 坐标",
                    CategoryName = "Geometry",
                    CategoryDisplayName = "几何图形",
                    Getter = ele => (ele as LcPoint).Point.X,
                    Setter = (ele, value) => {
                        var point = ele as LcPoint;

                        // Only X is replaced from the converted value. Y is kept, and the new
                        // vector goes through SetProps rather than being assigned directly.
                        Vector2 v2 = new Vector2(Convert.ToDouble(value), point.Point.Y);

                        point.SetProps((LcPoint.PN_Point, v2));
                    }
                },
                new PropertyObserver
                {
                    Name = "PointY",
                    DisplayName = "位置 Y 坐标",
                    CategoryName = "Geometry",
                    CategoryDisplayName = "几何图形",
                    Getter = ele => ((ele as LcPoint).Point.Y),
                    Setter = (ele, value) => {
                        var point = ele as LcPoint;

                        // Mirrors the X setter: the converted value replaces Y and X is kept.
                        Vector2 v2 = new Vector2(point.Point.X, Convert.ToDouble(value));

                        point.SetProps((LcPoint.PN_Point, v2));
                    }
                }
            };
        }

        public override SnapPointResult SnapPoint(SnapRuntime snapRt, LcElement element, Vector2 point, double maxDistance, bool IsReturn, Matrix3 matrix3)
        {
            var pointItem = element as LcPoint;

            SnapSettings settings = SnapSettings.Current;

            SnapPointResult result = new SnapPointResult { Element = element };
            var curve = pointItem.GetCurves()[0];

            if (settings.ObjectOn)
            {
                // The distance is measured against the untransformed point, and only the returned
                // point is passed through matrix3.
                if (settings.PointType.Has(SnapPointType.Center) && (point - pointItem.Point).Length() <= maxDistance)
                {
                    result.Point = pointItem.Point.Clone().ApplyMatrix3(matrix3);
                    result.Type = SnapPointType.Center;
                    result.Curves.Add(new SnapRefCurve(SnapPointType.Center, curve));
                }
                // Node is tested after Center. When both are enabled and in range, Type ends as
                // Node while Curves holds both references.
                if (settings.PointType.Has(SnapPointType.Node) && (point - pointItem.Point).Length() <= maxDistance)
                {
                    result.Point = pointItem.Point.Clone().ApplyMatrix3(matrix3);
                    result.Type = SnapPointType.Node;
                    result.Curves.Add(new SnapRefCurve(SnapPointType.Node, curve));
                }
            }
            // Point is set only by a successful match, so null here means nothing was within
            // maxDistance.
            if (result.Point != null)
            {
                return result;
            }
            return null;
        }
    }
}
