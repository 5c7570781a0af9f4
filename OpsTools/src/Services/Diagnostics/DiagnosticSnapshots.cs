/*
 * Builds new session snapshots that carry over the non-CAD sections of an earlier snapshot, so
 * that only CAD sections need to be collected again. Each method starts from a fresh
 * `DiagnosticSessionSnapshot` and replaces its non-CAD entries in place, matching sections by
 * `Id`. The times and tool fields are then taken from the carried-over data.
 */
using System;
using System.Linq;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

public static class DiagnosticSnapshots
{
    public static DiagnosticSessionSnapshot Create(DiagnosticContext context, DiagnosticSessionSnapshot? previous = null)
    {
        var snapshot = new DiagnosticSessionSnapshot { Context = context };
        // Reuse requires the same product id and the same install root, with the root compared
        // ignoring case; any other case returns a blank snapshot.
        if (previous is null || previous.Context.ProductId != context.ProductId ||
            !string.Equals(previous.Context.InstallRoot, context.InstallRoot, StringComparison.OrdinalIgnoreCase))
        {
            return snapshot;
        }

        var retained = previous.Sections.Where(s => !DiagnosticSections.IsCad(s.Id)).ToList();
        var nonCadCount = snapshot.Sections.Count(s => !DiagnosticSections.IsCad(s.Id));
        // Sections are carried over only when every non-CAD section is present and ended as
        // Completed or Failed; for example, a previous section left Canceled forces a blank
        // snapshot.
        if (retained.Count != nonCadCount || retained.Any(s => s.State is not CollectionState.Completed and not CollectionState.Failed))
        {
            return snapshot;
        }

        for (var i = 0; i < snapshot.Sections.Count; i++)
        {
            if (!DiagnosticSections.IsCad(snapshot.Sections[i].Id))
            {
                snapshot.Sections[i] = retained.Single(s => s.Id == snapshot.Sections[i].Id);
            }
        }

        // The earliest start is chosen by ordinal string order among non-empty values, and when
        // none exist the fresh snapshot's default start time is kept.
        snapshot.StartedAt = retained.Select(s => s.StartedAt).Where(t => t.Length > 0).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault() ?? snapshot.StartedAt;
        snapshot.ToolVersion = previous.ToolVersion;
        snapshot.ToolPath = previous.ToolPath;
        snapshot.ToolArchitecture = previous.ToolArchitecture;
        return snapshot;
    }

    /// <summary>
    /// Unlike `Create`, this copies the non-CAD sections whatever their state, and `Single` throws
    /// when `previous` lacks a matching section id.
    /// </summary>
    public static DiagnosticSessionSnapshot WithoutCad(DiagnosticSessionSnapshot previous, DiagnosticContext basicContext)
    {
        var snapshot = new DiagnosticSessionSnapshot
        {
            Context = basicContext,
            ToolVersion = previous.ToolVersion,
            ToolPath = previous.ToolPath,
            ToolArchitecture = previous.ToolArchitecture
        };
        for (var i = 0; i < snapshot.Sections.Count; i++)
        {
            if (!DiagnosticSections.IsCad(snapshot.Sections[i].Id))
            {
                snapshot.Sections[i] = previous.Sections.Single(s => s.Id == snapshot.Sections[i].Id);
            }
        }

        var retained = snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id)).ToList();
        snapshot.Canceled = retained.Any(s => s.State == CollectionState.Canceled);
        snapshot.StartedAt = retained.Select(s => s.StartedAt).Where(t => t.Length > 0).OrderBy(t => t, StringComparer.Ordinal).FirstOrDefault() ?? previous.StartedAt;
        // Empty strings sort first under ordinal order, so descending order picks any non-empty
        // finish time over an empty one; with no sections the result falls back to "".
        snapshot.FinishedAt = retained.Select(s => s.FinishedAt).OrderByDescending(t => t, StringComparer.Ordinal).FirstOrDefault() ?? "";
        return snapshot;
    }
}
