/*
 * Lists the model files registered under one project building. For each file it reports the
 * absolute path, whether the file exists on disk and whether an open document runtime already
 * holds it. Relative model paths resolve against the project root, and matching and deduplication
 * use the full path, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    /// <summary>
    /// One resolved model entry; OpenDocument is null whenever OpenRuntime is null, that is, when
    /// the file is not open.
    /// </summary>
    public sealed class MeasureBuildingModelFile
    {
        public string Major { get; set; } = string.Empty;

        public string RelativePath { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;

        public bool Exists { get; set; }

        public bool IsOpen { get; set; }

        public DocumentRuntime OpenRuntime { get; set; }

        public AlbeDor.Core.LcDocument OpenDocument => OpenRuntime?.Document;
    }

    public sealed class MeasureBuildingModelFileProvider : IMeasureBuildingModelFileProvider
    {
        /// <summary>
        /// Returns an empty list for missing input or for an unknown, deleted or model-less
        /// building; it never returns null.
        /// </summary>
        public IReadOnlyList<MeasureBuildingModelFile> GetModelFiles(Project project, string buildingGuid)
        {
            if (project?.Buildings == null || string.IsNullOrWhiteSpace(buildingGuid))
            {
                return Array.Empty<MeasureBuildingModelFile>();
            }

            var files = new List<MeasureBuildingModelFile>();
            var building = project.Buildings
                .FirstOrDefault(item => !item.IsDelete && string.Equals(item.Guid, buildingGuid, StringComparison.OrdinalIgnoreCase));
            if (building?.Models == null)
            {
                return files;
            }

            foreach (var model in building.Models)
            {
                // Entries with blank paths are dropped silently, without a diagnostic.
                var relativePath = model.Path?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    continue;
                }

                // Path.Combine returns the second path unchanged when it is rooted, so absolute
                // model paths bypass the project root.
                string fullPath = Path.GetFullPath(Path.Combine(project.RootFoderPath, relativePath));
                DocumentRuntime runtime = FindOpenRuntime(fullPath);
                files.Add(new MeasureBuildingModelFile
                {
                    Major = model.Major ?? string.Empty,
                    RelativePath = relativePath,
                    FullPath = fullPath,
                    Exists = File.Exists(fullPath),
                    IsOpen = runtime != null,
                    OpenRuntime = runtime
                });
            }

            // When two models point at the same file, even with different casing, only the first
            // entry and its Major are kept.
            return files
                .GroupBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Searches DocumentManager.DocumentRts for a document whose normalized path equals
        /// fullPath, ignoring case; if normalizing throws, the raw path is compared instead.
        /// </summary>
        private static DocumentRuntime FindOpenRuntime(string fullPath)
        {
            return DocumentManager.DocumentRts.FirstOrDefault(runtime =>
            {
                string runtimePath = runtime.Document?.FilePath;
                if (string.IsNullOrWhiteSpace(runtimePath))
                {
                    return false;
                }

                try
                {
                    return string.Equals(Path.GetFullPath(runtimePath), fullPath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return string.Equals(runtimePath, fullPath, StringComparison.OrdinalIgnoreCase);
                }
            });
        }
    }
}
