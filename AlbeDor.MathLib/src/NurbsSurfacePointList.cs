/*
 * Stores a rectangular grid of control points as a jagged array indexed [u][v], with its size
 * fixed when it is constructed and no way to resize it later. Reads and writes go through
 * GetControlPoint and SetControlPoint, which check bounds and, instead of throwing, return null
 * for an out-of-range read and ignore an out-of-range write. CountV reads only the first row,
 * which works because both constructors give every row the same length. Clone rebuilds a grid of
 * the same size and copies it cell by cell.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// NURBS曲面控制点列表
    /// </summary>
    public class NurbsSurfacePointList
    {
        /// <summary>
        /// Outer index is u (rows) and inner index is v; each row is a separate array.
        /// </summary>
        private NurbsControlPoint[][] _points;

        /// <summary>
        /// U方向数量
        /// </summary>
        public int CountU => _points?.Length ?? 0;

        /// <summary>
        /// V方向数量
        /// </summary>
        public int CountV => (_points != null && _points.Length > 0) ? _points[0].Length : 0;

        /// <summary>
        /// 获取控制点
        /// </summary>
        public NurbsControlPoint this[int u, int v]
        {
            get => GetControlPoint(u, v);
            set => SetControlPoint(u, v, value);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbsSurfacePointList()
        {
            _points = new NurbsControlPoint[0][];
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbsSurfacePointList(int countU, int countV)
        {
            // Every cell gets its own new NurbsControlPoint, so a freshly sized grid has no null
            // entries.
            _points = new NurbsControlPoint[countU][];
            for (int i = 0; i < countU; i++)
            {
                _points[i] = new NurbsControlPoint[countV];
                for (int j = 0; j < countV; j++)
                {
                    _points[i][j] = new NurbsControlPoint();
                }
            }
        }

        /// <summary>
        /// 获取控制点
        /// </summary>
        public NurbsControlPoint GetControlPoint(int u, int v)
        {
            // A grid of 2 by 3 returns null for (2, 0) or (0, -1); callers must expect null rather
            // than an exception.
            if (_points == null || u < 0 || u >= CountU || v < 0 || v >= CountV)
                return null;
            return _points[u][v];
        }

        /// <summary>
        /// 设置控制点
        /// </summary>
        public void SetControlPoint(int u, int v, NurbsControlPoint cp)
        {
            if (_points == null || u < 0 || u >= CountU || v < 0 || v >= CountV)
                return;
            // cp is stored as given, so a null here leaves an empty cell, and the caller keeps
            // sharing the same point object.
            _points[u][v] = cp;
        }

        /// <summary>
        /// 克隆
        /// </summary>
        public NurbsSurfacePointList Clone()
        {
            // The clone starts with fresh default points, and the loop below replaces each of
            // them.
            var clone = new NurbsSurfacePointList(CountU, CountV);
            for (int u = 0; u < CountU; u++)
            {
                for (int v = 0; v < CountV; v++)
                {
                    // Each cell takes the point's own Clone(); a null cell stays null.
                    clone._points[u][v] = _points[u][v]?.Clone();
                }
            }
            return clone;
        }
    }
}
