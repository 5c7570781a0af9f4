/*
 * Treats SnapPointType as a bit-flag set, testing, clearing and setting bits with bitwise
 * operators.
 */
namespace AlbeDor.MathLib
{
    public static class SnapPointTypeExt
    {

        public static bool Has(this SnapPointType type, SnapPointType match)
        {
            // True only when every bit in match is set. A zero match is always true.
            return (type & match) == match;
        }
        /// <summary>
        /// 移出指定的枚举
        /// </summary>
        /// <param name="type"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static SnapPointType remove(this SnapPointType type, SnapPointType match)
        {
            // Enums are value types, so the caller must store the returned value. For example, A|B
            // with match B returns A.
            type &= ~match;
            return type;
        }
        /// <summary>
        /// 添加确定的枚举
        /// </summary>
        /// <param name="type"></param>
        /// <param name="match"></param>
        /// <returns></returns>
        public static SnapPointType add(this SnapPointType type, SnapPointType match)
        {
            // Adding a flag that is already set leaves the value unchanged.
            type |= match;
            return type;
        }
      
    }
}
