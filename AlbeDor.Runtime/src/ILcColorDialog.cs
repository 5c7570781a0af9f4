/*
 * Color dialog that exposes a read-only NewColor value.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public interface ILcColorDialog : IWindow
    {
        LcColor NewColor { get; }
    }
}
