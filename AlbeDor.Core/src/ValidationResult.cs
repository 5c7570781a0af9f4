/*
 * Collects validation error messages. IsValid starts true, turns false at the first AddError and
 * never turns back. The summary joins errors with "; " and is empty when there are none.
 */
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 校验结果
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; private set; } = true;

        public List<string> Errors { get; } = new List<string>();

        public void AddError(string error)
        {
            Errors.Add(error);
            IsValid = false;
        }

        public string GetErrorSummary()
        {
            return string.Join("; ", Errors);
        }
    }
}
