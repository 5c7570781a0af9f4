/*
 * Resets a valve part instance from an element and a 2D point.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 阀门部件接口
    /// </summary>
    public interface IValvePart
    {
        void ResetValvePartInstance(LcElement ele, Vector2 point);
    }
}
