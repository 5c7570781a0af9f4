/*
 * Finds the project and the single building that an element of a document belongs to, returning
 * either a ready context or a diagnostic explaining why none could be built. The project comes
 * from the active solution by checking whether the document's full path lies under a project's
 * root folder. Building GUIDs come from the document's model data map for the element, keeping
 * only buildings of this same document and merging GUIDs that differ only in case. Exactly one
 * GUID is needed; zero or several stop the resolution. Missing inputs give an Error, while every
 * later failure gives a Warning.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureElementContextResolver : IMeasureElementContextResolver
    {
        /// <summary>
        /// Each failure adds one diagnostic and returns at once without assigning Context, so
        /// callers can treat a null Context as failure.
        /// </summary>
        public MeasureElementContextResolveResult Resolve(LcDocument document, LcElement element)
        {
            var result = new MeasureElementContextResolveResult();
            if (document == null || element == null)
            {
                result.Diagnostics.Add(MeasureDiagnostic.Error(
                    "ElementContextInvalid",
                    "Document and element are required."));
                return result;
            }

            var project = ResolveProject(document);
            if (project == null)
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    "ElementProjectNotResolved",
                    $"Cannot resolve project for document {document.FilePath}.",
                    document.FilePath,
                    element));
                return result;
            }

            // If DocModelDataManager or GetEleMap yields null, the chain short-circuits to an
            // empty list and the element is reported as unresolved. Buildings owned by other
            // documents are dropped, and "ABC" and "abc" count as one building.
            var buildingGuids = document.DocModelDataManager
                ?.GetEleMap(element)
                ?.Select(model => model.GetBuilding())
                .Where(building => building != null)
                .SelectMany(modelBuilding => modelBuilding.Buildings)
                .Where(building => building.Document == document && !string.IsNullOrWhiteSpace(building.Guid))
                .Select(building => building.Guid)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (buildingGuids.Count == 0)
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    "ElementBuildingNotResolved",
                    $"Cannot resolve building for element {element.Id}.",
                    document.FilePath,
                    element));
                return result;
            }

            // Several distinct GUIDs are reported as ambiguous rather than picking one, and the
            // message lists them all.
            if (buildingGuids.Count > 1)
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    "ElementBuildingAmbiguous",
                    $"Element {element.Id} belongs to multiple buildings: {string.Join(", ", buildingGuids)}.",
                    document.FilePath,
                    element));
                return result;
            }

            result.Context = new MeasureElementContext(project, buildingGuids[0], element)
            {
                Document = document,
                DocumentPath = document.FilePath
            };
            return result;
        }

        /// <summary>
        /// Returns the first project in the active solution's list order whose root folder contains
        /// the document, so with nested roots the earlier-listed project wins.
        /// </summary>
        private static Project ResolveProject(LcDocument document)
        {
            var documentPath = TryGetFullPath(document.FilePath);
            return SolutionManager.ActiveSolution.Projects.FirstOrDefault(project =>
            {
                var projectPath = TryGetFullPath(project.RootFoderPath);
                // A blank path on either side never matches, so a document without a file path
                // resolves to no project.
                if (string.IsNullOrWhiteSpace(documentPath) || string.IsNullOrWhiteSpace(projectPath))
                {
                    return false;
                }

                // The trailing separator stops root "C:\Proj" from matching "C:\Project2\a.doc";
                // the prefix test itself ignores case.
                var projectPrefix = projectPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? projectPath
                    : projectPath + System.IO.Path.DirectorySeparatorChar;
                return documentPath.StartsWith(projectPrefix, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Blank input becomes an empty string, which ResolveProject treats as no match. If
        /// GetFullPath throws, the raw path is returned so the prefix comparison is still
        /// attempted.
        /// </summary>
        private static string TryGetFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return System.IO.Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Element must be non-null here, which Resolve guarantees by rejecting null before any
        /// call.
        /// </summary>
        private static MeasureDiagnostic CreateDiagnostic(
            string code,
            string message,
            string documentPath,
            LcElement element)
        {
            return new MeasureDiagnostic
            {
                Severity = MeasureSeverity.Warning,
                Code = code,
                Message = message,
                DocumentPath = documentPath,
                ElementId = element.Id.ToString()
            };
        }
    }
}
