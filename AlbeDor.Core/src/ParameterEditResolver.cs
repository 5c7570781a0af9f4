/*
 * Turns requested parameter values into a checked set of writes on a copy of a parameter set.
 * Resolve normalizes the intents and maps each one to a write on a plain parameter, either the
 * parameter itself or, for a formula parameter, the single upstream input found by
 * ParameterFormulaReverseSolver. It rejects conflicting writes, applies the rest to the clone,
 * re-evaluates formulas through ParamExecutor and confirms that every requested value came out as
 * asked. All outcomes go into a ParameterEditTransaction, whose ResolvedDefinition is set only
 * when no error was recorded. Diff builds intents from two parameter sets.
 */
using AlbeDor.Compatibility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeDor.Core
{
    public sealed class ParameterEditIntent
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }

        public ParameterEditIntent()
        {
        }

        public ParameterEditIntent(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// Only a non-blank name is required; a null Value is still a valid intent.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(ParameterName);
    }

    public static class ParameterEditResolver
    {
        /// <summary>
        /// Absolute tolerance for numeric equality, so 10 and 10.0000005 compare equal.
        /// </summary>
        private const double NumericTolerance = 1e-6;

        public static ParameterEditTransaction Resolve(
            ParameterSetDefinition baseDefinition,
            IEnumerable<ParameterEditIntent> intents)
        {
            var transaction = new ParameterEditTransaction();
            if (baseDefinition == null)
            {
                transaction.AddError(null, "参数定义为空，无法应用参数修改。");
                return transaction;
            }

            var normalizedIntents = NormalizeIntents(intents).ToList();
            transaction.Intents.AddRange(normalizedIntents);

            // Writes and re-evaluation go to the result of Clone, which is handed out only through
            // ResolvedDefinition on success.
            var clone = baseDefinition.Clone();
            var writableIntents = new List<ParameterEditIntent>();

            foreach (var intent in normalizedIntents)
            {
                if (!clone.TryGetValue(intent.ParameterName, out var definition) || definition == null)
                {
                    transaction.AddError(intent.ParameterName, $"参数 {intent.ParameterName} 不存在。");
                    continue;
                }

                // Formula parameters go to the reverse solver before the read-only check, so
                // writability is judged on the upstream input they resolve to. Example: B with
                // formula A*2+10 and target 30 becomes a write of A = 10.
                if (!string.IsNullOrWhiteSpace(definition.Formula))
                {
                    writableIntents.Add(intent);
                    var result = ParameterFormulaReverseSolver.TrySolve(clone, definition, intent.Value);
                    if (!result.Succeeded)
                    {
                        transaction.AddError(intent.ParameterName, result.ErrorMessage);
                        continue;
                    }

                    AddUpstreamWrite(transaction, result.UpstreamParameterName, result.UpstreamValue, intent.ParameterName);
                    continue;
                }

                if (definition.IsReadOnly || definition.IsReporting)
                {
                    transaction.AddError(intent.ParameterName, $"参数 {intent.ParameterName} 不可写。");
                    continue;
                }

                // Plain parameters write to themselves; AddUpstreamWrite reports a conflict if
                // another intent already targeted this name with a different value.
                AddUpstreamWrite(transaction, definition.Name, definition.ConvertText(intent.Value), intent.ParameterName);
            }

            // Stops before touching the clone if any intent failed, so a partial set of writes is
            // never applied.
            if (!transaction.Succeeded)
            {
                return transaction;
            }

            foreach (var item in transaction.UpstreamWrites)
            {
                if (!clone.TryGetValue(item.Key, out var upstream) || upstream == null)
                {
                    transaction.AddError(item.Key, $"反解结果参数 {item.Key} 不存在。");
                    continue;
                }

                upstream.Value = upstream.ConvertText(item.Value);
            }

            if (!transaction.Succeeded)
            {
                return transaction;
            }

            // Forward evaluation recomputes formula parameters from the new inputs. The loop below
            // then compares each target with its recomputed value, so a target the forward
            // formulas do not reproduce within the tolerance fails the whole transaction.
            ParamExecutor.EvaluateParameterFormulas(clone);

            foreach (var intent in normalizedIntents)
            {
                if (!clone.TryGetValue(intent.ParameterName, out var definition) || definition == null)
                {
                    continue;
                }

                if (!ValuesEqual(definition.Value, intent.Value, definition))
                {
                    transaction.AddError(intent.ParameterName, $"参数 {intent.ParameterName} 正向公式校验失败：目标值 {FormatValue(intent.Value)}，实际值 {FormatValue(definition.Value)}。");
                }
            }

            if (transaction.Succeeded)
            {
                transaction.ResolvedDefinition = clone;
            }
            return transaction;
        }

        /// <summary>
        /// Each named parameter in the new set whose value is missing from, or differs in, the old
        /// set becomes an intent. Parameters found only in the old set yield nothing, and a null
        /// old set turns every named parameter into an intent.
        /// </summary>
        public static List<ParameterEditIntent> Diff(ParameterSetDefinition oldDefinition, ParameterSetDefinition newDefinition)
        {
            var result = new List<ParameterEditIntent>();
            if (newDefinition == null)
            {
                return result;
            }

            foreach (var definition in newDefinition)
            {
                if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
                {
                    continue;
                }

                ParameterDefinition oldItem = null;
                oldDefinition?.TryGetValue(definition.Name, out oldItem);
                if (oldItem == null || !ValuesEqual(oldItem.Value, definition.Value, definition))
                {
                    result.Add(new ParameterEditIntent(definition.Name, definition.Value));
                }
            }

            return result;
        }

        private static IEnumerable<ParameterEditIntent> NormalizeIntents(IEnumerable<ParameterEditIntent> intents)
        {
            if (intents == null)
            {
                yield break;
            }

            // Case-insensitive keys collapse Width and width into one entry, and the last intent
            // for a name wins. Null and blank-named intents are dropped.
            var byName = new Dictionary<string, ParameterEditIntent>(StringComparer.OrdinalIgnoreCase);
            foreach (var intent in intents)
            {
                if (intent != null && intent.IsValid)
                {
                    byName[intent.ParameterName] = new ParameterEditIntent(intent.ParameterName, intent.Value);
                }
            }

            foreach (var item in byName.Values)
            {
                yield return item;
            }
        }

        /// <summary>
        /// The first write to a parameter wins; a later write with an equal value is ignored, and a
        /// different one records an error on the source parameter. Example: if intent A = 5 is
        /// handled before B reverse-solves to A = 10, B gets a conflict error.
        /// </summary>
        private static void AddUpstreamWrite(ParameterEditTransaction transaction, string parameterName, object value, string sourceParameterName)
        {
            if (transaction.UpstreamWrites.TryGetValue(parameterName, out var existingValue))
            {
                // No definition is passed here, so non-numeric values compare by their raw
                // ToString, ignoring case.
                if (!ValuesEqual(existingValue, value, null))
                {
                    transaction.AddError(sourceParameterName, $"参数 {sourceParameterName} 与其他输入对 {parameterName} 产生冲突写入：{FormatValue(existingValue)} / {FormatValue(value)}。");
                }

                return;
            }

            transaction.UpstreamWrites[parameterName] = value;
        }

        /// <summary>
        /// Both null is equal and exactly one null is not. When both sides read as numbers the
        /// tolerance applies, so 100mm equals 100.0000001; otherwise both are converted through the
        /// definition when one is given, then compared as text ignoring case.
        /// </summary>
        private static bool ValuesEqual(object left, object right, ParameterDefinition definition)
        {
            if (left == null && right == null)
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            if (TryConvertDouble(left, out var leftDouble) && TryConvertDouble(right, out var rightDouble))
            {
                return Math.Abs(leftDouble - rightDouble) <= NumericTolerance;
            }

            var leftText = definition?.ConvertText(left)?.ToString() ?? left.ToString();
            var rightText = definition?.ConvertText(right)?.ToString() ?? right.ToString();
            return string.Equals(leftText, rightText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Common numeric types are taken directly. Anything else is parsed from its trimmed text
        /// with every mm removed, first in the invariant culture and then in the current one, so
        /// "12.5 mm" gives 12.5.
        /// </summary>
        private static bool TryConvertDouble(object value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal m:
                    result = (double)m;
                    return true;
            }

            var text = value.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        private static string FormatValue(object value)
        {
            return value?.ToString() ?? "<null>";
        }
    }

    public sealed class ParameterEditDiagnostic
    {
        public ParameterEditDiagnosticSeverity Severity { get; set; }
        public string ParameterName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Collects the outcome of Resolve: the normalized intents, the writes keyed case-insensitively
    /// by upstream name, and the diagnostics. Only Error diagnostics make Succeeded false; warnings
    /// do not.
    /// </summary>
    public sealed class ParameterEditTransaction
    {
        public List<ParameterEditIntent> Intents { get; } = new List<ParameterEditIntent>();
        public Dictionary<string, object> UpstreamWrites { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<ParameterEditDiagnostic> Diagnostics { get; } = new List<ParameterEditDiagnostic>();
        public ParameterSetDefinition ResolvedDefinition { get; set; }
        public bool Succeeded => !Diagnostics.Exists(item => item?.Severity == ParameterEditDiagnosticSeverity.Error);

        public void AddError(string parameterName, string message)
        {
            Diagnostics.Add(new ParameterEditDiagnostic
            {
                Severity = ParameterEditDiagnosticSeverity.Error,
                ParameterName = parameterName,
                Message = message
            });
        }

        public void AddWarning(string parameterName, string message)
        {
            Diagnostics.Add(new ParameterEditDiagnostic
            {
                Severity = ParameterEditDiagnosticSeverity.Warning,
                ParameterName = parameterName,
                Message = message
            });
        }
    }
}
