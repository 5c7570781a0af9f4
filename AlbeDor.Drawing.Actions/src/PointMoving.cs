using AlbeDor.MathLib;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 移动数据
    /// </summary>
    public class PointMoving
    {
        /// <summary>
        /// 起点
        /// </summary>
        Vector2 from;
        /// <summary>
        /// 终点
        /// </summary>
        Vector2 to;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public PointMoving(Vector2 from, Vector2 to)
        {
            // Copies are stored, so later changes to the caller's vectors do not move these
            // points.
            this.from = new Vector2(from.X, from.Y);
            this.to = new Vector2(to.X, to.Y);
        }
        /// <summary>
        /// 起点
        /// </summary>
        public Vector2 From
        {
            get { return from; }
            // The setter copies as well, though the getter returns the stored instance itself.
            set { from = new Vector2(value.X, value.Y); }
        }
        /// <summary>
        /// 终点
        /// </summary>
        public Vector2 To
        {
            get { return to; }
            set { to = new Vector2(value.X, value.Y); }
        }
    }
}
