/*
 * Returns a tab item for a given 2D curve element.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace AlbeDor.Runtime
{
    public interface ILcCurve2dEdit
    {
        TabItem GetTabItem(LcCurve2d lcCurve);
    }
}
