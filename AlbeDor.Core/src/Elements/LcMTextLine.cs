using AlbeDor.Core.Enums;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 一行文字
    /// </summary>
    public class LcMTextLine:LcElement
    {
        /// <summary>
        /// 行首起始点坐标
        /// </summary>
        public AlbeDor.MathLib.Vector2 LineLocation
        {
            get; set;
        }

        /// <summary>
        /// 行宽
        /// </summary>
        public double Width { get; set; }
        /// <summary>
        /// 行高
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 扩展数据的高度
        /// </summary>
        public double ExtentHeight { get; set; }

        /// <summary>
        /// 行间距
        /// </summary>
        public double LineSpacing { get; set; }

        /// <summary>
        /// 文本框的高度
        /// </summary>
        public double boxHeight
        {
            get; set;
        }


        /// <summary>
        /// 正常化行间距
        /// </summary>
        public double LineSpacingFactor
        {
            get; set;
        }=1;


        /// <summary>
        /// 去掉后面空格的宽度
        /// </summary>
        public double TrimmedSpaceWidth
        {
            get; set;
        }

        public double MinX
        {
            get; set;
        }
        public double AddedToWidth
        {
            get; set;
        }
        public ParagraphAlignment Alignment
        {
            get; set;
        }
        public List<LcMTextFragment> TextLists { get; set; } = new List<LcMTextFragment>();
        public List<LcMTextFragment> TextOriginLists { get; set; } = new List<LcMTextFragment>();

        public LcMTextLine() { }

        /// <summary>
        ///获取边界框，文本没有分割前，和分割后的文本框是不同的
        /// </summary>
        /// <returns></returns>
        /// <summary>
        /// A layout line is transient layout output, so its clone is a shallow copy with its own
        /// fragment lists.
        /// </summary>
        public override LcElement Clone()
        {
            var clone = (LcMTextLine)MemberwiseClone();
            clone.TextLists = new List<LcMTextFragment>(TextLists);
            clone.TextOriginLists = new List<LcMTextFragment>(TextOriginLists);
            return clone;
        }

        public override AlbeDor.MathLib.Box2 GetBoundingBox()
        {
            // The box runs from LineLocation by Width and Height, so LineLocation must be set
            // first or this throws. It is built from the stored Width, which the summary says
            // differs before and after the text is split.
            return new AlbeDor.MathLib.Box2(LineLocation, new AlbeDor.MathLib.Vector2(LineLocation.X + Width, LineLocation.Y + Height));
        }
    }
}
