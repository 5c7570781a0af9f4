/*
 * Applies property edits to elements as one undoable step and builds the general property list
 * that every selection shares. Excute takes tuples of setter, element and value and runs each
 * setter inside one transaction. GetSharedPropertyObservers builds eight observers: Id, color,
 * layer, line type, line-type scale, line weight, plot style and transparency. The Color, Layer,
 * LineType and Transparency getters fall back to the document's active values when given a null
 * element. The property runtime calls GetSharedPropertyObservers on every selection change, and
 * each call overwrites the static list.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    //属性编辑动作
    public class PropertyAction : LcAction
    {
        /// <summary>
        /// Static, so it holds whatever list the latest GetSharedPropertyObservers call built, from
        /// whichever document that call read.
        /// </summary>
        public static List<PropertyObserver> _sharedPropertyObservers;
        public PropertyAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Every setter runs inside one "ChangeProperty" transaction, so a batch undoes as one
        /// step.
        /// </summary>
        public void Excute(params (Action<LcElement, object> setter, LcElement ele, object value)[] elePropInfos)
        {
            //开始
            string transName = "ChangeProperty";
            // The transaction opens before any setter runs, and EndExcute below closes it even
            // when a setter throws.
            StartExcute(transName);

            // Changes are recorded only while the document record is in plain recording mode.
            var recorder = (docRecord?.IsJustRecording() ?? false) ? docRecord : null;
            // Starting the record here lets RollBackRecordChange in the catch undo the writes that
            // ran before a failing setter; with no recorder, the catch only swallows the
            // exception.
            recorder?.StartRecordChange();
            try
            {
                // Setters run in array order, so two tuples that write the same property of the
                // same element leave the second value in place; an empty array only opens and
                // closes the transaction.
                foreach (var item in elePropInfos)
                {
                    var setter = item.setter;
                    var ele = item.ele;
                    var value = item.value;
                    // Each setter does its own conversion; for example, the LineTypeScale setter
                    // turns "2" into 2.0.
                    setter(ele, value);
                }
            }
            catch (System.Exception)
            {
                // The first failing setter stops the loop, the recorded changes are rolled back,
                // and the exception is swallowed; EndExcute still runs.
                recorder?.RollBackRecordChange();
            }

            //结束
            EndExcute();
        }

        /// <summary>
        /// Also replaces the static _sharedPropertyObservers field with the freshly built list.
        /// </summary>
        public static List<PropertyObserver> GetSharedPropertyObservers(DocumentAction docAction)
        {
            // Layer and line-type names and the active values are read once here, so the lists
            // offered stay fixed until this method runs again.
            var layers = docAction.DocRt.Document.Layers.Select(l => l.Name).ToArray();
            // These arrays are captured by the Source lambdas below, so the panel's choices are a
            // snapshot taken at this call.
            var linetypes = docAction.DocRt.Document.LineTypes.GetAllLineTypeNames();
            var activeTransParency = docAction.DocRt.Document.ActiveTransparency;
            var activeColor = docAction.DocRt.Document.ActiveColor;
            var activeLayer = docAction.DocRt.Document.ActiveLayer.Name;
            var activeLineType = docAction.DocRt.Document.ActiveLineType.Name;
            // A new list is built on every call, so observers handed out earlier keep their old
            // snapshots.
            _sharedPropertyObservers = new List<PropertyObserver>
                {
                    new PropertyObserver
                    {
                        // Id is the only one of the eight observers given no Setter, so no edit
                        // through this list writes it.
                        Name = "Id",
                        DisplayName = "Id",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        PropType = PropertyType.ElementId,
                        Getter = ele => ele.Id
                    },
                    new PropertyObserver
                    {
                        Name = "Color",
                        DisplayName = "颜色",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        PropType = PropertyType.Array,
                        Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                        Getter = ele => ele!=null?ValueFrom.ColorList.FirstOrDefault(c => c.Value == ele.Color).Key :
                            ValueFrom.ColorList.FirstOrDefault(c => c.Value == activeColor).Key,
                        Setter = (ele, value) =>
                        {
                            // The value must be one of the ColorList keys, or the indexer throws.
                            ele.Color = ValueFrom.ColorList[(string)value];
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "Layer",
                        DisplayName = "图层",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        PropType = PropertyType.Array,
                        Source = ele => layers,
                        Getter = ele => ele!=null?ele.Layer:activeLayer,
                        Setter = (ele, value) =>
                        {
                            // A value that is not a string makes this cast throw
                            // InvalidCastException, which Excute catches before rolling back.
                            ele.Layer = (string)value;
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "LineType",
                        DisplayName = "线型",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        PropType = PropertyType.Array,
                        Source = ele =>linetypes,
                        Getter = ele => ele!=null?ele.LineType:activeLineType,
                        Setter = (ele, value) =>
                        {
                            // The value is stored as given, with no check against the linetypes
                            // snapshot offered as choices.
                            ele.LineType = (string)value;
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "LineTypeScale",
                        DisplayName = "线型比例",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        Getter = ele => ele.LineTypeScale,
                        Setter = (ele, value) =>
                        {
                            ele.LineTypeScale = System.Convert.ToDouble(value);
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "LineWeight",
                        DisplayName = "线宽",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        Getter = ele => ele.LineWeight,
                        Setter = (ele, value) =>
                        {
                            // Line weight is kept as text, so a numeric value here fails the cast
                            // rather than being converted.
                            ele.LineWeight = (string)value;
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "PlotStyleName",
                        DisplayName = "打印样式",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        Getter = ele => ele.PlotStyleName,
                        Setter = (ele, value) =>
                        {
                            // The value is written without any lookup of whether a plot style of
                            // that name exists.
                            ele.PlotStyleName = (string)value;
                        }
                    },
                    new PropertyObserver
                    {
                        Name = "Transparency",
                        DisplayName = "透明度",
                        CategoryName = "General",
                        CategoryDisplayName = "常规",
                        Source = ele => activeTransParency,
                        Getter = ele => ele!=null?ele.Transparency:activeTransParency,
                        Setter = (ele, value) =>
                        {
                            // Source returns the single active transparency value, not a list of
                            // choices, and no PropType is assigned, as with LineTypeScale,
                            // LineWeight and PlotStyleName.
                            ele.Transparency = (string)value;
                        }
                    },
                };
            // The caller gets the same list instance the static field now holds.
            return _sharedPropertyObservers;
        }
    }
}
