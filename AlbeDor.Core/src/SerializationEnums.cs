namespace AlbeDor.Core
{
    /// <summary>
    /// 序列化问题发生的阶段
    /// </summary>
    public enum SerializationIssuePhase
    {
        /// <summary>
        /// Stage at which a serialization issue occurred.
        /// </summary>
        Save = 0,
        Load = 1,
    }

    /// <summary>
    /// 序列化问题的严重程度
    /// </summary>
    public enum SerializationIssueSeverity
    {
        /// <summary>
        /// Severity rises with the value: Warning is lowest and Fatal highest.
        /// </summary>
        Warning = 0,
        Error = 1,
        Fatal = 2,
    }

    /// <summary>
    /// 序列化安全模式
    /// </summary>
    public enum SerializationSafetyMode
    {
        /// <summary>
        /// Safety mode chosen when issues are met during serialization.
        /// </summary>
        Strict = 0,
        Tolerant = 1,
    }
}
