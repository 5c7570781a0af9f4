/*
 * Picks the model-space elements that belong to one building of a document, so measures can scan
 * them, and never returns drawing-frame elements. It finds the building by Guid and gathers
 * drawings from the building and from each level's frames. It then keeps only the elements that
 * some drawing contains. If the building or its drawings are missing, it falls back to every
 * top-level element and adds a warning; invalid input instead gives an Error with no elements.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureBuildingElementSelector : IMeasureBuildingElementSelector
    {
        /// <summary>
        /// Returns a selection instead of throwing; callers should check Success, because invalid
        /// input returns an empty element list with an Error.
        /// </summary>
        public MeasureBuildingElementSelection Select(Project project, string buildingGuid, LcDocument document)
        {
            var selection = new MeasureBuildingElementSelection();
            if (project == null || document?.ModelSpace?.Elements == null || string.IsNullOrWhiteSpace(buildingGuid))
            {
                selection.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ElementContextInvalid",
                    BuildingGuid = buildingGuid,
                    DocumentPath = document?.FilePath,
                    Message = "Project, document and buildingGuid are required before selecting measure elements."
                });
                return selection;
            }

            // Built up front because both fallback branches return this same list.
            List<object> fallbackElements = document.ModelSpace.Elements
                .Where(element => element != null && !(element is LcDrawing))
                .Cast<object>()
                .ToList();

            // The Guid match ignores case; a null Buildings collection also gives null here and
            // takes the fallback path.
            LcBuilding building = document.Buildings?
                .FirstOrDefault(item => string.Equals(item.Guid, buildingGuid, System.StringComparison.OrdinalIgnoreCase));

            if (building == null)
            {
                AddFallbackWarning(selection, buildingGuid, document.FilePath, "Cannot find the target building in the document. All top-level model elements will be scanned.");
                selection.Elements.AddRange(fallbackElements);
                return selection;
            }

            List<LcDrawing> drawings = GetBuildingDrawings(building);
            if (drawings.Count == 0)
            {
                AddFallbackWarning(selection, buildingGuid, document.FilePath, "Cannot find drawing frames for the target building. All top-level model elements will be scanned.");
                selection.Elements.AddRange(fallbackElements);
                return selection;
            }

            // An element is kept when any drawing contains it; DistinctBy on Id drops duplicates
            // and keeps the first occurrence.
            List<object> fallbackSelectedElements = document.ModelSpace.Elements
                .Where(element => element != null && !(element is LcDrawing))
                .Where(element => drawings.Any(drawing => IsInDrawing(element, drawing)))
                .DistinctBy(element => element.Id)
                .Cast<object>()
                .ToList();

            selection.Elements.AddRange(fallbackSelectedElements);
            // Unlike the fallback branches, an empty result here is not widened to all elements;
            // only a warning is added.
            if (selection.Elements.Count == 0)
            {
                selection.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Warning,
                    Code = "ElementBuildingNotResolved",
                    BuildingGuid = buildingGuid,
                    DocumentPath = document.FilePath,
                    Message = "No elements were found in the target building drawing frames."
                });
            }

            return selection;
        }

        /// <summary>
        /// Merges the building's own drawings with every level's drawing frames and skips nulls. It
        /// dedupes by Id so that a frame listed in both places is tested only once.
        /// </summary>
        private static List<LcDrawing> GetBuildingDrawings(LcBuilding building)
        {
            var drawings = new List<LcDrawing>();

            if (building.Drawings != null)
            {
                drawings.AddRange(building.Drawings.Where(drawing => drawing != null));
            }

            if (building.Levels != null)
            {
                drawings.AddRange(building.Levels
                    .Where(level => level?.DrawingFrames != null)
                    .SelectMany(level => level.DrawingFrames)
                    .Where(drawing => drawing != null));
            }

            return drawings
                .DistinctBy(drawing => drawing.Id)
                .ToList();
        }

        /// <summary>
        /// Any exception from the containment test counts as not contained, so one faulty drawing
        /// cannot abort the selection.
        /// </summary>
        private static bool IsInDrawing(LcElement element, LcDrawing drawing)
        {
            try
            {
                return drawing.IsInDrawing(element);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both fallback branches share the ElementBuildingNotResolved code, which the empty-result
        /// warning also uses.
        /// </summary>
        private static void AddFallbackWarning(
            MeasureBuildingElementSelection selection,
            string buildingGuid,
            string documentPath,
            string message)
        {
            selection.Diagnostics.Add(new MeasureDiagnostic
            {
                Severity = MeasureSeverity.Warning,
                Code = "ElementBuildingNotResolved",
                BuildingGuid = buildingGuid,
                DocumentPath = documentPath,
                Message = message
            });
        }
    }
}
