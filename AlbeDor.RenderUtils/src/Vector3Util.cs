/*
 * Projects a point with a camera and converts the projected X and Y into pixel coordinates, with Z
 * set to 0.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

public static class Vector3Util
{
    public static Vector3 ToScreen(this Vector3 vec, Camera camera, int scrWidth, int scrHeight)
    {
        vec.Project(camera);
        // With an 800×600 screen, projected (0, 0) maps to (400, 300), and projected Y = 1 maps to
        // y = 0, so y grows downward.
        double x = (vec.X + 1) / 2 * scrWidth;
        double y = (1 - vec.Y) / 2 * scrHeight;

        return new Vector3(x, y, 0);
    }
}
