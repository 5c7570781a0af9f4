/*
 * Collects Brep validation issues up to a cap set by options, and treats the result as valid when
 * no issue has Error severity. Add returns true when the caller should stop validating, either
 * because StopOnFirstIssue is set or because the cap has just been reached. FormatLines and
 * ToLogString render a limited number of issues for logging.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// Collection of Brep validation issues.
    /// </summary>
    public sealed class BrepValidationResult
    {
        private readonly List<BrepValidationIssue> issues =
            new List<BrepValidationIssue>();

        public IReadOnlyList<BrepValidationIssue> Issues
        {
            get { return issues; }
        }

        public bool IsValid
        {
            get
            {
                return !issues.Any(delegate (BrepValidationIssue issue) {
                    return issue.Severity == BrepValidationSeverity.Error;
                });
            }
        }

        public bool HasIssues
        {
            get { return issues.Count > 0; }
        }

        internal bool Add(BrepValidationIssue issue, BrepValidationOptions options)
        {
            if (issue == null)
            {
                return false;
            }

            // Null options fall back to a default BrepValidationOptions. An issue passed once the
            // cap is already reached is not stored and returns false.
            BrepValidationOptions safeOptions = options ??
                new BrepValidationOptions();

            if (issues.Count >= safeOptions.EffectiveMaxIssues)
            {
                return false;
            }

            issues.Add(issue);

            // With EffectiveMaxIssues 3, the third successful Add returns true.
            return safeOptions.StopOnFirstIssue ||
                issues.Count >= safeOptions.EffectiveMaxIssues;
        }

        public IEnumerable<string> FormatLines(int maxIssues = 20)
        {
            // A zero or negative limit falls back to 20. With 25 issues and limit 20, this yields
            // 20 lines plus "... 5 more".
            int safeMax = maxIssues <= 0 ? 20 : maxIssues;

            foreach (BrepValidationIssue issue in issues.Take(safeMax))
            {
                yield return issue.ToString();
            }

            if (issues.Count > safeMax)
            {
                yield return "... " + (issues.Count - safeMax) +
                    " more Brep validation issue(s)";
            }
        }

        public string ToLogString(int maxIssues = 20)
        {
            // An empty collection gets a fixed message rather than an empty joined string.
            if (!HasIssues)
            {
                return "no Brep validation issues";
            }

            return string.Join("; ", FormatLines(maxIssues));
        }
    }
}
