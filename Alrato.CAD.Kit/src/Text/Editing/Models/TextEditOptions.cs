/*
 * Immutable edit request: an operation plus three strings, each defaulting to empty.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public sealed record TextEditOptions(
    TextEditOperation Operation,
    string Value = "",
    string Replacement = "",
    string Suffix = "");
