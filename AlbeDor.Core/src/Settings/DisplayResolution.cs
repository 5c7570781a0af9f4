/*
 * Display setting: arcs and circles default to 100 segments.
 */
namespace AlbeDor.Core.Settings
{
    public class DisplayResolution
    {
        public int ArcCircleSmoothness = 100;//100等份
    }
}
