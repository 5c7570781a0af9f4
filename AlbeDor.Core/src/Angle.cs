using System;

namespace AlbeDor.MathLib
{
    /// <summary>Angle unit conversions.</summary>
    public static class Angle
    {
        public static double AngleToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}
