/*
 * Symbol dimension element. Its text is carried by an owned LcText, DimText, whose string, style,
 * color and height are exposed as pass-through properties. DimScale is a numbered property routed
 * through SetProps and SetProp, so a change raises before and after notifications and resets the
 * bounding box. Copy, ToDictionary and FromDictionary carry the same fields: scale, the four text
 * values and the text location. Clone also initializes the copy with this element's document,
 * which reaches DimText through Initilize.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using System;

namespace AlbeDor.Core.Elements
{
    public class LcSymbolDim : LcElement
    {
        #region  DimScale
        private int dimScale;
        /// <summary>
        /// Property id by which GetProp and SetProp recognize DimScale.
        /// </summary>
        public const int PN_DimScale = 10100;
        public int DimScale { get => dimScale; 
            // Writes through SetProps rather than the field, so the change goes through SetProp
            // with its notifications.
            set {
                SetProps(new ValueTuple<int, object>(PN_DimScale, value));
           } 
        }

        #endregion
        #region TextString
        /// <summary>
        /// Owned text whose Parent is this element; the text properties below read and write it
        /// directly.
        /// </summary>
        public LcText DimText;
        public virtual string TextString
        {
            get { return DimText.TextString; }
            set
            {
                DimText.TextString = value;
            }
        }
        public virtual string TextStyle
        {
            get { return DimText.TextStyleName; }
            set
            {
                DimText.TextStyleName = value;
            }
        }

        public virtual string TextColor
        {
            get { return DimText.Color; }
            set
            {
                DimText.Color = value;
            }
        }

        public virtual double TextHeight
        {
            get { return DimText.Height; }
            set
            {
                DimText.Height = value;
            }
        }
        #endregion

        public LcSymbolDim()
        {

            // Created first because the TextStyle and TextColor setters below write into it.
            this.DimText = new LcText(); ;
            this.DimText.Parent = this;


            this.TextStyle = "Standard";
            // Default color taken from ValueFrom.ColorList.
            this.TextColor = ValueFrom.ColorList["白"];
            this.DimText.Height = 5.0;
            this.DimText.AlignmentMode = Alignment.Middle;
            // Sets the field, not the property, so construction raises no property-change events.
            this.dimScale = 100;
            this.Layer = "DIM_SYMB";

        }

        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            // Passes the document on so that the owned text shares it with this element.
            this.DimText.Document = document;
        }
        public override LcElement Clone()
        {
            var clone = new LcSymbolDim();
            clone.Copy(this);
            clone.Initilize(this.Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var srcSymbolDesc = src as LcSymbolDim;
            this.TextString = srcSymbolDesc.TextString;
            this.TextStyle = srcSymbolDesc.TextStyle;
            this.TextColor = srcSymbolDesc.TextColor;
            this.TextHeight = srcSymbolDesc.TextHeight;
            // Clones the location so the two elements do not share one point object; a null
            // location stays null.
            this.DimText.Location = srcSymbolDesc.DimText.Location?.Clone();
            // Set through the field, so copying raises no DimScale events and does not reset the
            // bounding box.
            this.dimScale = srcSymbolDesc.DimScale;
        }

        protected override object GetProp(int propId)
        {
            // The base answers first; DimScale is checked only when the base returns null, and any
            // other unknown id yields null.
            object retVal = base.GetProp(propId);
            if (retVal == null)
            {
                if (propId == PN_DimScale)
                {
                    return DimScale;
                }

                return retVal;
            }

            return retVal;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base returns true when it handled the id; only otherwise is DimScale handled
            // here, and propVal must then be a boxed int for the unboxing cast.
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_DimScale)
                {
                    this.OnPropertyChangedBefore("DimScale", this.DimScale, propVal);
                    int old = this.DimScale;
                    this.dimScale = (int)propVal;
                    this.OnPropertyChangedAfter("DimScale", old, this.DimScale);
                    // The scale has changed, so the bounding box is reset.
                    this.ResetBoundingBox();
                    return true;

                }

                return false;
            }
            else
            {
                // After the base changes the layer, the text gets the same layer so it follows
                // this element.
                if (propId == PN_Layer && this.DimText != null)
                {
                    this.DimText.Layer = this.Layer;
                }

                return true;
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("DimScale", this.DimScale);
            dict.Add("TextString", this.TextString);

            dict.Add("TextStyle", this.TextStyle);
            dict.Add("TextColor", this.TextColor);
            dict.Add("TextHeight", this.TextHeight);
            dict.Add("TextLocation", this.DimText.Location);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.TextString = props.GetString("TextString");
            this.TextStyle = props.GetString("TextStyle");
            this.TextColor = props.GetString("TextColor");
            this.DimText.Height = props.GetDouble("TextHeight");
            // Loaded into the field directly, so deserializing raises no DimScale events.
            this.dimScale = props.GetInt("DimScale");
            this.DimText.Location=props.GetVector2("TextLocation");
        }


    }
}
