/*
 * Outcome of resolving a declared font name, with optional path and reason.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontResolution(string DeclaredName, FontResolutionStatus Status, string ResolvedPath = "", string Reason = "");
