using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 元素覆盖规则的结果
    /// </summary>
    public enum CoverRuleResult
    {
        /// <summary>
        /// Normal is 0, so a default value means the normal rule applies.
        /// </summary>
        Normal,//正常规则
        UnCovered, //本元素不可以被覆盖
        Covered//本元素可以性被覆盖
    }
}
