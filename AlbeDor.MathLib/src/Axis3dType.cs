namespace AlbeDor.MathLib
{
    /// <summary>
    /// NX, NY and NZ are the negative directions of the X, Y and Z axes.
    /// </summary>
    public enum Axis3dType
    {
        None,
        X,
        Y,
        Z,
        NX,
        NY,
        NZ
    }
}
