/*
 * Holds the settings of one dimension style with their defaults and moves them through three
 * paths: Copy (which Clone calls), ToDictionary to save into a keyed property dictionary, and
 * FromDictionary to load from one. Each field of LcDimStyle goes through all three, so a new field
 * needs a line in each, with the same key name in both dictionary methods. DimStyleCollection
 * keeps styles keyed by Id and looks them up by name in two ways: GetByName and the string indexer
 * ignore case and fall back to "ISO-25" on null, while Has compares exactly.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Dimension style settings; string fields hold names such as "ByBlock" or arrow type names
    /// rather than resolved objects.
    /// </summary>
    public class LcDimStyle : LcObject
    {
        #region 尺寸线
        /// <summary>
        /// GetByName and the string indexer never return a style whose Name is null, though
        /// Has(null) is true when such a style exists.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Color, line type and line weight stay as names like "ByBlock"; nothing in this class
        /// turns them into objects.
        /// </summary>
        public string Color_DimensionLine { get; set; } = "ByBlock";
        public string LineType_DimensionLine { get; set; } = "ByBlock";
        public string LineWeight_DimensionLine { get; set; } = "ByBlock";
        /// <summary>
        /// No initializer, so a new style starts at 0, while its neighbour BaselineSpacing starts
        /// at 3.75.
        /// </summary>
        public double ExceedingMark { get; set; } 
        public double BaselineSpacing { get; set; } = 3.75;
        /// <summary>
        /// Every IsHide flag starts false, so a new style draws both dimension lines and both
        /// extension lines unless told otherwise.
        /// </summary>
        public bool IsHide_Dimension1 { get; set; }
        public bool IsHide_Dimension2 { get; set; }
        #endregion  
        #region 尺寸界线
        public string Color_ExtensionLine { get; set; } = "ByBlock";
        public string LineType_ExtensionLine1 { get; set; } = "ByBlock";
        public string LineType_ExtensionLine2 { get; set; } = "ByBlock";
        public string LineWeight_ExtensionLine { get; set; } = "ByBlock";
        public bool IsHide_ExtensionLine1 { get; set; }
        public bool IsHide_ExtensionLine2 { get; set; }
        public double ExceedingLength_ExtensionLine { get; set; } = 1.25;
        public double OffsetLength_ExtensionLine { get; set; } = 0.625;
        /// <summary>
        /// The flag starts false even though FixedLength_ExtensionLine already has a nonzero
        /// default of 1.0.
        /// </summary>
        public bool IsFixedLength_ExtensionLine { get; set; }
        public double FixedLength_ExtensionLine { get; set; } = 1.0;
        #endregion
        #region 箭头
        /// <summary>
        /// All three arrow ends default to the same arrow type name, kept as a string and compared
        /// by name.
        /// </summary>
        public string ArrowType_Start { get; set; } = "实心闭合";
        public string ArrowType_End { get; set; } = "实心闭合";
        public string ArrowType_Lead { get; set; } = "实心闭合";
        public double ArrowSize { get; set; } = 2.5;
        #endregion
        #region 圆心标记
        /// <summary>
        /// No initializer, so this starts at the enum member with value 0, which is also what an
        /// absent key loads as if GetInt returns 0.
        /// </summary>
        public DimCenterMark CenterMarkType { get; set; }
        public double CenterMarkSize { get; set; } = 2.5;
        #endregion
        #region 折断标记
        public double BreakSize { get; set; }= 3.75;
        #endregion
        #region 弧长
        /// <summary>
        /// Stored and loaded as a plain int, with no enum behind it.
        /// </summary>
        public int ArcStyle { get; set; }
        #endregion
        #region 角度
        /// <summary>
        /// BendAngle and BendHeightFactor are plain numbers; the class does no unit conversion or
        /// range check on them.
        /// </summary>
        public double BendAngle { get; set; }=45;
        public double BendHeightFactor { get; set; }=1.5;
        #endregion
        #region 标注文字
        /// <summary>
        /// TextStyle holds a style name, "Standard" by default, not a reference to a text style
        /// object.
        /// </summary>
        public string TextStyle { get; set; } = "Standard";
        public string TextColor { get; set; } = "ByBlock";
        public string TextFillColor { get; set; } = "ByBlock";
        public double TextHeight { get; set; } = 2.5;
        public double FractionHeightScale { get; set; } = 1;
        public bool IsTextBorder { get; set; }
        /// <summary>
        /// TextVertical is the only text enum given an explicit default; TextHorizontal,
        /// TextDirection and TextMove start at their 0 members.
        /// </summary>
        public DimVertical TextVertical { get; set; } = DimVertical.Above;
        public DimHorizontal TextHorizontal { get; set; }
        public DimTextDirection TextDirection { get; set; }
        public double TextOffset { get; set; } = 0.625;
        public DimTextMoveType TextMove { get; set; }
        /// <summary>
        /// Round defaults to 0; Prefix and Suffix stay null until set, and ToDictionary adds them
        /// even when null.
        /// </summary>
        public double Round { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }

        #endregion
        #region 标注换算
        /// <summary>
        /// DimScale starts at 1.0 and, like every other field, is copied, saved and loaded without
        /// validation, so 0 or a negative value is kept as given.
        /// </summary>
        public double DimScale { get; set; } = 1.0;

        /// <summary>
        /// A format pattern string; "0.00" keeps two decimals, so 12.345 shows as 12.35 under
        /// standard .NET number formatting.
        /// </summary>
        public string Precision { get; set; } = "0.00";
        /// <summary>
        /// Written to the dictionary as its char code, so ',' is saved as 44, and read back from
        /// that code.
        /// </summary>
        public char Separator { get; set; } = ',';
        #endregion
        /// <summary>
        /// Has no body: every default comes from the field initializers, and FromDictionary later
        /// overwrites all of them.
        /// </summary>
        public LcDimStyle()
        {
        }

        /// <summary>
        /// Builds a new style and copies every field through Copy, so any field added to the class
        /// must also be added to Copy to survive cloning.
        /// </summary>
        public override LcObject Clone()
        {
            var clone = new LcDimStyle();
            // The return value of Copy is ignored here because Copy returns the same object it
            // fills.
            clone.Copy(this);
            return clone;
        }
        /// <summary>
        /// Copies every field of the source style, including Round, Prefix, Suffix and LineFactor.
        /// </summary>
        public override LcObject Copy(LcObject src)
        {
            // The base fields are copied before the type test, so a source of another LcObject
            // type copies only those and does not throw.
            base.Copy(src);
            if (src is LcDimStyle dimStyle)
            {
                this.Name = dimStyle.Name;
                this.Color_DimensionLine=dimStyle.Color_DimensionLine;
                this.LineType_DimensionLine=dimStyle.LineType_DimensionLine;
                this.LineWeight_DimensionLine=dimStyle.LineWeight_DimensionLine;
                this.ExceedingMark=dimStyle.ExceedingMark;
                this.BaselineSpacing=dimStyle.BaselineSpacing;
                this.IsHide_Dimension1=dimStyle.IsHide_Dimension1;
                this.IsHide_Dimension2=dimStyle.IsHide_Dimension2;
                this.Color_ExtensionLine=dimStyle.Color_ExtensionLine;
                this.LineType_ExtensionLine1=dimStyle.LineType_ExtensionLine1;
                this.LineType_ExtensionLine2=dimStyle.LineType_ExtensionLine2;
                this.LineWeight_ExtensionLine=dimStyle.LineWeight_ExtensionLine;    
                this.IsHide_ExtensionLine1=dimStyle.IsHide_ExtensionLine1;
                this.IsHide_ExtensionLine2=dimStyle.IsHide_ExtensionLine2;
                this.ExceedingLength_ExtensionLine=dimStyle.ExceedingLength_ExtensionLine;
                this.OffsetLength_ExtensionLine=dimStyle.OffsetLength_ExtensionLine;
                this.IsFixedLength_ExtensionLine=dimStyle.IsFixedLength_ExtensionLine;
                this.FixedLength_ExtensionLine=dimStyle.FixedLength_ExtensionLine;
                this.ArrowType_Start=dimStyle.ArrowType_Start;
                this.ArrowType_End=dimStyle.ArrowType_End;
                this.ArrowType_Lead=dimStyle.ArrowType_Lead;
                this.ArrowSize=dimStyle.ArrowSize;
                this.CenterMarkType=dimStyle.CenterMarkType;
                this.CenterMarkSize=dimStyle.CenterMarkSize;
                this.BreakSize=dimStyle.BreakSize;
                this.ArcStyle=dimStyle.ArcStyle;
                this.BendAngle=dimStyle.BendAngle;
                this.BendHeightFactor = dimStyle.BendHeightFactor;
                this.TextStyle=dimStyle.TextStyle;
                this.TextColor=dimStyle.TextColor;
                this.TextFillColor=dimStyle.TextFillColor;
                this.TextHeight=dimStyle.TextHeight;
                this.FractionHeightScale=dimStyle.FractionHeightScale;
                this.IsTextBorder=dimStyle.IsTextBorder;
                this.TextVertical=dimStyle.TextVertical;
                this.TextHorizontal=dimStyle.TextHorizontal;
                this.TextDirection=dimStyle.TextDirection;
                this.TextOffset=dimStyle.TextOffset;
                this.TextMove=dimStyle.TextMove;
                this.DimScale=dimStyle.DimScale;
                this.Precision=dimStyle.Precision;
                this.Separator=dimStyle.Separator;
                this.Round=dimStyle.Round;
                this.Prefix=dimStyle.Prefix;
                this.Suffix=dimStyle.Suffix;
                // LineFactor is a field, not a property, yet it is copied like the rest so clones
                // keep it.
                this.LineFactor=dimStyle.LineFactor;
            }
            // Returns the receiver, so the result of Copy is the object that was filled, not a new
            // one.
            return this;
        }
        /// <summary>
        /// A public field, not a property. It is saved by ToDictionary, loaded and copied.
        /// </summary>
        public double LineFactor = 1.0;
        /// <summary>
        /// Key names here must match the ones read in FromDictionary. Dictionary.Add throws if the
        /// base dictionary already holds one of these keys.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The keys below go into whatever dictionary the base call returns, after the base
            // object's own entries.
            dict = base.ToDictionary(dict);

            // Name is added even when null, so a saved style can carry a null name that GetByName
            // will never match.
            dict.Add("Name", this.Name);
            dict.Add("Color_DimensionLine", this.Color_DimensionLine);
            dict.Add("LineType_DimensionLine", this.LineType_DimensionLine);
            dict.Add("LineWeight_DimensionLine", this.LineWeight_DimensionLine);
            dict.Add("ExceedingMark", this.ExceedingMark);
            dict.Add("BaselineSpacing", this.BaselineSpacing);
            dict.Add("IsHide_Dimension1", this.IsHide_Dimension1);
            dict.Add("IsHide_Dimension2", this.IsHide_Dimension2);

            dict.Add("Color_ExtensionLine", this.Color_ExtensionLine);
            dict.Add("LineType_ExtensionLine1", this.LineType_ExtensionLine1);
            dict.Add("LineType_ExtensionLine2", this.LineType_ExtensionLine2);
            dict.Add("LineWeight_ExtensionLine", this.LineWeight_ExtensionLine);
            dict.Add("IsHide_ExtensionLine1", this.IsHide_ExtensionLine1);
            dict.Add("IsHide_ExtensionLine2", this.IsHide_ExtensionLine2);
            dict.Add("ExceedingLength_ExtensionLine", this.ExceedingLength_ExtensionLine);
            dict.Add("OffsetLength_ExtensionLine", this.OffsetLength_ExtensionLine);
            dict.Add("IsFixedLength_ExtensionLine",this.IsFixedLength_ExtensionLine);
            dict.Add("FixedLength_ExtensionLine", this.FixedLength_ExtensionLine);

            dict.Add("ArrowType_Start", this.ArrowType_Start);
            dict.Add("ArrowType_End", this.ArrowType_End);
            dict.Add("ArrowType_Lead", this.ArrowType_Lead);
            dict.Add("ArrowSize", this.ArrowSize);


            // Enums are saved as their int values, so reordering enum members changes how saved
            // files load.
            dict.Add("CenterMarkType", (int)this.CenterMarkType);
            dict.Add("CenterMarkSize", this.CenterMarkSize);


            dict.Add("BreakSize", this.BreakSize);

            dict.Add("ArcStyle", this.ArcStyle);

            dict.Add("BendAngle", this.BendAngle);
            dict.Add("BendHeightFactor", this.BendHeightFactor);

            dict.Add("TextStyle", this.TextStyle);
            dict.Add("TextColor", this.TextColor);
            dict.Add("TextFillColor",this.TextFillColor);
            dict.Add("TextHeight", this.TextHeight);
            dict.Add("FractionHeightScale", this.FractionHeightScale);
            dict.Add("IsTextBorder", this.IsTextBorder);
            // TextVertical, TextHorizontal, TextDirection and TextMove are saved as ints, matching
            // the int casts used on load.
            dict.Add("TextVertical", (int)this.TextVertical);
            dict.Add("TextHorizontal", (int)this.TextHorizontal);
            dict.Add("TextDirection", (int)this.TextDirection);
            dict.Add("TextOffset", this.TextOffset);
            dict.Add("TextMove",(int)this.TextMove);
            dict.Add("Round", this.Round);
            dict.Add("Prefix", this.Prefix);
            dict.Add("Suffix", this.Suffix);

            dict.Add("DimScale", this.DimScale);
            dict.Add("Precision", this.Precision);
            dict.Add("Separator", (int)this.Separator);
            dict.Add("LineFactor", this.LineFactor);
            return dict;
        }
        /// <summary>
        /// Reads keys one by one with no presence check. Missing keys take whatever the Get helpers
        /// return, which can replace the property defaults.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // The base state is loaded first, the same order ToDictionary used when saving.
            base.FromDictionary(props);

            // Every string field, the color names included, is replaced by what GetString returns,
            // so a file without these keys does not keep the "ByBlock" defaults.
            this.Name = props.GetString("Name");
            this.Color_DimensionLine = props.GetString("Color_DimensionLine");
            this.LineType_DimensionLine = props.GetString("LineType_DimensionLine");
            this.LineWeight_DimensionLine= props.GetString("LineWeight_DimensionLine");
            this.ExceedingMark = props.GetDouble("ExceedingMark");
            this.BaselineSpacing=props.GetDouble("BaselineSpacing");
            this.IsHide_Dimension1=props.GetBool("IsHide_Dimension1");
            this.IsHide_Dimension2=props.GetBool("IsHide_Dimension2");

            this.Color_ExtensionLine=props.GetString("Color_ExtensionLine");
            this.LineType_ExtensionLine1=props.GetString("LineType_ExtensionLine1");
            this.LineType_ExtensionLine2=props.GetString("LineType_ExtensionLine2");
            this.LineWeight_ExtensionLine=props.GetString("LineWeight_ExtensionLine");
            this.IsHide_ExtensionLine1 = props.GetBool("IsHide_ExtensionLine1");
            this.IsHide_ExtensionLine2 = props.GetBool("IsHide_ExtensionLine2");
            this.ExceedingLength_ExtensionLine = props.GetDouble("ExceedingLength_ExtensionLine");
            this.OffsetLength_ExtensionLine = props.GetDouble("OffsetLength_ExtensionLine");
            this.IsFixedLength_ExtensionLine=props.GetBool("IsFixedLength_ExtensionLine");
            this.FixedLength_ExtensionLine=props.GetDouble("FixedLength_ExtensionLine");

            this.ArrowType_Start= props.GetString("ArrowType_Start");
            this.ArrowType_End  = props.GetString("ArrowType_End");
            this.ArrowType_Lead   = props.GetString("ArrowType_Lead");
            this.ArrowSize=props.GetDouble("ArrowSize");

            // The int is cast straight to the enum, so an unknown stored value becomes an
            // undefined enum member rather than an error.
            this.CenterMarkType = (DimCenterMark)props.GetInt("CenterMarkType");
            this.CenterMarkSize=props.GetDouble("CenterMarkSize");

            this.BreakSize=props.GetDouble("BreakSize");

            this.ArcStyle = props.GetInt("ArcStyle");

            this.BendAngle=props.GetDouble("BendAngle");
            this.BendHeightFactor=props.GetDouble("BendHeightFactor");

            this.TextStyle=props.GetString("TextStyle");
            this.TextColor=props.GetString("TextColor");
            this.TextFillColor=props.GetString("TextFillColor");
            this.TextHeight=props.GetDouble("TextHeight");
            this.FractionHeightScale=props.GetDouble("FractionHeightScale");
            this.IsTextBorder=props.GetBool("IsTextBorder");
            // Each of these casts restores the int written by ToDictionary; a value the enum does
            // not define is kept as it is.
            this.TextVertical=(DimVertical)props.GetInt("TextVertical");
            this.TextHorizontal= (DimHorizontal)props.GetInt("TextHorizontal");
            this.TextDirection= (DimTextDirection)props.GetInt("TextDirection");
            this.TextOffset=props.GetDouble("TextOffset");
            this.TextMove=(DimTextMoveType)props.GetInt("TextMove");
            this.Round=props.GetDouble("Round");
            this.Prefix=props.GetString("Prefix");
            this.Suffix=props.GetString("Suffix");
            this.DimScale=props.GetDouble("DimScale");
            this.Precision= props.GetString("Precision");
            // Reverses the save step: for example ',' is saved as 44 and (char)44 gives ',' again.
            this.Separator=(char)props.GetInt("Separator");
            this.LineFactor=props.GetDouble("LineFactor");




        }

    }

    /// <summary>
    /// Styles keyed by their Id, so two styles with the same Id cannot both be added.
    /// </summary>
    public class DimStyleCollection : KeyedCollection<long, LcDimStyle>
    {

        /// <summary>
        /// The Id becomes the key when the item is added; if a style's Id later changes, the key
        /// lookup keeps the old Id unless ChangeItemKey is called.
        /// </summary>
        protected override long GetKeyForItem(LcDimStyle item)
        {
            // Adding a second style with an Id already present throws ArgumentException from
            // KeyedCollection.
            return item.Id;
        }

        protected override void RemoveItem(int index)
        {
            // Both Remove by key and RemoveAt end here, and it only passes the index on to the
            // base, so the key lookup stays in step.
            base.RemoveItem(index);
        }

        /// <summary>
        /// A null name falls back to "ISO-25". The match ignores case, and the first match wins if
        /// several styles share a name.
        /// </summary>
        public LcDimStyle GetByName(string dimStyle)
        {
            // Only null falls back; an empty string is searched as it is and matches only a style
            // whose Name is empty.
            if (dimStyle == null)
            {
                // If no style is named "ISO-25", in any letter case, the lookup returns null.
                dimStyle = "ISO-25";
            }

            // Styles with a null Name are skipped instead of throwing.
            return this.FirstOrDefault(x => x.Name?.Equals(dimStyle, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Returns null when no name matches, unlike the inherited long-key indexer, which throws
        /// KeyNotFoundException for an unknown Id.
        /// </summary>
        public LcDimStyle this[string name]
        {
            get
            {
                return GetByName(name);
            }
        }

        /// <summary>
        /// Unlike GetByName, this match is case-sensitive and a null name is not replaced, so
        /// Has("iso-25") can be false while GetByName finds the style.
        /// </summary>
        public bool Has(string name)
        {
            // An exact ordinal comparison through string equality; a null name matches a style
            // whose Name is null.
            return this.FirstOrDefault(x => x.Name == name) != null;
        }


    }
}
