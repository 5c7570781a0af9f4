namespace SoldaTor.Update.Contracts
{
    /// <summary>
    /// Version numbers, channel and source ids, and result strings shared by the updater
    /// components. All comparisons on them are ordinal, so case matters.
    /// </summary>
    public static class UpdateContractConstants
    {
        public const int ReleaseSchemaVersionV2 = 2;
        public const int InstallManifestSchemaVersion = 1;
        public const int ApplyRequestSchemaVersion = 1;
        public const int ApplyResultSchemaVersion = 1;
        public const int CacheMetadataSchemaVersion = 1;
        public const string StableChannel = "stable";
        public const string PreviewChannel = "preview";
        public const string UpdateHostSingleInstanceMutexName = @"Global\SoldaTor.UpdateHost.SingleInstance";
        public const int UpdateHostAlreadyRunningExitCode = 23;
        public const string MsiPackageKind = "msi";
        public const string CloudflareSourceId = "cloudflare";
        public const string OssSourceId = "oss";
        public const string DeltaV1PackageKind = "delta-v1";
        public const string RestartOnSuccess = "restart-on-success";
        public const string DoNotRestart = "do-not-restart";
        public const string OperationLockFileName = ".host.lock";
        public const string ResultSuccess = "success";
        public const string ResultRestartRequired = "restart-required";
        public const string ResultCancelled = "cancelled";
        public const string ResultFailed = "failed";
        public const string ResultPreconditionFailed = "precondition-failed";

        /// <summary>
        /// Throws FormatException for an operation id that is not a GUID. Any accepted GUID form
        /// maps to the same name through the "N" format.
        /// </summary>
        public static string BuildReadyEventName(string operationId)
        {
            var parsed = System.Guid.Parse(operationId);
            return @"Local\SoldaTor.UpdateHost." + parsed.ToString("N") + ".Ready";
        }

        public static bool IsSupportedChannel(string channel)
        {
            return string.Equals(channel, StableChannel, System.StringComparison.Ordinal) ||
                string.Equals(channel, PreviewChannel, System.StringComparison.Ordinal);
        }

        public static bool IsSupportedPackageSource(string sourceId)
        {
            return string.Equals(sourceId, CloudflareSourceId, System.StringComparison.Ordinal) ||
                string.Equals(sourceId, OssSourceId, System.StringComparison.Ordinal);
        }
    }
}
