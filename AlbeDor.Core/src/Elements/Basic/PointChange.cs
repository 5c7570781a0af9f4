using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements.Basic
{
    /// <summary>
    /// 点变化委托
    /// </summary>
    public delegate void PointChange(List<List<Vector2>> vector2s);
}
