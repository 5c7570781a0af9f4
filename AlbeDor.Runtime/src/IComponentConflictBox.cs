/*
 * Dialog that exposes a ComConflictResolve option as a settable property.
 */
namespace AlbeDor.Runtime
{
    public interface IComponentConflictBox:IWindow
    {
        ComConflictResolve ConflictResolve { get; set; }
    }
}
