/*
 * Kinds of dynamic action, numbered implicitly from zero in declaration order, so inserting a
 * member renumbers every later one.
 */
namespace AlbeDor.Core.DynamicBlocks
{
    /// <summary>动态动作类型</summary>
    public enum LcDynamicActionKind
    {
        Move,
        Stretch,
        Scale,
        Rotate,
        Flip,
        Array,
        Lookup,
        PolarStretch,
        Visibility,
    }
}
