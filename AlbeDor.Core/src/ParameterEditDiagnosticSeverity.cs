/*
 * Severity for parameter edit diagnostics, from Info at 0 to Error at 2.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 参数编辑诊断的严重程度
    /// </summary>
    public enum ParameterEditDiagnosticSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }
}
