/*
 * Turnable object with a base line, bottom, angle and width. It can clone itself and apply turns,
 * either singly or across several owners, each paired with two points.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 可翻弯对象接口
    /// </summary>
    public interface ITurnOwner
    {
        Line2d BaseLine { get; set; }
        double Bottom { get; set; }
        double Angle { get; set; }
        double Width { get; }
        double GetBendingWidth();
        LcElement Clone();
        void ExecTurnAction(List<Vector2> vectors, double bottom, double angle);
        void ExecMultiTurnAction(List<(ITurnOwner, Vector2, Vector2)> Pipes, double bottom, double angle);
    }
}
