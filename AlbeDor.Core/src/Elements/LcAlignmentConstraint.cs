/*
 * Defines an alignment constraint element that adds an AlignmentType to the base constraint data
 * and keeps its element type fixed through construction, copying and loading.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 对齐约束
    /// </summary>
    public class LcAlignmentConstraint : LcConstraintElement
    {
        /// <summary>
        /// 对齐类型
        /// </summary>
        public AlignmentType AlignmentType { get; set; }

        public LcAlignmentConstraint() : base()
        {
            Type = BuiltinElementType.AlignmentConstraint;
            // New alignment constraints are shown only in debug display mode unless a caller
            // changes DisplayMode afterwards.
            ConstraintKind = ConstraintKind.Alignment;
            DisplayMode = ConstraintDisplayMode.DebugOnly;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // Type is set again after base.Copy, and after base.FromDictionary below, so this
            // object stays an alignment constraint whatever the base step assigned.
            Type = BuiltinElementType.AlignmentConstraint;
            if (src is LcAlignmentConstraint align)
            {
                AlignmentType = align.AlignmentType;
            }
        }

        public override LcElement Clone()
        {
            LcAlignmentConstraint ele = new LcAlignmentConstraint();
            ele.Copy(this);
            return ele;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Type = BuiltinElementType.AlignmentConstraint;

            // A missing key leaves AlignmentType unchanged; ToDictionary always writes the enum as
            // its int, so it round-trips by number.
            if (props.ContainsKey("AlignmentType"))
            {
                AlignmentType = (AlignmentType)props.GetInt("AlignmentType");
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("AlignmentType", (int)AlignmentType);
            return dict;
        }
    }
}
