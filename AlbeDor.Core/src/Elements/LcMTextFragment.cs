/*
 * Holds one run of multiline text as laid out: its string, placement, size, appearance flags, and
 * point lists that trace its underline, overline and strike lines. CopyStyle carries appearance
 * from one fragment to another. toString turns the fragment back into text with inline format
 * codes. Clone and GetBoundingBox give layout code a copy and the fragment's extent.
 */
using AlbeDor.Core.Text;
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcMTextFragment : LcElement
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// 文字块的插入点
        /// </summary>
        public MathLib.Vector2 Location { get; set; }

        /// <summary>
        /// 文字块的包围盒的左下角和右上角的坐标
        /// </summary>
        public MathLib.Vector2 Extents { get; set; }

        /// <summary>
        /// 文字高度
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 文字块的宽度
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 当前文块的旋转角度
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// 宽度比例
        /// </summary>
        public double WidthFactor { get; set; } = 1.0;

        /// <summary>
        /// 倾斜角度
        /// </summary>
        public double ObliqueAngle { get; set; }

        /// <summary>
        /// 是否垂直文字
        /// </summary>
        public bool Vertical { get; set; }

        /// <summary>
        /// 是否堆迭文字，上,下
        /// </summary>
        public bool StackTop { get; set; }
        public bool StackBottom { get; set; }
        /// <summary>
        /// 字间距
        /// </summary>
        public double TrackingFactor { get; set; } = 1.0;

        /// <summary>
        /// Color starts as the string "ByLayer"; CopyStyle overwrites it with the source fragment's
        /// value.
        /// </summary>
        public string Color
        {
            get; set;
        } = "ByLayer";



        /// <summary>
        /// 下划线
        /// </summary>
        public bool UnderLined { get; set; }
        /// <summary>
        /// 上划线
        /// </summary>
        public bool OverLined { get; set; }

        /// <summary>
        /// 中点线
        /// </summary>
        public bool StrikeThrough { get; set; }

        /// <summary>
        /// 下划线轨迹
        /// </summary>
        public List<MathLib.Vector2> UnderPoints { get; set; } = new List<MathLib.Vector2>();
        /// <summary>
        /// 上划线轨迹
        /// </summary>
        public List<MathLib.Vector2> OverPoints { get; set; } = new List<MathLib.Vector2>();
        /// <summary>
        /// 中点线轨迹
        /// </summary>
        public List<MathLib.Vector2> StrikePoints { get; set; } = new List<MathLib.Vector2>();

        public AlbeDor.Core.Text.LcTextStyle TextStyle { get; set; }

        public string FontName
        {
            get;set;
        }
        public int CharSet
        {
            get; set;
        }
        public bool Bold { get; set; }

        public bool Italic { get; set; }

        public bool LineBreak
        {
            get; set;
        }

        public bool IsLineBreaked { get; set; }

        public bool NewParagraph { get; set; }

        public int ChangeStyle { get; set; }

        public LcMTextFragment() { }

        public LcMTextFragment(string text)
        {
            this.Text = text;
            this.Height = 0;
        }
        /// <summary>
        /// Sets Text through the one-argument constructor first, then attaches the style.
        /// </summary>
        public LcMTextFragment(string text, AlbeDor.Core.Text.LcTextStyle style) : this(text)
        {
            this.TextStyle = style;
        }

        /// <summary>
        /// Copies only appearance: height, width and oblique factors, tracking, color, decoration
        /// flags, font, bold, italic and the TextStyle reference. Text, Location, Extents, Width,
        /// Rotation, stacking, CharSet, the line-break flags and ChangeStyle keep this fragment's
        /// own values.
        /// </summary>
        public void CopyStyle(LcMTextFragment fragment) 
        {
            Height = fragment.Height;
            WidthFactor = fragment.WidthFactor;
            ObliqueAngle = fragment.ObliqueAngle;
            TrackingFactor = fragment.TrackingFactor;
            Color = fragment.Color;

            UnderLined = fragment.UnderLined;
            OverLined = fragment.OverLined;
            StrikeThrough = fragment.StrikeThrough;

            FontName = fragment.FontName;
            Bold = fragment.Bold;
            Italic = fragment.Italic;
            TextStyle = fragment.TextStyle;
        }

        public string toString(bool needFont = false)
        {

            string mtext = String.Empty;
            // With ChangeStyle 0 the plain Text is returned and every style flag is ignored,
            // needFont included.
            if (ChangeStyle == 0)
            {
                mtext = Text;
              
            }
            else
            {
                
                // The font code is written only when Bold, Italic or needFont asks for it;
                // otherwise mtext is still empty and only decoration codes come before the text.
                // Example: Bold, FontName "Sans", UnderLined and Text "ab" give \fSans|b1|i0;\Lab.
                if (Bold || Italic || needFont)
                {                    
                    string strBold = Bold ? "b1" : "b0";
                    string strItalic = Italic ? "i1" : "i0";
                   mtext = "\\f"+ FontName + "|" + strBold + "|" + strItalic + ";";
                }
                  
                
                // Decoration codes are appended in the fixed order underline, overline,
                // strike-through, and none of them is closed after the text.
                string strUnderline = UnderLined ? "\\L" : "";
                string strOverline = OverLined ? "\\O" : "";
                string strStrikethrough = StrikeThrough ? "\\K" : "";
                mtext += strUnderline + strOverline + strStrikethrough;
                
                mtext +=  Text;
                
            }

            return mtext;
        }

        /// <summary>
        /// The box grows from Location by Width and Height and ignores Rotation; without a Location
        /// an empty box is returned.
        /// </summary>
        /// <summary>
        /// A fragment is transient layout output, so its clone is a shallow copy with its own
        /// decoration point lists.
        /// </summary>
        public override LcElement Clone()
        {
            // MemberwiseClone keeps the runtime type, so cloning an LcStackedText gives an
            // LcStackedText with its own fields copied. The Vector2 items inside the new point
            // lists, and TextStyle, are still shared with the source, so editing one of those
            // points changes both fragments.
            var clone = (LcMTextFragment)MemberwiseClone();
            clone.Location = Location?.Clone();
            clone.Extents = Extents?.Clone();
            clone.UnderPoints = new List<MathLib.Vector2>(UnderPoints);
            clone.OverPoints = new List<MathLib.Vector2>(OverPoints);
            clone.StrikePoints = new List<MathLib.Vector2>(StrikePoints);
            return clone;
        }

        public override MathLib.Box2 GetBoundingBox()
        {
            if (Location != null)
            {
                // Example: Location (2,3), Width 10 and Height 2.5 give the box from (2,3) to
                // (12,5.5).
                return new MathLib.Box2(Location, new MathLib.Vector2(Location.X + Width, Location.Y + Height));
            }
            else
                return new MathLib.Box2(null, null);
        }

    }
}
