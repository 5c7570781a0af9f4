/*
 * Works out which project and building a document belongs to and returns either a context or a
 * failed result. The project is the first one in the active solution whose root folder contains
 * the document's path. The building is the document's current building, and it must also be an
 * active, non-deleted building in that project's DocBuildings. Each check stops at the first
 * failure, so a result carries at most one diagnostic.
 */
using System.IO;
using System.Linq;
using AlbeDor.Core;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureDocumentContextResolver
    {
        public MeasureResolveResult<MeasureDocumentContext> Resolve(LcDocument document)
        {
            if (document == null)
            {
                return MeasureResolveResult<MeasureDocumentContext>.Fail(
                    MeasureDiagnostic.Error("ElementContextInvalid", "Document is required."));
            }

            Project project = ResolveProject(document);
            if (project == null)
            {
                return MeasureResolveResult<MeasureDocumentContext>.Fail(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ElementProjectNotResolved",
                    DocumentPath = document.FilePath,
                    Message = "Cannot resolve project for document " + document.FilePath + "."
                });
            }

            // A negative or too-large CurrentBuildingIndex yields null instead of throwing, and
            // then fails below as an unresolved building.
            LcBuilding currentBuilding = document.Buildings != null &&
                document.CurrentBuildingIndex >= 0 &&
                document.CurrentBuildingIndex < document.Buildings.Count
                ? document.Buildings.ElementAt(document.CurrentBuildingIndex)
                : null;

            string buildingGuid = currentBuilding?.Guid?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(buildingGuid))
            {
                return MeasureResolveResult<MeasureDocumentContext>.Fail(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ElementBuildingNotResolved",
                    DocumentPath = document.FilePath,
                    Message = "Cannot resolve current building for document " + document.FilePath + "."
                });
            }

            // A building that exists in the document but is deleted or absent in the project fails
            // here, with its guid attached.
            if (project.DocBuildings == null || !project.DocBuildings.Any(building => !building.IsDelete && string.Equals(building.Guid, buildingGuid, System.StringComparison.OrdinalIgnoreCase)))
            {
                return MeasureResolveResult<MeasureDocumentContext>.Fail(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ProjectBuildingMissing",
                    DocumentPath = document.FilePath,
                    BuildingGuid = buildingGuid,
                    Message = "Project does not contain active building " + buildingGuid + "."
                });
            }

            return MeasureResolveResult<MeasureDocumentContext>.Ok(new MeasureDocumentContext(project, buildingGuid)
            {
                Document = document,
                DocumentPath = document.FilePath
            });
        }

        /// <summary>
        /// Returns the first matching project in solution order, so with nested roots the project
        /// listed earlier wins, not the deepest one.
        /// </summary>
        private static Project ResolveProject(LcDocument document)
        {
            string documentPath = TryGetFullPath(document.FilePath);
            return SolutionManager.ActiveSolution.Projects
                .FirstOrDefault(project =>
                {
                    string rootPath = TryGetFullPath(project.RootFoderPath);
                    if (string.IsNullOrWhiteSpace(documentPath) || string.IsNullOrWhiteSpace(rootPath))
                    {
                        return false;
                    }

                    // The trailing separator keeps a root C:\A from matching a document under
                    // C:\AB; a root that already ends in a separator is used as is.
                    string prefix = rootPath.EndsWith(Path.DirectorySeparatorChar.ToString(), System.StringComparison.Ordinal)
                        ? rootPath
                        : rootPath + Path.DirectorySeparatorChar;

                    return documentPath.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
                });
        }

        /// <summary>
        /// Normalizes a path for comparison, returning empty for blank input and the original text
        /// when GetFullPath throws.
        /// </summary>
        private static string TryGetFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }
    }
}
