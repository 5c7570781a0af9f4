/*
 * Declares an element action type whose only member is an empty constructor.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions
{
    public class AxisGridAction : ElementAction
    {
        public AxisGridAction() { }
    }
}
