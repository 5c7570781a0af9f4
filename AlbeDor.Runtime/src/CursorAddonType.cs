/*
 * Cursor add-on kinds, None, Plus or Minus, with None as zero.
 */
namespace AlbeDor.Runtime
{
    /// <summary>
    /// 光标特效类型
    /// </summary>
    public enum CursorAddonType
    {
        None,
        Plus,
        Minus
    }
}
