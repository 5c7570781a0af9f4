using AlbeDor.Compatibility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    /// <summary>
    /// The measure configuration lives on the project itself (Project.ModelParameterMeasures).
    /// </summary>
    public class ProjectMeasureStore : IProjectMeasureStore
    {
        public ProjectModelParameterMeasureConfig GetOrCreate(Project project)
        {
            return project.ModelParameterMeasures ??= new ProjectModelParameterMeasureConfig();
        }

        public void Set(Project project, ProjectModelParameterMeasureConfig config)
        {
            project.ModelParameterMeasures = config;
        }
    }

    /// <summary>
    /// The modules the program registers, by key (case-insensitive).
    /// </summary>
    public static class ModelParameterMeasureModules
    {
        public static IMeasureModuleRegistry Registry { get; } = new MeasureModuleRegistry();
    }

    public class MeasureModuleRegistry : IMeasureModuleRegistry
    {
        private readonly Dictionary<string, IMeasureModule> modules = new(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyCollection<IMeasureModule> Modules => modules.Values.ToList();

        public MeasureValidationResult Register(IMeasureModule module)
        {
            var result = new MeasureValidationResult();
            string key = module?.Key?.Trim();
            if (string.IsNullOrEmpty(key))
                result.Diagnostics.Add(MeasureDiagnostic.Error(MeasureDiagnosticCode.ModuleKeyMissing, "Module key is required."));
            else if (modules.ContainsKey(key))
                result.Diagnostics.Add(MeasureDiagnostic.Error(MeasureDiagnosticCode.ModuleDuplicated, $"Module {key} is already registered."));
            else
                modules.Add(key, module);
            return result;
        }

        public bool TryGet(string moduleKey, out IMeasureModule module)
        {
            module = null;
            return moduleKey != null && modules.TryGetValue(moduleKey.Trim(), out module);
        }

        public void Clear() => modules.Clear();
    }

    /// <summary>
    /// Finds the measure of a building (its binding, else the project's default measure) and a
    /// module's section in it, checked by the module.
    /// </summary>
    public class ModelParameterMeasureService : IModelParameterMeasureService
    {
        private readonly IProjectMeasureStore store;
        private readonly IMeasureModuleRegistry registry;

        public ModelParameterMeasureService(IProjectMeasureStore store, IMeasureModuleRegistry registry)
        {
            FrameworkCompatibility.ThrowIfNull(store, nameof(store));
            FrameworkCompatibility.ThrowIfNull(registry, nameof(registry));
            this.store = store;
            this.registry = registry;
        }

        public MeasureResolveResult<ModelParameterMeasure> ResolveMeasure(Project project, string buildingGuid)
        {
            var config = store.GetOrCreate(project);
            if (config.Measures.Count == 0)
                return MeasureResolveResult<ModelParameterMeasure>.Fail(Error(MeasureDiagnosticCode.MeasureConfigMissing, buildingGuid, null, "Project has no model parameter measures."));

            var measureIds = config.BuildingBindings
                .Where(b => string.Equals(b.BuildingGuid?.Trim(), buildingGuid?.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(b => b.MeasureId)
                .Distinct()
                .ToList();
            if (measureIds.Count > 1)
                return MeasureResolveResult<ModelParameterMeasure>.Fail(Error(MeasureDiagnosticCode.BuildingBindingDuplicated, buildingGuid, null, $"Building {buildingGuid} is bound to several measures."));
            string measureId = measureIds.Count == 1 ? measureIds[0] : config.DefaultMeasureId;
            if (string.IsNullOrWhiteSpace(measureId))
                return MeasureResolveResult<ModelParameterMeasure>.Fail(Error(MeasureDiagnosticCode.BuildingBindingMissing, buildingGuid, null, $"Building {buildingGuid} has no measure."));

            var measures = config.Measures.Where(m => m.Id == measureId).ToList();
            if (measures.Count == 0)
                return MeasureResolveResult<ModelParameterMeasure>.Fail(Error(MeasureDiagnosticCode.MeasureMissing, buildingGuid, measureId, $"Measure {measureId} does not exist."));
            if (measures.Count > 1)
                return MeasureResolveResult<ModelParameterMeasure>.Fail(Error(MeasureDiagnosticCode.MeasureIdDuplicated, buildingGuid, measureId, $"Measure id {measureId} is used more than once."));
            return MeasureResolveResult<ModelParameterMeasure>.Ok(measures[0]);
        }

        public MeasureResolveResult<MeasureSection> ResolveSection(Project project, string buildingGuid, string moduleKey)
        {
            var measureResult = ResolveMeasure(project, buildingGuid);
            if (!measureResult.Success)
                return MeasureResolveResult<MeasureSection>.Fail(measureResult.Diagnostics.ToArray());
            var measure = measureResult.Value;
            if (moduleKey == null || !measure.Sections.TryGetValue(moduleKey.Trim(), out var section) || section == null)
            {
                var missing = Error(MeasureDiagnosticCode.SectionMissing, buildingGuid, measure.Id, $"Measure {measure.Id} has no section for module {moduleKey}.");
                missing.ModuleKey = moduleKey ?? string.Empty;
                return MeasureResolveResult<MeasureSection>.Fail(missing);
            }
            var result = MeasureResolveResult<MeasureSection>.Ok(section);
            if (registry.TryGet(moduleKey, out var module))
                result.Diagnostics.AddRange(module.ValidateSection(section).Diagnostics);
            return result;
        }

        public MeasureValidationResult EnsureDefaultSections(ModelParameterMeasure measure)
        {
            var result = new MeasureValidationResult();
            foreach (var module in registry.Modules)
            {
                if (measure.Sections.ContainsKey(module.Key))
                    continue;
                var section = module.Normalize(module.CreateDefault());
                var validation = module.ValidateSection(section);
                result.Diagnostics.AddRange(validation.Diagnostics);
                if (validation.IsValid)
                    measure.Sections[module.Key] = section;
            }
            return result;
        }

        /// <summary>
        /// Checks that measure ids are unique, every binding names one existing measure, and every
        /// section is accepted by its module.
        /// </summary>
        public MeasureValidationResult Validate(Project project)
        {
            var result = new MeasureValidationResult();
            var config = store.GetOrCreate(project);
            foreach (var id in config.Measures.GroupBy(m => m.Id).Where(g => g.Count() > 1).Select(g => g.Key))
                result.Diagnostics.Add(Error(MeasureDiagnosticCode.MeasureIdDuplicated, null, id, $"Measure id {id} is used more than once."));
            foreach (var group in config.BuildingBindings.GroupBy(b => b.BuildingGuid?.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                if (group.Select(b => b.MeasureId).Distinct().Count() > 1)
                    result.Diagnostics.Add(Error(MeasureDiagnosticCode.BuildingBindingDuplicated, group.Key, null, $"Building {group.Key} is bound to several measures."));
                foreach (var binding in group.Where(b => !config.Measures.Any(m => m.Id == b.MeasureId)))
                    result.Diagnostics.Add(Error(MeasureDiagnosticCode.MeasureMissing, binding.BuildingGuid, binding.MeasureId, $"Measure {binding.MeasureId} does not exist."));
            }
            foreach (var measure in config.Measures)
            {
                foreach (var section in measure.Sections)
                {
                    if (!registry.TryGet(section.Key, out var module))
                        continue;
                    foreach (var diagnostic in module.ValidateSection(section.Value).Diagnostics)
                    {
                        diagnostic.MeasureId ??= measure.Id;
                        result.Diagnostics.Add(diagnostic);
                    }
                }
            }
            return result;
        }

        private static MeasureDiagnostic Error(string code, string buildingGuid, string measureId, string message)
        {
            return new MeasureDiagnostic
            {
                Severity = MeasureSeverity.Error,
                Code = code,
                BuildingGuid = buildingGuid,
                MeasureId = measureId,
                Message = message
            };
        }
    }

    /// <summary>
    /// Asks the modules that pick elements (IMeasureElementPolicy) for the patches of one element,
    /// each with its section of the building's measure, and applies them.
    /// </summary>
    public class ModelParameterMeasureOrchestrator : IModelParameterMeasureOrchestrator
    {
        private readonly IModelParameterMeasureService measureService;
        private readonly IMeasureModuleRegistry registry;
        private readonly IMeasurePropertyPatchApplier applier;

        public ModelParameterMeasureOrchestrator(IModelParameterMeasureService measureService, IMeasureModuleRegistry registry, IMeasurePropertyPatchApplier applier)
        {
            this.measureService = measureService;
            this.registry = registry;
            this.applier = applier;
        }

        public MeasureElementPatchResult CollectElementPatches(MeasureElementContext context)
        {
            var result = new MeasureElementPatchResult();
            if (!CheckContext(context, result.Diagnostics))
                return result;
            foreach (var module in registry.Modules.OfType<IMeasureElementPolicy>())
                Collect(context, (IMeasureModule)module, module, result);
            return result;
        }

        public MeasureElementPatchResult CollectElementPatches(MeasureElementContext context, string moduleKey)
        {
            var result = new MeasureElementPatchResult();
            if (!CheckContext(context, result.Diagnostics))
                return result;
            if (!registry.TryGet(moduleKey, out var module) || module is not IMeasureElementPolicy policy)
            {
                var missing = MeasureDiagnostic.Error(MeasureDiagnosticCode.ModuleMissing, $"Module {moduleKey} is not registered for elements.");
                missing.ModuleKey = moduleKey ?? string.Empty;
                result.Diagnostics.Add(missing);
                return result;
            }
            Collect(context, module, policy, result);
            return result;
        }

        public MeasurePropertyPatchApplyResult ApplyElementPatches(MeasureElementContext context)
        {
            return Apply(context, CollectElementPatches(context));
        }

        public MeasurePropertyPatchApplyResult ApplyElementPatches(MeasureElementContext context, string moduleKey)
        {
            return Apply(context, CollectElementPatches(context, moduleKey));
        }

        private MeasurePropertyPatchApplyResult Apply(MeasureElementContext context, MeasureElementPatchResult patches)
        {
            if (!patches.Success)
                return new MeasurePropertyPatchApplyResult { Diagnostics = patches.Diagnostics };
            var result = applier.Apply(context.Element, patches.Patches);
            result.Diagnostics.InsertRange(0, patches.Diagnostics);
            return result;
        }

        private void Collect(MeasureElementContext context, IMeasureModule module, IMeasureElementPolicy policy, MeasureElementPatchResult result)
        {
            var sectionResult = measureService.ResolveSection(context.Project, context.BuildingGuid, module.Key);
            result.Diagnostics.AddRange(sectionResult.Diagnostics);
            if (!sectionResult.Success)
                return;
            try
            {
                if (!policy.Matches(context, sectionResult.Value))
                    return;
                foreach (var patch in policy.GetApplyPatches(context, sectionResult.Value) ?? Array.Empty<MeasurePropertyPatch>())
                {
                    if (patch == null)
                        continue;
                    if (string.IsNullOrEmpty(patch.ModuleKey))
                        patch.ModuleKey = module.Key;
                    result.Patches.Add(patch);
                }
            }
            catch (Exception ex)
            {
                var failed = MeasureDiagnostic.Error(MeasureDiagnosticCode.ModuleExecutionFailed, $"Module {module.Key} failed: {ex.Message}");
                failed.ModuleKey = module.Key;
                failed.DocumentPath = context.DocumentPath;
                result.Diagnostics.Add(failed);
            }
        }

        private static bool CheckContext(MeasureElementContext context, List<MeasureDiagnostic> diagnostics)
        {
            if (context?.Element != null && context.Project != null)
                return true;
            diagnostics.Add(MeasureDiagnostic.Error(MeasureDiagnosticCode.ElementContextInvalid, "Project, building and element are required."));
            return false;
        }
    }
}
