/*
 * Three background choices, Classic, HDRSky and Color, numbered from zero.
 */
namespace AlbeDor.Runtime
{
    public enum BackgroundType
    {
        Classic,
        HDRSky,
        Color
    }
}
