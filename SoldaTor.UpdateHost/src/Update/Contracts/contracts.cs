/*
 * Request and result contracts for one update-apply operation. Every request member is required,
 * so a request file that leaves out any field, even one with a default here, throws during
 * deserialization. No result member is required. `State` starts as "failed", so a result that is
 * never filled in reads as a failure.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoldaTor.Update.Contracts
{
    [DataContract]
    public sealed class UpdateApplyRequest
    {
        [DataMember(Name = "schemaVersion", Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; } = 1;

        [DataMember(Name = "operationId", Order = 2, IsRequired = true)]
        public string OperationId { get; set; } = string.Empty;

        [DataMember(Name = "sourceVersion", Order = 3, IsRequired = true)]
        public string SourceVersion { get; set; } = string.Empty;

        [DataMember(Name = "releaseDescriptorPath", Order = 4, IsRequired = true)]
        public string ReleaseDescriptorPath { get; set; } = string.Empty;

        [DataMember(Name = "releaseDescriptorSha256", Order = 5, IsRequired = true)]
        public string ReleaseDescriptorSha256 { get; set; } = string.Empty;

        /// <summary>
        /// Comes with the start time in the next field, so the pair names one process run and not
        /// just a process id.
        /// </summary>
        [DataMember(Name = "clientProcessId", Order = 6, IsRequired = true)]
        public int ClientProcessId { get; set; }

        [DataMember(Name = "clientProcessStartTimeUtcTicks", Order = 7, IsRequired = true)]
        public long ClientProcessStartTimeUtcTicks { get; set; }

        [DataMember(Name = "clientExecutablePath", Order = 8, IsRequired = true)]
        public string ClientExecutablePath { get; set; } = string.Empty;

        [DataMember(Name = "readyEventName", Order = 9, IsRequired = true)]
        public string ReadyEventName { get; set; } = string.Empty;

        /// <summary>
        /// Only the default value appears here; the policy strings that are accepted are decided
        /// elsewhere.
        /// </summary>
        [DataMember(Name = "restartPolicy", Order = 10, IsRequired = true)]
        public string RestartPolicy { get; set; } = "restart-on-success";
    }

    [DataContract]
    public sealed class UpdateApplyResult
    {
        [DataMember(Name = "schemaVersion", Order = 1)]
        public int SchemaVersion { get; set; } = 1;

        [DataMember(Name = "operationId", Order = 2)]
        public string OperationId { get; set; } = string.Empty;

        [DataMember(Name = "state", Order = 3)]
        public string State { get; set; } = "failed";

        /// <summary>
        /// With EmitDefaultValue off, a null version is left out of the output instead of being
        /// written as null.
        /// </summary>
        [DataMember(Name = "targetVersion", Order = 4, EmitDefaultValue = false)]
        public string? TargetVersion { get; set; }

        /// <summary>
        /// Nullable so that "no installer run" (null, omitted) differs from an exit code of 0,
        /// which is not the default for int? and is still written.
        /// </summary>
        [DataMember(Name = "msiExitCode", Order = 5, EmitDefaultValue = false)]
        public int? MsiExitCode { get; set; }

        [DataMember(Name = "restartRequired", Order = 6)]
        public bool RestartRequired { get; set; }

        [DataMember(Name = "message", Order = 7)]
        public string Message { get; set; } = string.Empty;

        [DataMember(Name = "completedAtUtc", Order = 8)]
        public string CompletedAtUtc { get; set; } = string.Empty;

        [DataMember(Name = "logPath", Order = 9, EmitDefaultValue = false)]
        public string? LogPath { get; set; }

        [DataMember(Name = "packagePath", Order = 10, EmitDefaultValue = false)]
        public string? PackagePath { get; set; }

        [DataMember(Name = "manifestPath", Order = 11, EmitDefaultValue = false)]
        public string? ManifestPath { get; set; }

        /// <summary>
        /// Always written; a result with no errors holds an empty list and serializes as an empty
        /// array.
        /// </summary>
        [DataMember(Name = "validationErrors", Order = 12)]
        public List<string> ValidationErrors { get; set; } = new List<string>();
    }
}
