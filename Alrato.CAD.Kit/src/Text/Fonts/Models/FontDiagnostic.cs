/*
 * Records a reason text together with the context it applies to.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontDiagnostic(string Context, string Reason);
