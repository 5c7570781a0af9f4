/*
 * The values are fixed at 0, 1 and 2, so stored numbers stay stable even if the members are
 * reordered.
 */
namespace AlbeDor.Runtime
{
    /// <summary>
    /// 类似Editor的类型，但细分到ModelView
    /// </summary>
    public enum DocumentEditType
    {
        Drawing = 0,
        Model = 1,
        ModelView = 2
    }
}
