/*
 * A 2D point whose coordinates can be set directly, while Scale, TransformTwoByTwo and Offset each
 * build and return a new point and leave the current one unchanged.
 */
namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents point (x, y) definition in 2D coordinates system
    /// </summary>
    public struct Point
    {
        public double X
        {
            get; set;
        }

        public double Y
        {
            get; set;
        }

        public Point(double x, double y) : this()
        {
            X = x;
            Y = y;
        }

        public Point Scale(double scale)
        {
            return new Point(X * scale, Y * scale);
        }

        /// <summary>
        /// Multiplies the point by the matrix with rows (xScale, scale01) and (scale10, yScale);
        /// for example, (1, 2) with xScale 2, yScale 3, scale01 1 and scale10 0 gives (2 + 2, 0 +
        /// 6) = (4, 6).
        /// </summary>
        public Point TransformTwoByTwo(double xScale, double yScale, double scale01, double scale10)
        {
            double tmpX = xScale * this.X + scale01 * this.Y;
            double tmpY = scale10 * this.X + yScale * this.Y;
            return new Point(tmpX, tmpY);
        }

        public Point Offset(double x, double y)
        {
            return new Point(this.X + x, this.Y + y);
        }
    }
}
