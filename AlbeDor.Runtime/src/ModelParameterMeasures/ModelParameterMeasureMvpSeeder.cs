/*
 * Adds a development default measure to a project's measure configuration and binds it to every
 * non-deleted building of the project. A static flag turns it on or off, and a per-instance
 * override can take its place. Seeding happens only for a non-null project, a non-blank building
 * GUID found among the project's live buildings, and a configuration that has no measures and no
 * bindings yet. The measure gets one section per registry module whose normalized default passes
 * validation, and every module's validation diagnostics are returned. The configuration from
 * GetOrCreate is changed in place, and nothing here saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class ModelParameterMeasureMvpSeeder
    {
        public const string MvpMeasureId = "mvp-model-parameter-measure";
        public const string MvpMeasureName = "MVP模型参数措施";

        // Flip this to false to disable the development seed completely.
        public static bool EnableMvpSeed = true;

        private readonly IProjectMeasureStore store;
        private readonly IMeasureModuleRegistry moduleRegistry;

        /// <summary>
        /// Uses a new ProjectMeasureStore and the shared module registry.
        /// </summary>
        public ModelParameterMeasureMvpSeeder()
            : this(new ProjectMeasureStore(), ModelParameterMeasureModules.Registry)
        {
        }

        public ModelParameterMeasureMvpSeeder(IProjectMeasureStore store, IMeasureModuleRegistry moduleRegistry)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(store, nameof(store));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(moduleRegistry, nameof(moduleRegistry));
            this.store = store;
            this.moduleRegistry = moduleRegistry;
        }

        /// <summary>
        /// When non-null, overrides <see cref="EnableMvpSeed"/> for this instance (e.g. tests).
        /// </summary>
        public bool? IsEnabledOverride { get; set; }

        /// <summary>
        /// An override of false disables seeding even while EnableMvpSeed is true.
        /// </summary>
        private bool IsEnabled => IsEnabledOverride ?? EnableMvpSeed;

        /// <summary>
        /// Returns an empty result when seeding is disabled or any precondition fails; diagnostics
        /// appear only once modules have been validated.
        /// </summary>
        public MeasureValidationResult SeedIfEnabled(Project project, string buildingGuid)
        {
            var result = new MeasureValidationResult();
            if (!IsEnabled)
            {
                return result;
            }

            Seed(project, buildingGuid, result);
            return result;
        }

        private void Seed(Project project, string buildingGuid, MeasureValidationResult result)
        {
            if (project == null)
            {
                return;
            }

            var normalizedBuildingGuid = buildingGuid?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedBuildingGuid))
            {
                return;
            }

            // Any existing measure or binding stops seeding, so it runs at most once per
            // configuration and never replaces existing data.
            var config = store.GetOrCreate(project);
            if (config.Measures.Count > 0 || config.BuildingBindings.Count > 0)
            {
                return;
            }

            // GUIDs are trimmed, blanks dropped and case-insensitive duplicates merged; a null
            // DocBuildings gives an empty list, so the check below always returns.
            var projectBuildingGuids = project.DocBuildings
                ?.Where(building => !building.IsDelete)
                .Select(building => building.Guid?.Trim())
                .Where(guid => !string.IsNullOrWhiteSpace(guid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // The requested building only gates seeding; bindings are created for every live
            // building, not just this one.
            if (!projectBuildingGuids.Any(guid =>
                string.Equals(guid, normalizedBuildingGuid, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var measure = new ModelParameterMeasure
            {
                Id = MvpMeasureId,
                Name = MvpMeasureName,
                Source = new MeasureSource
                {
                    CompanyMeasureId = "MVP",
                    CompanyMeasureVersion = "dev",
                    ImportedAt = DateTimeOffset.Now
                }
            };

            // A section that fails validation is left out but its diagnostics are still reported;
            // modules sharing a Key overwrite each other, the later one winning.
            foreach (var module in moduleRegistry.Modules)
            {
                var section = module.Normalize(module.CreateDefault());
                var sectionValidation = module.ValidateSection(section);
                result.Diagnostics.AddRange(sectionValidation.Diagnostics);
                if (sectionValidation.IsValid)
                {
                    measure.Sections[module.Key] = section;
                }
            }

            // If no module produced a valid section, the configuration stays untouched and the
            // result carries only the validation diagnostics.
            if (measure.Sections.Count == 0)
            {
                return;
            }

            // The seeded measure becomes the default, and every binding points at its id.
            config.DefaultMeasureId = MvpMeasureId;
            config.Measures.Add(measure);
            config.BuildingBindings.AddRange(projectBuildingGuids
                .Select(guid => new BuildingMeasureBinding
                {
                    BuildingGuid = guid,
                    MeasureId = MvpMeasureId
                }));
        }
    }
}
