using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Represent 2d transform.
    /// </summary>
    public class Transform2d
    {
    }
}
