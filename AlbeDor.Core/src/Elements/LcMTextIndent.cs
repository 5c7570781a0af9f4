/*
 * Holds the layout state of one paragraph of multiline text. It keeps tab stops, indents,
 * alignment and spacing, flags saying which of these were set, and the lines laid out in the
 * paragraph. Lines join through AddLine, which links each one back to this paragraph.
 */
using AlbeDor.Core.Enums;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    public class LcMTextIndent : LcElement
    {
        public List<LcTabulation> TabuLations
        {
            get; set;
        } = new List<LcTabulation>();

        public bool IsUseIndent
        {
            get; set;
        } = true;

        /// <summary>
        /// 缩进
        /// </summary>
        public double ParagraphInd
        {
            get; set;
        }

        public double FirstLineInd
        {
            get; set;
        }

        public double RightInd
        {
            get; set;
        }

        public double StepTab
        {
            get; set;
        }

        public bool XIndent
        {
            get; set;
        }


        public AlbeDor.Core.Enums.ParagraphAlignment Alignment
        {
            get;set;
        }

        public double SpaceBefore
        {
            get; set;
        }
        public double SpaceAfter
        {
            get; set;
        }

        public LineSpacingStyle LineSpacingType
        {
            get; set;
        }
        public double LineSpacing
        {
            get; set;
        }

        public bool IsAlignment
        {
            get; set;
        }

        public bool IsSpacingBefore
        {
            get; set;
        }

        public bool IsSpacingAfter
        {
            get; set;
        }

        public bool IsLineSpacing
        {
            get; set;
        }

        public bool IsSetIndent
        {
            get; set;
        }

        /// <summary>
        /// 行集合
        /// </summary>
        public List<LcMTextLine> MTextLines { get; set; } = new List<LcMTextLine>();

        public LcMTextIndent() { }

        /// <summary>
        /// The default tab step is four text heights, so a text size of 2.5 gives StepTab 10; every
        /// other setting keeps its default.
        /// </summary>
        public LcMTextIndent(double textSize)
        {
            StepTab = textSize * 4;
        }



        /// <summary>
        /// Sets the parent before adding, so every line in the list points back to this paragraph.
        /// </summary>
        /// <summary>
        /// A paragraph indent is transient layout state, so its clone is a shallow copy with its
        /// own line list.
        /// </summary>
        public override LcElement Clone()
        {
            // The line objects and the TabuLations list itself stay shared with the source,
            // because MemberwiseClone copies their references.
            var clone = (LcMTextIndent)MemberwiseClone();
            clone.MTextLines = new List<LcMTextLine>(MTextLines);
            return clone;
        }

        public void AddLine(LcMTextLine line)
        {
            line.Parent = this;
            MTextLines.Add(line);
        }

    }
}
