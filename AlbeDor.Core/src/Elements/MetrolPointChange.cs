using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 测量点变化委托
    /// </summary>
    public delegate void MetrolPointChange(Vector3 offset, List<long> drawingIds);
}
