/*
 * Turns diagnostics into single-line text. Format joins the severity, the code and each non-blank
 * named field as Name=value, separated by "; ". FormatMany joins up to maxCount of those with " |
 * " and adds a count of the rest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public static class MeasureDiagnosticFormatter
    {
        public static string Format(MeasureDiagnostic diagnostic)
        {
            if (diagnostic == null)
            {
                return string.Empty;
            }

            // Severity and code come first without labels; a blank code is removed by the final
            // filter.
            var parts = new List<string>
            {
                diagnostic.Severity.ToString(),
                diagnostic.Code
            };

            AddPart(parts, "Module", diagnostic.ModuleKey);
            AddPart(parts, "Building", diagnostic.BuildingGuid);
            AddPart(parts, "Measure", diagnostic.MeasureId);
            AddPart(parts, "Document", diagnostic.DocumentPath);
            AddPart(parts, "Element", diagnostic.ElementId);
            AddPart(parts, "Property", diagnostic.PropertyKey);
            AddPart(parts, "Message", diagnostic.Message);

            // For example, an Error with code ProjectBuildingMissing and BuildingGuid b1 gives
            // "Error; ProjectBuildingMissing; Building=b1".
            return string.Join("; ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        public static string FormatMany(
            IEnumerable<MeasureDiagnostic> diagnostics,
            int maxCount = 5)
        {
            if (diagnostics == null)
            {
                return string.Empty;
            }

            // Null entries are dropped before counting, so they are neither printed nor counted in
            // the "more" tally.
            List<MeasureDiagnostic> items = diagnostics
                .Where(diagnostic => diagnostic != null)
                .ToList();

            if (items.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (MeasureDiagnostic diagnostic in items.Take(maxCount))
            {
                if (builder.Length > 0)
                {
                    builder.Append(" | ");
                }

                builder.Append(Format(diagnostic));
            }

            // With 7 items and maxCount 5, five are printed followed by " | ... 2 more"; with
            // maxCount 0 the text is only " | ... 7 more".
            if (items.Count > maxCount)
            {
                builder.Append(" | ... ");
                builder.Append(items.Count - maxCount);
                builder.Append(" more");
            }

            return builder.ToString();
        }

        private static void AddPart(List<string> parts, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            parts.Add(name + "=" + value);
        }
    }
}
