using System;

namespace AlbeDor.Core.Align
{
    /// <summary>
    /// 对齐诊断代码
    /// </summary>
    public enum AlignDiagnosticCode
    {
        /// <summary>
        /// None is 0, meaning no problem was found.
        /// </summary>
        None = 0,
        TargetNotEditable = 1,
        UnsupportedReferencePair = 2,
        DegenerateGeometry = 3,
        /// <summary>
        /// Reported when moving the whole object is not enough and a rotation is needed first.
        /// </summary>
        RequiresRotateThenMove = 4,
        RequiresStretchEndpoint = 5,
        /// <summary>
        /// Reported when the reference can no longer be found after the align has run.
        /// </summary>
        ReferenceLostAfterExecution = 6,
        AlignmentToleranceExceeded = 7,
        ComponentAlignNotImplemented = 8,
        InvalidOperation = 9,
        /// <summary>A transform or curve the operation needs is missing.</summary>
        MissingGeometry = 10,
        UnsupportedMode = 11,
        UnsupportedTarget = 12,
        NoReferenceFound = 13,
        /// <summary>The reference could not be extracted again.</summary>
        ReReadFailed = 14,
        /// <summary>A segment index recorded in the reference no longer fits the target.</summary>
        StaleReference = 15,
        /// <summary>The target needs its own (component) edit, not a plain element edit.</summary>
        RequiresEditContext = 16,
    }

    /// <summary>
    /// 对齐诊断严重程度
    /// </summary>
    public enum AlignDiagnosticSeverity
    {
        /// <summary>
        /// Severity rises with the value.
        /// </summary>
        Info = 0,
        Warning = 1,
        Error = 2,
    }

    /// <summary>
    /// 二维对齐几何类型
    /// </summary>
    public enum AlignGeometryKind2d
    {
        /// <summary>
        /// None is 0, meaning no geometry was picked.
        /// </summary>
        None = 0,
        Point = 1,
        Line = 2,
    }

    /// <summary>
    /// 二维对齐操作能力
    /// </summary>
    [Flags]
    public enum AlignOperationCapability2d
    {
        /// <summary>
        /// Bit flags, so one object can allow several operations; for example 1|4 = 5 allows
        /// MoveWhole and StretchEndpoint.
        /// </summary>
        None = 0,
        MoveWhole = 1,
        RotateThenMove = 2,
        StretchEndpoint = 4,
    }

    /// <summary>
    /// 二维对齐操作方式
    /// </summary>
    public enum AlignOperationMode2d
    {
        /// <summary>
        /// A single chosen mode; these values run 0,1,2 and do not match the capability bits.
        /// </summary>
        MoveWhole = 0,
        RotateThenMove = 1,
        StretchEndpoint = 2,
        Copy = 3,
    }
}
