/*
 * Holds the state of a multileader dimension action based on DimAction as private fields: the
 * picked points, a point list, dimension texts and a point inputer.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using ThreeJs4Net;
using Path = System.IO.Path;
using Arc2d = AlbeDor.MathLib.Arc2d;
using Line2d = AlbeDor.MathLib.Line2d;

namespace AlbeDor.Drawing.Actions.DimActions
{
    public class DimMLeaderAction : DimAction
    {
        #region 属性
        Vector2 DimPoint1; //尺寸线的端点1

        Vector2 LeaderLinePoint;

        Vector2 TextBaseLinePoint;

        /// <summary>
        /// DimPoints keeps the picked points as a list, beside the single points declared above.
        /// </summary>
        List<Vector2> DimPoints;

        /// <summary>
        /// 尺寸文本
        /// </summary>
        List<LcText> DimTexts;

        /// <summary>
        /// 点输入器
        /// </summary>
        PointInputer PointInputer;

        #endregion
    }
}
