/*
 * Data contract for a request to apply an update, serialized with the camelCase names and fixed
 * order given; every member is required, so input missing any of them fails to deserialize.
 */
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
        /// The process id and its start time in UTC ticks together identify one client process,
        /// since an id alone can be reused once a process exits.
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
        /// Holds restart-on-success unless the sender sets another value.
        /// </summary>
        [DataMember(Name = "restartPolicy", Order = 10, IsRequired = true)]
        public string RestartPolicy { get; set; } = "restart-on-success";
    }
}
