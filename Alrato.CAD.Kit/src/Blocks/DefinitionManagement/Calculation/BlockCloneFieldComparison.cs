/*
 * Forwards clone field comparisons to the shared BlockNativeFieldComparison.Matches rule and adds
 * no logic of its own.
 */
namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Calculation;

internal static class BlockCloneFieldComparison
{
    internal static bool Matches(string? expected, string? actual) =>
        Alrato.CAD.Kit.Blocks.Common.BlockNativeFieldComparison.Matches(expected, actual);
}
