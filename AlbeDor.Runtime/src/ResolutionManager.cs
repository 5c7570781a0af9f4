/*
 * Scales a size by curSizeF relative to divisors 7 for width and 17 for height.
 */
namespace AlbeDor.Runtime
{
    public class ResolutionManager
    {
        public static int SizeAdjustByScale(int defaultValue, float curSizeF, bool isWidth = true)
        {
            float defaultSizeCost = 7;
            if (!isWidth)
            {
                defaultSizeCost = 17;
            }
            // E.g. defaultValue 100, curSizeF 14, width: 100 * 14 / 7 = 200, truncated toward
            // zero.
            return (int)(defaultValue * curSizeF / defaultSizeCost);
        }
        public static double WidthScale(float curSizeF)
        {
            return curSizeF / 7;
        }
        public static double HeightScale(float curSizeF)
        {
            return curSizeF / 17;
        }
    }
}
