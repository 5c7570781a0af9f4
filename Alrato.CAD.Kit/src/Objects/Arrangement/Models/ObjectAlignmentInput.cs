/*
 * Pairs a string key with the ObjectAlignmentBounds box for that item.
 */
namespace Alrato.CAD.Kit.Objects.Arrangement.Models;

public sealed record ObjectAlignmentInput(
    string Key,
    ObjectAlignmentBounds Bounds);
