/*
 * Turns collected Windows version evidence into a single finding with the code OsCompatibility.
 * The checks run in a fixed order: non-x64 architecture, then a known build below the minimum,
 * then incomplete data, else pass. For example, ARM64 is a Problem whatever the build, x64 with
 * build 19041 is a Problem, x64 with build 0 is Unknown, and x64 with build 19045 and no error
 * passes.
 */
using OpsTools.Models;

namespace SoldaTor.Support.Services.Diagnostics;

/// <summary>Classifies collected Windows evidence against the client support baseline.</summary>
public static class OperatingSystemCompatibility
{
    /// <summary>
    /// Inclusive lower bound: build 19042 itself passes.
    /// </summary>
    public const int MinimumBuild = 19042;
    private const string Requirement = "Windows 10 20H2（Build 19042）及以后版本的 x64 系统";

    public static DiagnosticFinding Evaluate(WindowsVersionEvidence evidence)
    {
        var finding = new DiagnosticFinding
        {
            Code = "OsCompatibility",
            Title = "操作系统版本与架构兼容性",
            TechnicalEvidence = $"Build={evidence.BuildNumber}; Architecture={evidence.Architecture}; {evidence.Error}"
        };

        // An empty architecture is treated as unread rather than wrong, so it falls through to the
        // build and completeness checks.
        if (evidence.Architecture.Length > 0 && !evidence.Architecture.Equals("x64", System.StringComparison.OrdinalIgnoreCase))
        {
            finding.Status = DiagnosticStatus.Problem;
            finding.Evidence = $"当前系统架构为 {evidence.Architecture}，不符合工具与产品的 x64 支持基线。";
            finding.Advice = $"请在 {Requirement}上使用。";
        }
        else if (evidence.BuildNumber is > 0 and < MinimumBuild)
        {
            finding.Status = DiagnosticStatus.Problem;
            finding.Evidence = $"当前 Windows Build 为 {evidence.BuildNumber}，低于支持基线 {MinimumBuild}。";
            finding.Advice = $"请升级至 {Requirement}。";
        }
        else if (evidence.Error.Length > 0 || evidence.BuildNumber is not > 0 || evidence.Architecture.Length == 0)
        {
            // Reached when the architecture is empty or x64 but an error exists, the build is zero
            // or negative, or the architecture is missing with a passing build.
            finding.Status = DiagnosticStatus.Unknown;
            finding.Evidence = "操作系统版本或架构读取未完成，尚不能确认是否满足支持基线。";
            finding.Advice = "重新检查；仍失败时将报告交给技术支持。";
        }
        else
        {
            // Advice stays at its default on a pass.
            finding.Status = DiagnosticStatus.Passed;
            finding.Evidence = $"满足操作系统支持基线（Build {evidence.BuildNumber}，x64）。";
        }

        return finding;
    }
}
