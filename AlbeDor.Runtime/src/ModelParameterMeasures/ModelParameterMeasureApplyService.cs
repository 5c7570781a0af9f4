/*
 * Runs one measure module over every model file of one building and gathers the outcome into a
 * MeasureApplyResult that holds one MeasureApplyFileResult per file visited. ApplyModuleToBuilding
 * checks the request, resolves the measure and section through the measure service, and asks the
 * file provider for the building's files. ApplyToFile then resolves each file's document, selects
 * its elements, has the orchestrator collect patches for each element, and hands copies of those
 * patches to the patch applier. DryRun sends them to Preview instead of Apply. ResolveDocument and
 * SaveDocument are virtual so subclasses can replace how documents are obtained and written.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    /// <summary>
    /// Applies one measure module to every model file of a building: it validates the request,
    /// resolves the measure and section, then patches matching elements file by file.
    /// </summary>
    public class ModelParameterMeasureApplyService : IModelParameterMeasureApplyService
    {
        /// <summary>
        /// Built in the constructor from the injected store and registry. It is used only to
        /// resolve the building's measure and the module's section.
        /// </summary>
        private readonly IModelParameterMeasureService measureService;
        /// <summary>
        /// Produces the patches for each selected element. It is built over the same measure
        /// service, registry and applier held by this class.
        /// </summary>
        private readonly IModelParameterMeasureOrchestrator orchestrator;
        private readonly IMeasureModuleRegistry moduleRegistry;
        /// <summary>
        /// The orchestrator receives this same applier instance, so patch collection and patch
        /// writing share one applier.
        /// </summary>
        private readonly IMeasurePropertyPatchApplier patchApplier;
        private readonly IMeasureBuildingModelFileProvider modelFileProvider;
        private readonly IMeasureBuildingElementSelector elementSelector;

        /// <summary>
        /// Uses the static module registry and creates a new ProjectMeasureStore for each service
        /// instance.
        /// </summary>
        public ModelParameterMeasureApplyService()
            : this(
                ModelParameterMeasureModules.Registry,
                new ProjectMeasureStore(),
                new MeasurePropertyPatchApplier(),
                new MeasureBuildingModelFileProvider(),
                new MeasureBuildingElementSelector())
        {
        }

        /// <summary>
        /// All five dependencies are checked before any field is assigned.
        /// </summary>
        public ModelParameterMeasureApplyService(
            IMeasureModuleRegistry moduleRegistry,
            IProjectMeasureStore store,
            IMeasurePropertyPatchApplier patchApplier,
            IMeasureBuildingModelFileProvider modelFileProvider,
            IMeasureBuildingElementSelector elementSelector)
        {
            FrameworkCompatibility.ThrowIfNull(moduleRegistry, nameof(moduleRegistry));
            FrameworkCompatibility.ThrowIfNull(store, nameof(store));
            FrameworkCompatibility.ThrowIfNull(patchApplier, nameof(patchApplier));
            FrameworkCompatibility.ThrowIfNull(modelFileProvider, nameof(modelFileProvider));
            FrameworkCompatibility.ThrowIfNull(elementSelector, nameof(elementSelector));
            this.moduleRegistry = moduleRegistry;
            this.patchApplier = patchApplier;
            this.modelFileProvider = modelFileProvider;
            this.elementSelector = elementSelector;
            // The measure service and orchestrator are built here from the injected store,
            // registry and applier; they are not injected themselves.
            measureService = new ModelParameterMeasureService(store, moduleRegistry);
            // Receives the measureService built on the line above, so both work from the same
            // store.
            orchestrator = new ModelParameterMeasureOrchestrator(measureService, moduleRegistry, patchApplier);
        }

        /// <summary>
        /// Each early return hands back the partly filled result, so callers read Diagnostics
        /// rather than catch errors for bad input or unresolved measures.
        /// </summary>
        public MeasureApplyResult ApplyModuleToBuilding(
            Project project,
            string buildingGuid,
            string moduleKey,
            MeasureApplyOptions options = null)
        {
            // A null options argument falls back to a default MeasureApplyOptions instance.
            var resolvedOptions = options ?? new MeasureApplyOptions();
            // Later steps use these trimmed values, not the raw arguments. For example, a building
            // GUID of " B1 " is handled as "B1" from here on.
            var result = new MeasureApplyResult
            {
                BuildingGuid = buildingGuid?.Trim() ?? string.Empty,
                ModuleKey = moduleKey?.Trim() ?? string.Empty,
                DryRun = resolvedOptions.DryRun
            };

            // Validation sees the trimmed values, so a key made only of spaces fails as blank.
            if (!ValidateRequest(project, result.BuildingGuid, result.ModuleKey, result))
            {
                return result;
            }

            var measureResult = measureService.ResolveMeasure(project, result.BuildingGuid);
            // Diagnostics are copied even when resolution succeeds, so warnings reach the caller.
            result.Diagnostics.AddRange(measureResult.Diagnostics);
            // A successful result with a null Value also stops here. The measure's Id is read
            // later for the ModelFileMissing diagnostic.
            if (!measureResult.Success || measureResult.Value == null)
            {
                return result;
            }

            // Only the Success flag of the section result is used here; its value is not read.
            var sectionResult = measureService.ResolveSection(project, result.BuildingGuid, result.ModuleKey);
            result.Diagnostics.AddRange(sectionResult.Diagnostics);
            if (!sectionResult.Success)
            {
                return result;
            }

            // FileCount is set before any file is processed, so it shows all files even if
            // StopOnFirstFileFailure ends the loop early.
            var modelFiles = modelFileProvider.GetModelFiles(project, result.BuildingGuid);
            result.FileCount = modelFiles.Count;
            // No model files counts as a warning, not an error, and Files stays empty.
            if (modelFiles.Count == 0)
            {
                result.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Warning,
                    Code = "ModelFileMissing",
                    BuildingGuid = result.BuildingGuid,
                    ModuleKey = result.ModuleKey,
                    MeasureId = measureResult.Value.Id,
                    Message = $"Building {result.BuildingGuid} has no model files."
                });
                return result;
            }

            foreach (var modelFile in modelFiles)
            {
                // The trimmed building GUID and module key are passed down, so every file
                // diagnostic carries the normalized values.
                var fileResult = ApplyToFile(project, modelFile, result.BuildingGuid, result.ModuleKey, resolvedOptions);
                result.Files.Add(fileResult);
                // The failed file is added to Files before the loop stops, so it still appears in
                // the result.
                if (resolvedOptions.StopOnFirstFileFailure && !fileResult.Success)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure adds a single diagnostic and returns
        /// false.
        /// </summary>
        private bool ValidateRequest(Project project, string buildingGuid, string moduleKey, MeasureApplyResult result)
        {
            if (project == null)
            {
                result.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ProjectNotResolved",
                    ModuleKey = moduleKey,
                    BuildingGuid = buildingGuid,
                    Message = "Project is required."
                });
                return false;
            }

            if (string.IsNullOrWhiteSpace(buildingGuid))
            {
                // MeasureDiagnostic.Error is used here, so this diagnostic does not set the
                // building GUID or module key that the other checks set.
                result.Diagnostics.Add(MeasureDiagnostic.Error(
                    "ProjectBuildingMissing",
                    "BuildingGuid is required."));
                return false;
            }

            // The blank check short-circuits, so TryGet is called only with a real key. After this
            // block returns, module is assigned for the type test below.
            if (string.IsNullOrWhiteSpace(moduleKey)
                || !moduleRegistry.TryGet(moduleKey, out var module))
            {
                result.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ModuleMissing",
                    ModuleKey = moduleKey,
                    BuildingGuid = buildingGuid,
                    Message = $"Module {moduleKey} is not registered."
                });
                return false;
            }

            // Only modules that implement IMeasureElementPolicy can pick elements for batch apply.
            // Others are rejected with the same ModuleMissing code.
            if (module is not IMeasureElementPolicy)
            {
                result.Diagnostics.Add(new MeasureDiagnostic
                {
                    Severity = MeasureSeverity.Error,
                    Code = "ModuleMissing",
                    ModuleKey = moduleKey,
                    BuildingGuid = buildingGuid,
                    Message = $"Module {moduleKey} does not support element batch apply."
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works on one model file. Any failure before element selection returns early with its
        /// diagnostics, and the counters then stay at their initial values.
        /// </summary>
        private MeasureApplyFileResult ApplyToFile(
            Project project,
            MeasureBuildingModelFile modelFile,
            string buildingGuid,
            string moduleKey,
            MeasureApplyOptions options)
        {
            // WasAlreadyOpen is taken from the file entry before ResolveDocument runs, so it
            // reflects the state before this call may load the document.
            var fileResult = new MeasureApplyFileResult
            {
                DocumentPath = modelFile.FullPath,
                Major = modelFile.Major,
                WasAlreadyOpen = modelFile.IsOpen
            };

            // A missing file stops here, before any load is tried.
            if (!modelFile.Exists)
            {
                fileResult.Diagnostics.Add(CreateFileDiagnostic(
                    MeasureSeverity.Error,
                    "ModelFileMissing",
                    buildingGuid,
                    moduleKey,
                    modelFile.FullPath,
                    "Model file does not exist: " + modelFile.FullPath));
                return fileResult;
            }

            var document = ResolveDocument(modelFile, options, fileResult);
            if (document == null)
            {
                return fileResult;
            }

            // MajorName is set on the document even in a dry run, before any elements are
            // selected.
            document.MajorName = modelFile.Major;

            // Building data is reloaded from JSON only when writing, so a preview leaves the
            // document's building state as it is.
            if (!options.DryRun)
            {
                // This runs before element selection, so in a write run the selector sees the
                // reloaded building data.
                SolutionManager.ActiveSolution.ReadBuildingsFromJson(document, project);
            }

            var selection = elementSelector.Select(project, buildingGuid, document);
            fileResult.Diagnostics.AddRange(selection.Diagnostics);
            if (!selection.Success)
            {
                return fileResult;
            }

            // This count covers every selected element, including those that later yield no
            // patches.
            fileResult.ScannedElementCount = selection.Elements.Count;
            var appliedChanges = false;

            // Each element gets its own context. An element whose patch collection fails is
            // skipped, and the rest of the file still runs.
            foreach (var element in selection.Elements)
            {
                // The context carries the document and its FilePath, so module policies can read
                // document-level data for this element.
                var context = new MeasureElementContext(project, buildingGuid, element)
                {
                    Document = document,
                    DocumentPath = document.FilePath
                };
                // A failed collection keeps its diagnostics but skips only this element.
                var patchResult = orchestrator.CollectElementPatches(context, moduleKey);
                fileResult.Diagnostics.AddRange(patchResult.Diagnostics);
                if (!patchResult.Success)
                {
                    continue;
                }

                // Patches are copied before applying, because the applier trims PropertyKey on the
                // objects it receives and a forced Overwrite must not alter the orchestrator's
                // originals.
                var patches = PreparePatches(patchResult.Patches, options.ForceOverwritePatchMode);
                // An element with no patches after null filtering is not counted as matched.
                if (patches.Count == 0)
                {
                    continue;
                }

                // Counts elements that had at least one patch, whether or not any value actually
                // changed.
                fileResult.MatchedElementCount++;
                // Both branches run the same checks, so a dry run reports the same counts a real
                // run would, without writing.
                var applyResult = options.DryRun
                    ? patchApplier.Preview(element, patches)
                    : patchApplier.Apply(element, patches);
                fileResult.Diagnostics.AddRange(applyResult.Diagnostics);
                // Counts add up across elements. For example, element A with 2 applied and 1
                // skipped, then B with 0 applied and 3 skipped, gives ChangedPropertyCount 2 and
                // SkippedPatchCount 4.
                fileResult.ChangedPropertyCount += applyResult.AppliedPatches.Count;
                fileResult.SkippedPatchCount += applyResult.SkippedPatches.Count;
                // In a dry run this also becomes true from previewed changes. The save check below
                // still excludes dry runs.
                appliedChanges |= applyResult.AppliedPatches.Count > 0;
            }

            // Saves only when at least one value really changed, and never in a dry run.
            if (!options.DryRun && appliedChanges && options.SaveChangedDocuments)
            {
                // SaveChangedDocuments must also be set, so a real run can change elements in
                // memory yet leave the file unsaved.
                SaveDocument(modelFile, document, fileResult);
            }

            return fileResult;
        }

        /// <summary>
        /// An already open document is reused. Otherwise the file is loaded only when
        /// IncludeUnopenedDocuments is set; a load failure or a null result becomes an error
        /// diagnostic and null.
        /// </summary>
        protected virtual LcDocument ResolveDocument(
            MeasureBuildingModelFile modelFile,
            MeasureApplyOptions options,
            MeasureApplyFileResult fileResult)
        {
            // This check comes before IncludeUnopenedDocuments, so an open document is used
            // whatever that option says.
            if (modelFile.OpenRuntime?.Document != null)
            {
                return modelFile.OpenRuntime.Document;
            }

            if (!options.IncludeUnopenedDocuments)
            {
                // File-level diagnostics from this method leave BuildingGuid and ModuleKey empty,
                // because those values are not passed in.
                fileResult.Diagnostics.Add(CreateFileDiagnostic(
                    MeasureSeverity.Warning,
                    "ModelFileSkipped",
                    string.Empty,
                    string.Empty,
                    modelFile.FullPath,
                    "The model file is not open and IncludeUnopenedDocuments is false."));
                return null;
            }

            try
            {
                // The document loaded here is returned to ApplyToFile. It is not tied to an open
                // runtime, which decides the save path later.
                var document = LoadManager.Load(modelFile.FullPath, asBlock: false, isShowDialogTip: false);
                if (document != null)
                {
                    return document;
                }

                fileResult.Diagnostics.Add(CreateFileDiagnostic(
                    MeasureSeverity.Error,
                    "DocumentLoadFailed",
                    string.Empty,
                    string.Empty,
                    modelFile.FullPath,
                    "LoadManager returned null for the model file."));
                return null;
            }
            catch (Exception ex)
            {
                fileResult.Diagnostics.Add(CreateFileDiagnostic(
                    MeasureSeverity.Error,
                    "DocumentLoadFailed",
                    string.Empty,
                    string.Empty,
                    modelFile.FullPath,
                    "Failed to load model file: " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Saved is set only after the chosen save call returns without an exception. A failure
        /// becomes a DocumentSaveFailed diagnostic and Saved is left as it was.
        /// </summary>
        protected virtual void SaveDocument(
            MeasureBuildingModelFile modelFile,
            LcDocument document,
            MeasureApplyFileResult fileResult)
        {
            try
            {
                // An open document is saved through its runtime. A document loaded here is written
                // straight to its path.
                if (modelFile.OpenRuntime?.Document != null)
                {
                    // The branch follows the same OpenRuntime test as ResolveDocument, so a
                    // document taken from a runtime is saved through that runtime.
                    DocumentManager.Save(modelFile.OpenRuntime);
                }
                else
                {
                    DocumentUtils.Save(document, modelFile.FullPath, false);
                }

                fileResult.Saved = true;
            }
            catch (Exception ex)
            {
                fileResult.Diagnostics.Add(CreateFileDiagnostic(
                    MeasureSeverity.Error,
                    "DocumentSaveFailed",
                    string.Empty,
                    string.Empty,
                    modelFile.FullPath,
                    "Failed to save model file: " + ex.Message));
            }
        }

        /// <summary>
        /// Null patches are dropped. Forcing replaces every mode, FillEmpty included, with
        /// Overwrite. Value is assigned by reference, so a mutable value object is shared with the
        /// original patch.
        /// </summary>
        private static List<MeasurePropertyPatch> PreparePatches(
            IEnumerable<MeasurePropertyPatch> patches,
            bool forceOverwrite)
        {
            return patches
                .Where(patch => patch != null)
                .Select(patch => new MeasurePropertyPatch
                {
                    ModuleKey = patch.ModuleKey,
                    PropertyKey = patch.PropertyKey,
                    Value = patch.Value,
                    Mode = forceOverwrite ? MeasurePropertyPatchMode.Overwrite : patch.Mode
                })
                .ToList();
        }

        /// <summary>
        /// The building GUID, module key and document path are passed in explicitly, so callers
        /// decide which of them to fill.
        /// </summary>
        private static MeasureDiagnostic CreateFileDiagnostic(
            MeasureSeverity severity,
            string code,
            string buildingGuid,
            string moduleKey,
            string documentPath,
            string message)
        {
            return new MeasureDiagnostic
            {
                Severity = severity,
                Code = code,
                BuildingGuid = buildingGuid,
                ModuleKey = moduleKey,
                DocumentPath = documentPath,
                Message = message
            };
        }
    }
}
