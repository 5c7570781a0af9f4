/*
 * Steel beam style that carries a settable 2D location.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 钢梁接口
    /// </summary>
    public interface ISteelBeam : IStyle
    {
        Vector2 Location { get; set; }
    }
}
