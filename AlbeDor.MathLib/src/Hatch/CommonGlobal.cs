namespace AlbeDor.MathLib.Hatch
{
    public class CommonGlobal
    {
        /// <summary>
        /// Shared mutable state; any caller may overwrite it.
        /// </summary>
        public static Vector2 pixelDensity = new Vector2(0, 0);

        /// <summary>
        /// Flood fill is always reported as unused.
        /// </summary>
        public static bool isFloodFillUsed()
        {
            return false;
        }

        /// <summary>
        /// The pixel density of the flood-fill view, as a point (pixelDensity).
        /// </summary>
        public static Point2d getFloodFillViewPixelDensity()
        {
            return new Point2d { XY = pixelDensity.Clone() };
        }
    }
}
