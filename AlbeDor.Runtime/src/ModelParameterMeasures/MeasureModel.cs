using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    /// <summary>
    /// The measures of one project (Project.ModelParameterMeasures): the measures, which measure
    /// each building uses, and the measure of buildings with no binding.
    /// </summary>
    public class ProjectModelParameterMeasureConfig
    {
        public string DefaultMeasureId { get; set; }

        public List<ModelParameterMeasure> Measures { get; set; } = new();

        public List<BuildingMeasureBinding> BuildingBindings { get; set; } = new();
    }

    public class BuildingMeasureBinding
    {
        public string BuildingGuid { get; set; }

        public string MeasureId { get; set; }
    }

    /// <summary>
    /// One set of model parameter measures: a configuration section per module, under the
    /// module's key.
    /// </summary>
    public class ModelParameterMeasure
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public MeasureSource Source { get; set; }

        public Dictionary<string, MeasureSection> Sections { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where a measure was imported from.
    /// </summary>
    public class MeasureSource
    {
        public string CompanyMeasureId { get; set; }

        public string CompanyMeasureVersion { get; set; }

        public DateTimeOffset? ImportedAt { get; set; }
    }

    /// <summary>
    /// One module's configuration inside a measure; Data is laid out as the module's SchemaVersion
    /// expects.
    /// </summary>
    public class MeasureSection
    {
        public string ModuleKey { get; set; }

        public int SchemaVersion { get; set; }

        public JsonObject Data { get; set; } = new();
    }

    /// <summary>
    /// One property value a module wants written to an element.
    /// </summary>
    public class MeasurePropertyPatch
    {
        public string ModuleKey { get; set; }

        public string PropertyKey { get; set; }

        public object Value { get; set; }

        public MeasurePropertyPatchMode Mode { get; set; }
    }

    /// <summary>
    /// A model document of one building of a project.
    /// </summary>
    public class MeasureDocumentContext
    {
        public MeasureDocumentContext(Project project, string buildingGuid)
        {
            Project = project;
            BuildingGuid = buildingGuid;
        }

        public Project Project { get; }

        public string BuildingGuid { get; }

        public LcDocument Document { get; set; }

        public string DocumentPath { get; set; }
    }

    /// <summary>
    /// One element of a building's model document, as the modules see it.
    /// </summary>
    public class MeasureElementContext : MeasureDocumentContext
    {
        public MeasureElementContext(Project project, string buildingGuid, object element)
            : base(project, buildingGuid)
        {
            Element = element;
        }

        public object Element { get; }
    }
}
