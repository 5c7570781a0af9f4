/*
 * Creates mass elements from an outline drawn with PolyLineAction, draws them in plan as that
 * outline, and exposes height, opacity and mass type to the property panel. Initialize registers
 * one instance as the action for BuiltinElementType.Mass. ExecCreate runs the interactive
 * creation: it borrows a PolyLineAction for the outline, builds an LcMass from a copy of it, and
 * then removes the temporary polyline. Draw renders only the outline, and GetPropertyObservers
 * adds three editable properties to those of the base class.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AlbeDor.Compatibility;

namespace AlbeDor.Drawing.Actions
{
    public class MassAction : DirectComponentAction
    {
        PointInputer pointInputer;
        ElementSetInputer eleInputer;
        internal MassAction()
        {
        }

        internal MassAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Registers a parameterless instance, built without a document editor, as the action for
        /// mass elements through TryAdd.
        /// </summary>
        public static void Initialize()
        {
            LcDocument.ElementActions.TryAdd<ElementType, object>(BuiltinElementType.Mass, new MassAction());
        }

        public async void ExecCreate(string[] args = null)
        {

            pointInputer = new PointInputer(docEditor);
            eleInputer = new ElementSetInputer(docEditor);

            // The new mass gets height topOffset minus bottOffset, 500 - 0 = 500 with these fixed
            // values.
            double topOffset = 500;
            double bottOffset = 0;

            LcPolyLine outLoop = null;
            //1.绘制轮廓
            PolyLineAction polyLineAc = new PolyLineAction(docEditor);
            commandCtrl.WriteInfo("绘制体量轮廓中...");
            var doc = docRt.Document;
            await polyLineAc.StartCreating();
            // The mass is built only when the polyline step reports success; the outline is
            // cloned, so the mass does not share geometry with the polyline removed below.
            if (await polyLineAc.OtherActionCreating(true))
            {
                outLoop = polyLineAc.CurrentPoly;
                var massModel = new LcMass(new LcMassDef());
                massModel.Initilize(doc);
                massModel.Outloop = outLoop.PolyLine.Clone() as Polyline2d;
                massModel.Height = topOffset - bottOffset;
                this.vportRt.ActiveElementSet.InsertElement(massModel);
            }

            //清理绘制的轮廓线
            if (outLoop != null)
            {
                // The polyline only served to draw the outline, so it leaves the element set once
                // its shape has been copied into the mass.
                this.vportRt.ActiveElementSet.RemoveElement(outLoop);
            }

            pointInputer = null;
            // Both the borrowed PolyLineAction and this action are ended, whether or not a mass
            // was created.
            polyLineAc.EndCreating();
            EndCreating();
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            LcMass mass = element as LcMass;
            var pen = GetDrawPen(mass);
            // Only the outline is drawn in 2D; Height has no effect on the plan drawing.
            canvas.DrawCurve(pen, mass.Outloop, matrix);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // Reuses the matrix overload with a pure translation, e.g. offset (10,5) shifts every
            // outline point by 10 in X and 5 in Y.
            Draw(canvas, element, new MathLib.Matrix3().MakeTranslation(offset.X, offset.Y));
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {

            return base.GetControlGrips(element);
        }
        public override List<PropertyObserver> GetPropertyObservers()
        {

            var pobs = base.GetPropertyObservers();
            pobs.Add(new PropertyObserver()
            {
                Name = nameof(LcMass.Height),
                DisplayName = "高度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                PropType = PropertyType.Double,
                Getter = ele =>
                {
                    // Shown rounded to four decimals, e.g. 2999.99996 reads as 3000; the stored
                    // height is unchanged.
                    return Math.Round((ele as LcMass).Height,4);
                },
                Setter = (ele, value) =>
                {
                    var mele = (ele as LcMass);
                    var dvalue = Convert.ToDouble(value);
                    mele.Height = dvalue;
                }
            });
            pobs.Add(new PropertyObserver()
            {
                Name = "Opacity",
                DisplayName = "透明度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                PropType = PropertyType.String,
                Getter = ele =>
                {
                    return (ele as LcMass).Transparency;
                },
                Setter = (ele, value) =>
                {
                    var mele = (ele as LcMass);
                    // Opacity is stored as a string, so whatever the panel supplies is kept in its
                    // text form.
                    mele.Transparency = value.ToString();
                  
                },
            });
            pobs.Add(new PropertyObserver()
            {
                Name = "MassType",
                DisplayName = "体量类型",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                PropType = PropertyType.Array,
                Source = ele => 
                {
                    // The drop-down choices are the names of the Masstype enum.
                    return Enum.GetNames(typeof(Masstype));
                },
                Getter = ele =>
                {
                    return (ele as LcMass).Masstype;
                },
                Setter = (ele, value) =>
                {
                    var mele = (ele as LcMass);
                    // A name that does not parse as a Masstype leaves the current type unchanged.
                    if(Enum.TryParse(value.ToString(), out Masstype res))
                    {
                        mele.Masstype = res;
                    }
                },
                
            });

            return pobs;
        }
    }
}
