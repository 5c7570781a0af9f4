/*
 * Supplies the shared vocabulary for measure diagnostics: string codes that name each problem,
 * plus enums for property patch modes and severity levels. The file holds only constants and enum
 * values, with no logic.
 */
namespace AlbeDor.Runtime.ModelParameterMeasures
{
    /// <summary>
    /// Each value comes from nameof, so it equals the constant's own name; for example,
    /// ModuleDuplicated holds "ModuleDuplicated". Renaming a constant therefore changes the string
    /// it carries, and because const values are copied into callers at compile time, other
    /// assemblies see the rename only after they are recompiled.
    /// </summary>
    public static class MeasureDiagnosticCode
    {
        public const string MeasureConfigMissing = nameof(MeasureConfigMissing);
        public const string ModuleDuplicated = nameof(ModuleDuplicated);
        public const string ModuleKeyMissing = nameof(ModuleKeyMissing);
        public const string ModuleKeyMismatch = nameof(ModuleKeyMismatch);
        public const string ProjectBuildingMissing = nameof(ProjectBuildingMissing);
        public const string BuildingBindingMissing = nameof(BuildingBindingMissing);
        public const string BuildingBindingDuplicated = nameof(BuildingBindingDuplicated);
        public const string MeasureMissing = nameof(MeasureMissing);
        public const string MeasureIdDuplicated = nameof(MeasureIdDuplicated);
        public const string SectionMissing = nameof(SectionMissing);
        public const string SectionDataInvalid = nameof(SectionDataInvalid);
        public const string ElementContextInvalid = nameof(ElementContextInvalid);
        public const string ModuleExecutionFailed = nameof(ModuleExecutionFailed);

        public const string PropertyPatchInvalid = nameof(PropertyPatchInvalid);
        public const string PropertyPatchPropertyMissing = nameof(PropertyPatchPropertyMissing);
        public const string PropertyPatchValueInvalid = nameof(PropertyPatchValueInvalid);
        public const string PropertyPatchApplyFailed = nameof(PropertyPatchApplyFailed);

        public const string ElementBuildingNotResolved = nameof(ElementBuildingNotResolved);
        public const string ElementBuildingAmbiguous = nameof(ElementBuildingAmbiguous);
        public const string ElementProjectNotResolved = nameof(ElementProjectNotResolved);

        public const string ProjectNotResolved = nameof(ProjectNotResolved);

        public const string ModuleMissing = nameof(ModuleMissing);
        public const string ModelFileMissing = nameof(ModelFileMissing);
        public const string ModelFileSkipped = nameof(ModelFileSkipped);
        public const string DocumentLoadFailed = nameof(DocumentLoadFailed);

        public const string DocumentSaveFailed = nameof(DocumentSaveFailed);
        public const string ProjectSaveFailed = nameof(ProjectSaveFailed);
    }


    /// <summary>
    /// With no explicit values, members number from zero in declaration order. FillEmpty is 0 and
    /// so is default(MeasurePropertyPatchMode), and reordering members changes their numbers.
    /// </summary>
    public enum MeasurePropertyPatchMode
    {
        FillEmpty,
        Overwrite,
        SetIfValid,
        MergeList,
    }

    /// <summary>
    /// Declaration order gives Info 0, Warning 1 and Error 2, so numeric comparison ranks Error
    /// highest and default(MeasureSeverity) is Info.
    /// </summary>
    public enum MeasureSeverity
    {
        Info,
        Warning,
        Error,
    }
}
