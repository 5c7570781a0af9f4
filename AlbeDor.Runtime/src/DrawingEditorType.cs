/*
 * Four drawing editor kinds, numbered 0 to 3 in declaration order.
 */
namespace AlbeDor.Runtime
{
    public enum DrawingEditorType
    {
        Drawing,
        Paper,
        Model3D,
        View3D
    }
}
