/*
 * Provides the interactive command, drawing, grip editing and property panel for the DimCompass
 * element. ExecCreate asks for a position and then a direction, given as a second point, a typed
 * angle or the default 90, and inserts a DimCompass built from those answers. While the command
 * runs, DrawTemp and DrawAuxLines draw a preview from the Location and PointInputer fields, and
 * whether Location is null tells them which prompt is active. Draw renders stored compasses, and
 * GetControlGrips exposes three grips. SetDragGrip records a grip drag for DrawDragGrip and
 * applies it on release, and GetPropertyObservers maps property-panel edits onto the element.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using Matrix4 = AlbeDor.MathLib.Matrix4;
using Vector3 = AlbeDor.MathLib.Vector3;
using AlbeDor.Core.Elements.Dim;

namespace AlbeDor.Drawing.Actions
{
    public class DimCompassAction : ElementAction
    {
        /// <summary>
        /// A single creation method whose two steps ExecCreate selects by index: step 0 asks for
        /// the position and step 1 for the direction.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod{ Name = "指北针", Description = "创建指北针",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options="指北针位置<退出>:"},
                    new LcCreateStep(){Name = "Step1", Options="指北针方向<90.0>:"}}}
        };

        /// <summary>
        /// Non-null only while ExecCreate is running; DrawTemp draws nothing when it is null.
        /// </summary>
        private PointInputer PointInputer;
        /// <summary>
        /// Preview label created in ExecCreate, drawn by DrawTemp above the cursor and later moved
        /// along the chosen direction.
        /// </summary>
        private LcText AuxText;

        /// <summary>
        /// Null until the first point is accepted; DrawTemp uses this to switch from the floating
        /// preview to the direction preview.
        /// </summary>
        Vector2 Location;
        /// <summary>
        /// Direction in whole degrees that is passed to CreateDimCompass.
        /// </summary>
        int Angle;
        
        /// <summary>
        /// Parameterless instance used only by Initilize for registration; it is given no document
        /// editor.
        /// </summary>
        DimCompassAction() { }
        public DimCompassAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            commandCtrl.WriteInfo("命令：NorthCompass");
        }
        /// <summary>
        /// Stores one shared instance in ElementActions.DimCompass and registers it in
        /// LcDocument.ElementActions under BuiltinElementType.DimCompass.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimCompass = new DimCompassAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimCompass, ElementActions.DimCompass);
        }

        /// <summary>
        /// Runs the two prompts in order; cancelling either one calls Cancel and returns before
        /// anything is inserted.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            var method = SetCurMethod(CreateMethods, 0);

            // The label is placed relative to the origin, and during the first prompt DrawTemp
            // translates it to the cursor.
            AuxText = this.docRt.Document.CreateObject<LcText>();
            AuxText.TextString = "北";
            AuxText.TextStyleName = "Standard";
            AuxText.Height = 500;
            AuxText.Color = "0xFFFFFFFF";
            AuxText.Location = new Vector2(0, 1700);                 
            AuxText.AlignmentMode = AlbeDor.Core.Enums.Alignment.MiddleCenter;                

            PointInputer = new PointInputer(this.docEditor);            
            #region 指北针位置
            InputResult result;
            while (true)
            {
                var step = SetCurStep(method, 0);
                // The position prompt takes coordinates, while the direction prompt below switches
                // dynamic input to length/angle editing.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                result = await PointInputer.Execute(step.Options);
                if (result.IsCancelled) {
                    Cancel();
                    return;
                }

                // An input with no point is rejected and the prompt repeats.
                if (result.ValueX != null)
                    break;
                else
                    commandCtrl.WriteInfo("点无效");
            }
            this.Location = (Vector2)result.ValueX;
            #endregion
            
            #region 指定角度或第二点
            while (true)
            {
                var step = SetCurStep(method, 1);
                PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                result = await PointInputer.Execute(step.Options);
                // Cancelling this prompt ends the command without creating a compass.
                if (result.IsCancelled) {
                    Cancel();
                    return;
                }

                if (result.ValueX != null)
                {
                    // Direction from the placed point to the second point, converted to degrees
                    // and rounded; a point straight above gives 90, and the range follows whatever
                    // Angle() returns.
                    Angle = (int)Math.Round(MathEx.RadianToDegree(((Vector2)result.ValueX - this.Location).Angle()));
                    break;
                }
                else if (result.Option == null)
                {
                    // No point and no typed option means the default shown in the prompt, 90
                    // degrees.
                    Angle = 90;
                    break;
                }
                else if (double.TryParse(result.Option, out double a))
                {
                    while (a >= 360) a = a - 360;
                    // Typed angles at or above 360 are reduced by whole turns, so 725.6 becomes
                    // 365.6, then 5.6, and rounds to 6; negative values are kept as typed.
                    Angle = (int)Math.Round(a);
                    break;
                }
                else
                    commandCtrl.WriteInfo("需要有效的数值角度或第二点");
            }
            #endregion

            // Reached only after both prompts have produced a value.
            CreateDimCompass(this.Location, this.Angle);

            // Clearing these before EndCreating stops DrawTemp and DrawAuxLines from drawing the
            // preview once the compass exists.
            Location = null;
            PointInputer = null;
            AuxText = null;
            EndCreating();
        }

        /// <summary>
        /// Replaces the curves of the first selected element with a chamfer of its first two
        /// segments at distance 25; the first selected element must be a polyline whose first two
        /// curves are lines.
        /// </summary>
        public async void Test(string[] args = null)
        {
            LcPolyLine pl = (this.docRt.Action.SelectedElements[0] as LcPolyLine);
            var list = Line2d.Chamfer((Line2d)pl.Curve2ds[0], (Line2d)pl.Curve2ds[1], 25).ToLcListCurve();
            pl.Curve2ds = list;
        }

        /// <summary>
        /// Clears the same creation state as the end of ExecCreate, so no stale preview remains
        /// after cancelling.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            Location = null;
            PointInputer = null;
            AuxText = null;
        }

        /// <summary>
        /// The new element is given the document through Initilize before it is inserted into the
        /// viewport's active element set.
        /// </summary>
        private void CreateDimCompass(Vector2 location, int angle)
        {
            var newDimCompass = new DimCompass(location, angle);
            newDimCompass.Initilize(this.docRt.Document);
            vportRt.ActiveElementSet.InsertElement(newDimCompass);
        }

        #region 绘图       
        /// <summary>
        /// The circle radius is Radius times DimScale and the arrow gets twice that; for example,
        /// Radius 12 at DimScale 100 draws a 1200 circle and passes 2400 to GetArrowShape.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var drawPen = GetDrawPen(element);
            DimCompass dimCompass = element as DimCompass;
            canvas.DrawArc(drawPen, dimCompass.Location, dimCompass.Radius * dimCompass.DimScale,0,2*Math.PI, false, matrix); 
            double rad =  2 * dimCompass.Radius * dimCompass.DimScale;
            Polyline2d polyline = GetArrowShape("箭头", dimCompass.Location, rad, dimCompass.Angle);
            canvas.DrawCurve(drawPen, polyline, matrix);            
            // Scaling by DimScale about the text's own location keeps the text anchor fixed while
            // the text size follows the scale.
            Matrix3 dimScale = Matrix3.GetScale(dimCompass.DimText.Location, dimCompass.DimScale);
            Matrix3 newMatrix = matrix.Clone().Multiply(dimScale);
            (dimCompass.DimText.RtAction as ElementAction).Draw(canvas, dimCompass.DimText, newMatrix);
        }
        /// <summary>
        /// Before a position exists, everything is drawn around the origin and translated to the
        /// cursor, using a 1200 circle and an arrow fixed at 90 degrees. Afterwards the circle
        /// stays at Location while the arrow and label follow the cursor direction.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (PointInputer != null)
            {
                if (Location == null) {
                    var matrix = Matrix3.GetTranslate(PointInputer.InputP);

                    var drawPen = GetAuxDrawPen();
                    canvas.DrawArc(drawPen, Vector2.Zero, 1200, 0, 2 * Math.PI, false, matrix);
                    Polyline2d polyline = GetArrowShape("箭头", Vector2.Zero, 2 * 1200, 90);
                    canvas.DrawCurve(drawPen, polyline,  matrix);

                    (AuxText.RtAction as ElementAction).Draw(canvas, AuxText, matrix);                   
                }
                else {
                    var drawPen = GetAuxDrawPen();
                    canvas.DrawArc(drawPen, Location, 1200, 0, 2 * Math.PI, false);
                    double rad = MathEx.RadianToDegree((PointInputer.InputP - Location).Angle());
                    Polyline2d polyline = GetArrowShape("箭头", Location, 2 * 1200, rad);
                    canvas.DrawCurve(drawPen, polyline, (Vector2)null);
                    
                    // The label sits 1700 from the centre toward the cursor, the same offset as
                    // its starting location (0, 1700) in ExecCreate.
                    AuxText.Location = Location + (PointInputer.InputP - Location).Normalize() * 1700;
                    (AuxText.RtAction as ElementAction).Draw(canvas, AuxText, Matrix3.Identity);
                }               
            }         
        }
        /// <summary>
        /// Draws a guide line from the placed point to the cursor during the direction prompt.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (Location != null)
                canvas.DrawLine(Constants.AuxOrangePaint, Location, PointInputer.InputP);
        }
        #endregion
        #region 控制点
        /// <summary>
        /// Grips in order: the centre, a point on the circle in the compass direction (Dir times
        /// the scaled radius), and the text location.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimCompass dimCompass = element as DimCompass;

            var clrips = new List<ControlGrip>();
            ControlGrip location = new ControlGrip()
            {
                Element = element,
                Name = "Location",
                Position = dimCompass.Location
            };
            clrips.Add(location);

            ControlGrip angle = new ControlGrip()
            {
                Element = element,
                Name = "Angle",
                Position = dimCompass.Location + dimCompass.Dir * dimCompass.Radius * dimCompass.DimScale
            };
            clrips.Add(angle);

            ControlGrip textLocation = new ControlGrip()
            {
                Element = element,
                Name = "TextLocation",
                Position = dimCompass.DimText.Location
            };
            clrips.Add(textLocation);

            return clrips.ToArray();
        }

        /// <summary>
        /// Calls made before release only record the drag for DrawDragGrip; the element changes
        /// only when isEnd is true.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimCompass dimCompass = element as DimCompass;
            if (!isEnd) {
                this._position = position;
                this._grip = grip;
                this._compass = element as DimCompass;
                return;
            }
            else {
                if (grip.Name == "Location")
                {
                    dimCompass.Location = position;
                }
                if (grip.Name == "Angle")
                {
                    // The angle grip sets the direction from the centre to the drop point in
                    // rounded degrees, the same way the second point does in ExecCreate.
                    int angle = (int)Math.Round(MathEx.RadianToDegree((position - dimCompass.Location).Angle()));
                    dimCompass.Angle = angle;

                }
                if (grip.Name == "TextLocation")
                {
                    dimCompass.DimText.Location = position;
                }                
            }
        }
        /// <summary>
        /// Uses the state saved by SetDragGrip: a centre drag previews the whole compass, a text
        /// drag previews only the text, and an angle drag shows just the guide line.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            canvas.DrawLine(Constants.AuxOrangePaint, _position, _grip.Position);
            if (_grip.Name == "Location")
            {
                Matrix3 translate = Matrix3.GetTranslate(_position - _grip.Position);
                this.Draw(canvas, _compass, translate);
            }
            if (_grip.Name == "TextLocation")
            {
                Matrix3 translate = Matrix3.GetTranslate(_position - _grip.Position);
                Matrix3 textScale  = Matrix3.GetScale(_compass.DimText.Location, _compass.DimScale);
                Matrix3 newMatrix = translate.Multiply(textScale);
                (_compass.DimText.RtAction as ElementAction).Draw(canvas,_compass.DimText, newMatrix);
            }
        }

        /// <summary>
        /// Drag state written by SetDragGrip and read by DrawDragGrip.
        /// </summary>
        ControlGrip _grip; DimCompass _compass;
        Vector2 _position;
        #endregion

        #region 属性
        /// <summary>
        /// The numeric setters parse the panel value as text, and a value that does not parse
        /// leaves the property unchanged.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            List<PropertyObserver> observers = new List<PropertyObserver>() {
                new PropertyObserver{
                        Name = "DimScale",
                        DisplayName="出图比例",CategoryName="Data",CategoryDisplayName="数据",
                        Getter = ele => (double)(ele as DimCompass).DimScale,
                        Setter = (ele, value) => { 
                            // DimScale is stored as a whole number, so 1.6 becomes 2.
                            if(double.TryParse(value.ToString(),out double a))
                                (ele as DimCompass).DimScale = (int)Math.Round(a);
                        }
                },
                new PropertyObserver{
                        Name = "TextString",
                        DisplayName="文字内容",CategoryName="Data",CategoryDisplayName="数据",
                        Getter = ele => (ele as DimCompass).TextString,
                        Setter = (ele, value) => { 
                                (ele as DimCompass).TextString = value.ToString();
                        }
                },
                new PropertyObserver{
                        Name = "TextStyle",
                        DisplayName="文字样式",CategoryName="Data", CategoryDisplayName="数据",
                        PropType = PropertyType.Array,
                        Source= ele => ele.Document.TextStyles.Select(d=>d.StyleName).ToArray(),
                        Getter = ele => (ele as DimCompass).TextStyle,
                        Setter = (ele, value) => { 
                                (ele as DimCompass).TextStyle = value.ToString();
                        }
                },
                new PropertyObserver{
                        Name = "TextColor",
                        DisplayName="文字颜色",CategoryName="Data", CategoryDisplayName="数据",
                        PropType = PropertyType.Array,
                        Source= ele => ValueFrom.ColorList.Keys.ToArray(),
                        Getter = ele => ValueFrom.ColorList.FirstOrDefault(c => c.Value == (ele as DimCompass).TextColor).Key,
                        Setter = (ele, value) => { 
                                (ele as DimCompass).TextColor = ValueFrom.ColorList[(string)value];
                        }
                },
                new PropertyObserver{
                        Name = "TextHeight",
                        DisplayName="字高",CategoryName="Data",CategoryDisplayName="数据",
                        Getter = ele => (ele as DimCompass).TextHeight,
                        Setter = (ele, value) => { 
                            // The text height keeps its fractional part, unlike DimScale and
                            // Angle.
                            if(double.TryParse(value.ToString(),out double a))
                                (ele as DimCompass).TextHeight = a;
                        }
                },
                new PropertyObserver{
                        Name = "Angle",
                        DisplayName="北向角度",CategoryName="Data",CategoryDisplayName="数据",
                        Getter = ele => (double)(ele as DimCompass).Angle,
                        Setter = (ele, value) => {
                            // Angle is rounded to whole degrees without the 360 reduction used in
                            // ExecCreate, so 450 stays 450.
                            if(double.TryParse(value.ToString(),out double a))
                                (ele as DimCompass).Angle = (int)Math.Round(a);
                        }
                },
                  new PropertyObserver{
                        Name = "Radius",
                        DisplayName="半径",CategoryName="Data",CategoryDisplayName="数据",
                        Getter = ele => (ele as DimCompass).Radius,
                        Setter = (ele, value) => {
                            if(double.TryParse(value.ToString(),out double a))
                                (ele as DimCompass).Radius = a;
                        }
                },
            };

            return observers;
        }

        #endregion
    }
}
