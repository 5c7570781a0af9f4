/*
 * Base type for text elements; two settable static delegates compute a text element's bounding box
 * and outline polygon, and Clone returns null.
 */
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 文字类型图元
    /// </summary>
    public class LcTextElement : LcElement
    {
        public static Func<LcTextElement, Box2> GetTextBBox;

        public static Func<LcTextElement, Polygon2d> GetTextBoxPolygon;

        public virtual LcTextStyle[] TextStyles { get; }
        public virtual bool HasTextStyleChanged { get; }

        public override LcElement Clone()
        {
            return null;
        }
    }
}
