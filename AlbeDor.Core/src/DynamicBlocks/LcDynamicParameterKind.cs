/*
 * Kinds of dynamic parameter: the seven built-in kinds take implicit values 0 to 6, while User is
 * pinned at 99.
 */
using System.Linq;

namespace AlbeDor.Core.DynamicBlocks
{
    /// <summary>动态参数类型</summary>
    public enum LcDynamicParameterKind
    {
        Linear,
        Polar,
        Xy,
        Visibility,
        Lookup,
        Rotation,
        Flip,
        /// <summary>用户自定义类别，DynamicProperties 树用标签表反查懒补齐。</summary>
        User = 99,
    }
}
