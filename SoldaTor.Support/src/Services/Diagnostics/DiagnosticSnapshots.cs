/*
 * Builds a fresh DiagnosticSessionSnapshot for a context and, where allowed, copies the non-CAD
 * sections and tool identity from an earlier snapshot into it, leaving the CAD sections fresh.
 * Create reuses them only when the product id and the install root (compared case-insensitively)
 * match and every reused section ended Completed or Failed; otherwise it returns the fresh
 * snapshot as built. WithoutCad copies the non-CAD sections unconditionally and derives Canceled
 * and the start and finish times from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldaTor.Support.Models;
using OpsTools.Models;

namespace SoldaTor.Support.Services.Diagnostics
{
/// Replaces only the CAD branch after an explicit process rematch, preserving the first environment and libraries.
public static class DiagnosticSnapshots
{
/// <summary>Create adds a replaceable CAD region to a completed environment and libraries snapshot.</summary>
public static DiagnosticSessionSnapshot Create(
    DiagnosticContext context,
    DiagnosticSessionSnapshot previous = null)
{
DiagnosticSessionSnapshot session = new DiagnosticSessionSnapshot();
session.Context = context;
if ((previous == null) ||
    (previous.Context.ProductId != context.ProductId) ||
    !String.Equals(previous.Context.InstallRoot, context.InstallRoot, StringComparison.OrdinalIgnoreCase))
{
return session;
}
List<DiagnosticSection> retained = new List<DiagnosticSection>(
    previous.Sections.Where(section => !DiagnosticSections.IsCad(section.Id)));
// The count comes from the fresh snapshot's own section list, so the previous snapshot must have
// exactly as many non-CAD sections. A count mismatch, or any reused section in a state other than
// Completed or Failed, discards reuse.
int expectedRetainedCount = System.Linq.Enumerable.Count(session.Sections, section => !DiagnosticSections.IsCad(section.Id));
if ((retained.Count != expectedRetainedCount) ||
    retained.Any(section => section.State != CollectionState.Completed &&
                            section.State != CollectionState.Failed))
{
return session;
}
session.Context.RequiresFramework48 = previous.Context.RequiresFramework48;
// Sections are replaced by position, so the fresh snapshot's section order is kept. Single throws
// if a matching Id is missing from the retained list or appears there more than once.
for (int index = 0; index < session.Sections.Count; index++)
{
if (!DiagnosticSections.IsCad(session.Sections[index].Id))
{
session.Sections[index] = retained.Single(section => section.Id == session.Sections[index].Id);
}
}
// This takes the earliest non-empty start time by ordinal string order, which is chronological
// only when all timestamps share one sortable format. With no such time, the fresh snapshot's
// StartedAt stays.
session.StartedAt = retained
    .Select(section => section.StartedAt)
    .Where(text => text.Length > 0)
    .OrderBy(text => text, StringComparer.Ordinal)
    .FirstOrDefault() ?? session.StartedAt;
session.ToolVersion = previous.ToolVersion;
session.ToolPath = previous.ToolPath;
session.ToolArchitecture = previous.ToolArchitecture;
return session;
}
/// <summary>WithoutCad keeps a completed or partial basic session when its CAD stage is deliberately skipped.</summary>
public static DiagnosticSessionSnapshot WithoutCad(
    DiagnosticSessionSnapshot previous,
    DiagnosticContext basicContext)
{
DiagnosticSessionSnapshot session = new DiagnosticSessionSnapshot();
session.Context = basicContext;
session.ToolVersion = previous.ToolVersion;
session.ToolPath = previous.ToolPath;
session.ToolArchitecture = previous.ToolArchitecture;
session.Context.RequiresFramework48 = previous.Context.RequiresFramework48;
for (int index = 0; index < session.Sections.Count; index++)
{
if (!DiagnosticSections.IsCad(session.Sections[index].Id))
{
// Unlike Create, states are not checked here, and Single throws if the previous snapshot lacks a
// section Id or holds it twice.
session.Sections[index] = previous.Sections.Single(section => section.Id == session.Sections[index].Id);
}
}
List<DiagnosticSection> retained = session.Sections
    .Where(section => !DiagnosticSections.IsCad(section.Id))
    .ToList();
// If any copied section was canceled, the whole session is marked canceled.
session.Canceled = retained.Any(section => section.State == CollectionState.Canceled);
session.StartedAt = retained
    .Select(section => section.StartedAt)
    .Where(text => text.Length > 0)
    .OrderBy(text => text, StringComparer.Ordinal)
    .FirstOrDefault() ?? previous.StartedAt;
// This is the latest finish time by ordinal order. Empty strings are not filtered out, but they
// sort last, so "" is chosen only when every finish time is empty.
session.FinishedAt = session.Sections
    .Where(section => !DiagnosticSections.IsCad(section.Id))
    .Select(section => section.FinishedAt)
    .OrderByDescending(text => text, StringComparer.Ordinal)
    .FirstOrDefault() ?? "";
return session;
}
}
}
