/*
 * Describes a 2D camera helper: pointer position in drawing and screen space, zoom limits, an
 * enable switch, conversion between the two spaces, and the camera it works on.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public interface ICamera2dHelper
    {
        Vector2 MouseDrawPosition { get; }
        Vector2 MouseScrPosition { get; }
        double MaxZoom { get; set; }
        double MinZoom { get; set; }
        bool Enable { get; set; }

        Vector2 ConvertScrToDraw(Vector2 point, Vector2 target = null);
        Vector2 ConvertDrawToScr(Vector2 point, Vector2 target = null);
        void SetCamera(Camera camera);
    }
}
