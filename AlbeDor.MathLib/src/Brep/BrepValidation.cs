/*
 * Options and the issue record for B-rep validation runs. An issue names its code, severity,
 * target kind and optional index, plus extra related indices, and formats all of them on one line.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    public sealed class BrepValidationOptions
    {
        /// <summary>
        /// Maximum number of issues retained by one validation run.
        /// Non-positive values retain all issues.
        /// </summary>
        public int MaxIssues { get; set; } = 200;

        public bool StopOnFirstIssue { get; set; } = false;

        /// <summary>
        /// For example, a MaxIssues of 0 or -5 becomes int.MaxValue, meaning no cap.
        /// </summary>
        internal int EffectiveMaxIssues =>
            MaxIssues > 0 ? MaxIssues : int.MaxValue;
    }

    public sealed class BrepValidationIssue
    {
        public BrepValidationIssueCode Code { get; set; }

        public BrepValidationSeverity Severity { get; set; }

        public string Message { get; set; } = string.Empty;

        public BrepValidationTargetKind TargetKind { get; set; }

        public int? TargetIndex { get; set; }

        /// <summary>
        /// Additional indices needed to interpret this issue without depending
        /// on report ordering.
        /// </summary>
        public Dictionary<string, int> RelatedIndices { get; set; } =
            new Dictionary<string, int>();

        public override string ToString()
        {
            // A null TargetIndex prints just the kind; for example, index 3 on a face target
            // prints Face[3].
            string target = TargetIndex.HasValue
                ? $"{TargetKind}[{TargetIndex.Value}]"
                : TargetKind.ToString();
            string related = RelatedIndices == null || RelatedIndices.Count == 0
                ? string.Empty
                : " (" + string.Join(", ",
                    RelatedIndices.Select(pair =>
                        $"{pair.Key}={pair.Value}")) + ")";
            // The severity and code come first and the related indices are appended in
            // parentheses, for example "(edge=7)".
            return $"{Severity} {target} {Code}: {Message}{related}";
        }
    }
}
