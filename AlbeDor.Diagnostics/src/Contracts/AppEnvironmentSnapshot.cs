/*
 * A data contract for the host environment. The OS version, machine name, user name, process
 * architecture and framework description are captured from the running process when the object is
 * constructed. The account, window and document fields start as null. The Wer fields hold the
 * Windows Error Reporting local-dump settings copied in from a WER check.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class AppEnvironmentSnapshot
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string OsVersion { get; set; } = Environment.OSVersion.VersionString;

    public string MachineName { get; set; } = Environment.MachineName;

    public string UserName { get; set; } = Environment.UserName;

    public string? AccountId { get; set; }

    public string? AccountName { get; set; }

    public string? UserId { get; set; }

    public string? DisplayUserName { get; set; }

    public string? Site { get; set; }

    public string ProcessArchitecture { get; set; } = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

    public string FrameworkDescription { get; set; } = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

    public string? MainWindowMode { get; set; }

    public string? CurrentDocumentPath { get; set; }

    public bool WerLocalDumpsEnabled { get; set; }

    public string? WerDumpFolder { get; set; }

    public int? WerDumpType { get; set; }

    public int? WerDumpCount { get; set; }

    public string? WerTargetExeName { get; set; }

    public DateTime? WerStatusCheckedAtUtc { get; set; }

    /// <summary>
    /// Defaults to false until a caller sets it.
    /// </summary>
    public bool WerRepairRecommended { get; set; }
}
