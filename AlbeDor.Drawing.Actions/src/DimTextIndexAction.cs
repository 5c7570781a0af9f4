/*
 * Adds an annotation element drawn as a circle at a picked point, optionally showing an index
 * text, a map-name text and a horizontal divider between them. ExecCreate collects one point,
 * builds a DimTextIndex and inserts it into the active element set. The Draw overloads render it
 * scaled about its Location by DimScale. Grip editing exposes a single Location grip: SetDragGrip
 * records the drag state that DrawDragGrip previews, then translates the element when the drag
 * ends. GetPropertyObservers maps the element's scale, texts, style, colour, diameter and
 * text-height factor to the property panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class DimTextIndexAction : ElementAction
    {
        /// <summary>
        /// Created anew on each ExecCreate call, so every creation run gets its own input session.
        /// </summary>
        PointInputer PointInputer;
        /// <summary>
        /// Used by Initilize to register a shared instance; it skips the text-style check done by
        /// the editor-bound constructor.
        /// </summary>
        public DimTextIndexAction() : base()
        {

        }
        public DimTextIndexAction(IDocumentEditor docEditor):base(docEditor)
        {
            // Makes sure the "_FY_LABEL" text style exists in the document before any element
            // created through this action is added.
            if (!docRt.Document.TextStyles.Contains("_FY_LABEL"))
            {
                DimTextIndex.Create_FY_LABEL(docRt.Document);
            }
        }

        internal static void Initilize()
        {
            ElementActions.DimTextIndex = new DimTextIndexAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimTextIndex, ElementActions.DimTextIndex);
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, and exceptions are not returned to
        /// them.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            
            await StartCreating();

            this.PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var res = await PointInputer.Execute("请点取标注位置<退出>:");

            // Cancelling or giving no point ends the command through Cancel, so EndCreating is not
            // reached.
            if (res.IsCancelled || res.ValueX is null)
            {
                Cancel();
                return;
            }

            // Every new element starts with the texts "1" and "-", which can be edited later
            // through the property observers.
            var tIndex = new DimTextIndex(res.ValueX as Vector2, "1", "-");

            // Called before insertion so the element is tied to this document when it joins the
            // element set.
            tIndex.Initilize(docRt.Document);

            vportRt.ActiveElementSet.InsertElement(tIndex);

            EndCreating();
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            Draw(canvas, element, Matrix3.GetTranslate(offset));
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var tIndex = element as DimTextIndex;
            var pen = GetDrawPen(tIndex, true);
            // Scales about Location by DimScale, so the circle's centre stays fixed. With Radius 5
            // and DimScale 2, the circle is drawn with radius 10.
            var offsetMtx = matrix * Matrix3.GetScale(tIndex.Location,tIndex.DimScale);
            canvas.DrawArc(pen, tIndex.Location, tIndex.Radius, 0, Math.PI *2, false,offsetMtx);
            if (!tIndex.IsHideText)
            {
                // The index text is drawn only when IndexTextString is neither null nor empty.
                if (tIndex.IndexTextString != null && tIndex.IndexTextString != "")
                {
                    (tIndex.Index.RtAction as ElementAction).Draw(canvas, tIndex.Index, offsetMtx);
                    if (tIndex.MapNameTextString != null && tIndex.MapNameTextString != "")
                    {
                        // This divider appears only when both texts are non-empty. It spans the
                        // horizontal diameter, so Radius 5 at (10,10) gives a line from (5,10) to
                        // (15,10) before scaling.
                        canvas.DrawLine(pen, tIndex.Location.Clone().Add(-tIndex.Radius, 0), tIndex.Location.Clone().Add(tIndex.Radius, 0), offsetMtx);
                    }
                }
                if (tIndex.MapNameTextString != null && tIndex.MapNameTextString != "")
                {
                    (tIndex.MapName.RtAction as ElementAction).Draw(canvas, tIndex.MapName, offsetMtx);
                }
            }
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Only one grip is produced, so Location is the only point that can be dragged.
            var index = element as DimTextIndex;
            var grips = new List<ControlGrip>();
            var locationGrip = new ControlGrip()
            {
                Element = element,
                Name = "Location",
                Position = index.Location
            };
            grips.Add(locationGrip);

            return grips.ToArray();
        }


        /// <summary>
        /// These fields hold the latest drag state from SetDragGrip; DrawDragGrip reads them, so a
        /// non-final SetDragGrip call must come first.
        /// </summary>
        private ControlGrip _grip;
        private Vector2 _position;
        private DimTextIndex _tIndex;

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var index = element as DimTextIndex;

            // While dragging, only the state is stored and the element stays unchanged; it moves
            // only when isEnd is true.
            if (!isEnd)
            {
                this._grip = grip;
                this._position = position;
                this._tIndex = index;
                return;
            }

            if (grip.Name == "Location")
            {
                // Moves by the offset from the grip's start position. A grip at (0,0) released at
                // (3,4) translates the element by (3,4).
                index.Translate(position - grip.Position);
            }
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Draws an orange helper line from the grip's start position to the cursor, and below
            // it a preview of the element at the cursor offset.
            canvas.DrawLine(Constants.AuxOrangePaint, _grip.Position, _position);

            if (_grip.Name == "Location")
            {
                Draw(canvas, _tIndex, _position - _grip.Position);
            }
        }

        public override List<PropertyObserver> GetPropertyObservers()
        {
            var observerList = new List<PropertyObserver>()
            {
                new PropertyObserver()
                {
                    Name="DimScale",
                    DisplayName="出图比例",
                    CategoryName ="Data",
                    CategoryDisplayName="数据",
                    Getter=(ele)=>(ele as DimTextIndex).DimScale,
                    Setter=(ele, value) =>{
                     // Input that does not parse as a double is ignored and leaves DimScale
                     // unchanged.
                     if (double.TryParse(value.ToString(), out double d))
                        (ele as DimTextIndex).DimScale=d;
                    }
                },
                new PropertyObserver()
                {
                    Name="IndexTextStyle",
                    DisplayName="索引文字样式",
                    CategoryName ="Text",
                    CategoryDisplayName="文字",
                    PropType=PropertyType.Array,
                    Source=(ele)=>ele.Document.TextStyles.textStylesByName.Keys.ToArray(),
                    Getter=(ele)=>(ele as DimTextIndex).IndexTextStyle,
                    Setter=(ele, value) => (ele as DimTextIndex).IndexTextStyle = value.ToString(),

                },
                new PropertyObserver()
                {
                    Name="MapNameTextString",
                    DisplayName="图号",
                    CategoryName ="Text",
                    CategoryDisplayName="文字",
                    Getter=(ele)=>(ele as DimTextIndex).MapNameTextString,
                    Setter=(ele, value) => (ele as DimTextIndex).MapNameTextString = value.ToString(),

                },
                 new PropertyObserver()
                {
                    Name="IndexTextString",
                    DisplayName="索引编号",
                    CategoryName ="Text",
                    CategoryDisplayName="文字",
                    Getter=(ele)=>(ele as DimTextIndex).IndexTextString,
                    Setter=(ele, value) => (ele as DimTextIndex).IndexTextString = value.ToString(),

                },
                new PropertyObserver()
                {
                    Name="TextColor",
                    DisplayName="文字颜色",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    PropType=PropertyType.Array,
                    Source=e=>ValueFrom.ColorList.Keys.ToArray(),
                    Getter=(ele)=>ValueFrom.ColorList.FirstOrDefault(c=> c.Value == (ele as DimTextIndex).TextColor).Key,
                    Setter=(ele, value) =>(ele as DimTextIndex).TextColor = ValueFrom.ColorList[(string)value],

                },

                new PropertyObserver()
                {
                    Name="Diameter",
                    DisplayName="圆圈直径",
                    CategoryName ="Appearance",
                    CategoryDisplayName="外观",
                    Getter=(ele)=>(ele as DimTextIndex).Radius*2,
                    Setter=(ele, value) => { if (double.TryParse(value.ToString(), out double d))
                            (ele as DimTextIndex).Radius=d/2;}

                },

                new PropertyObserver()
                {
                    Name="TextHeightScale",
                    DisplayName="文字字高系数",
                    CategoryName ="Appearance",
                    CategoryDisplayName="外观",
                    Getter=(ele)=>(ele as DimTextIndex).TextHeightScale,
                    Setter=(ele, value) => { if (double.TryParse(value.ToString(), out double d))
                            (ele as DimTextIndex).TextHeightScale=d;}
                },
            };
            return observerList;
        }

    }
}
