using System.Runtime.Serialization;
using System.Security;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

/// <summary>
/// Failures a backup step reports as a failed step: file-system, access, path and damaged
/// metadata errors. Cancellation and anything else (programming or runtime faults) propagate.
/// </summary>
internal static class BackupFailures
{
    internal static bool IsExpected(Exception error) => error is
        IOException or UnauthorizedAccessException or SecurityException or InvalidDataException or
        NotSupportedException or ArgumentException or SerializationException or System.Text.Json.JsonException;
}
