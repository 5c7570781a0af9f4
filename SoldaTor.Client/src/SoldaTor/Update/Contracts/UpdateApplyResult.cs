/*
 * Data contract for the outcome of applying an update. No member is required, and members marked
 * EmitDefaultValue false are omitted from the output while null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts
{
    [DataContract]
    public sealed class UpdateApplyResult
    {
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = 1;

        [DataMember(Name = "operationId", Order = 2)]
        public string OperationId { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to failed, so a result that is built but never updated reports failure.
        /// </summary>
        [DataMember(Name = "state", Order = 3)]
        public string State { get; set; } = "failed";

        [DataMember(Name = "targetVersion", Order = 4, EmitDefaultValue = false)]
        public string TargetVersion { get; set; }

        [DataMember(Name = "msiExitCode", Order = 5, EmitDefaultValue = false)]
        public int? MsiExitCode { get; set; }

        [DataMember(Name = "restartRequired", Order = 6)]
        public bool RestartRequired { get; set; }

        [DataMember(Name = "message", Order = 7)]
        public string Message { get; set; } = string.Empty;

        [DataMember(Name = "completedAtUtc", Order = 8)]
        public string CompletedAtUtc { get; set; } = string.Empty;

        [DataMember(Name = "logPath", Order = 9, EmitDefaultValue = false)]
        public string LogPath { get; set; }

        [DataMember(Name = "packagePath", Order = 10, EmitDefaultValue = false)]
        public string PackagePath { get; set; }

        [DataMember(Name = "manifestPath", Order = 11, EmitDefaultValue = false)]
        public string ManifestPath { get; set; }

        /// <summary>
        /// DataContract deserialization skips initializers, so a payload without validationErrors
        /// leaves this null rather than empty; a missing state likewise yields null, not failed.
        /// </summary>
        [DataMember(Name = "validationErrors", Order = 12)]
        public List<string> ValidationErrors { get; set; } = new List<string>();
    }
}
