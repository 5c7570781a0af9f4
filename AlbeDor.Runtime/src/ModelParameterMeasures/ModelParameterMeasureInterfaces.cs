/*
 * Declares the contracts of the model parameter measure feature. Modules, registered and looked up
 * by key, create a default MeasureSection, validate it and normalize it. A service resolves a
 * building's measure or one module's section, an orchestrator collects or applies property patches
 * for one element context, and a patch applier previews or applies patches on any object. A store
 * and a persistence service hold and save the per-project config. Building-level calls are keyed
 * by a Project plus a buildingGuid string, and module-level calls by a moduleKey string.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime.ModelParameterMeasures;

public interface IMeasureBuildingElementSelector
{
    MeasureBuildingElementSelection Select(Project project, string buildingGuid, LcDocument document);
}

public interface IMeasureBuildingModelFileProvider
{
    IReadOnlyList<MeasureBuildingModelFile> GetModelFiles(Project project, string buildingGuid);
}

public interface IMeasureElementContextResolver
{
    MeasureElementContextResolveResult Resolve(LcDocument document, LcElement element);
}

public interface IMeasureElementPolicy
{
    /// <summary>
    /// Matches and GetApplyPatches take the same context and section pair, one giving a yes or no
    /// and the other the patches for that pair.
    /// </summary>
    bool Matches(MeasureElementContext context, MeasureSection section);

    IReadOnlyCollection<MeasurePropertyPatch> GetApplyPatches(MeasureElementContext context, MeasureSection section);
}

public interface IMeasureModule
{
    string Key { get; }

    string Name { get; }

    int SchemaVersion { get; }

    MeasureSection CreateDefault();

    MeasureValidationResult ValidateSection(MeasureSection section);

    MeasureSection Normalize(MeasureSection section);
}

public interface IMeasureModuleRegistry
{
    IReadOnlyCollection<IMeasureModule> Modules { get; }

    /// <summary>
    /// Register reports its outcome as a MeasureValidationResult, and TryGet follows the Try
    /// pattern, with the bool telling whether module was found for the key.
    /// </summary>
    MeasureValidationResult Register(IMeasureModule module);

    bool TryGet(string moduleKey, out IMeasureModule module);

    void Clear();
}

public interface IMeasurePropertyPatchApplier
{
    /// <summary>
    /// Preview and Apply take the same arguments and return the same result type; target is typed
    /// object, so patches are not tied to one element class.
    /// </summary>
    MeasurePropertyPatchApplyResult Preview(object target, IEnumerable<MeasurePropertyPatch> patches);

    MeasurePropertyPatchApplyResult Apply(object target, IEnumerable<MeasurePropertyPatch> patches);
}

public interface IModelParameterMeasureApplyService
{
    /// <summary>
    /// options is nullable and defaults to null, so a call can pass only the project, building and
    /// module key.
    /// </summary>
    MeasureApplyResult ApplyModuleToBuilding(
        Project project,
        string buildingGuid,
        string moduleKey,
        MeasureApplyOptions? options = null);
}

public interface IModelParameterMeasureOrchestrator
{
    MeasureElementPatchResult CollectElementPatches(MeasureElementContext context);

    /// <summary>
    /// Each operation has an overload without moduleKey and one that names a single module.
    /// </summary>
    MeasureElementPatchResult CollectElementPatches(
        MeasureElementContext context,
        string moduleKey);

    MeasurePropertyPatchApplyResult ApplyElementPatches(MeasureElementContext context);

    MeasurePropertyPatchApplyResult ApplyElementPatches(
        MeasureElementContext context,
        string moduleKey);
}

public interface IModelParameterMeasureService
{
    MeasureResolveResult<ModelParameterMeasure> ResolveMeasure(Project project, string buildingGuid);

    MeasureResolveResult<MeasureSection> ResolveSection(Project project, string buildingGuid, string moduleKey);

    MeasureValidationResult EnsureDefaultSections(ModelParameterMeasure measure);

    MeasureValidationResult Validate(Project project);
}

public interface IProjectMeasurePersistenceService
{
    MeasureValidationResult Save(Project project);
}

public interface IProjectMeasureStore
{
    /// <summary>
    /// GetOrCreate returns a config even when the project has none yet, and Set replaces the
    /// project's config.
    /// </summary>
    ProjectModelParameterMeasureConfig GetOrCreate(Project project);

    void Set(Project project, ProjectModelParameterMeasureConfig config);
}
