/*
 * Holds optional numeric X and Y values beside their raw text strings.
 */
namespace Alrato.CAD.Kit.Hatches.Tools.Views;

internal sealed record HatchCreateOriginDraft(
    double? X,
    double? Y,
    string XText,
    string YText);
