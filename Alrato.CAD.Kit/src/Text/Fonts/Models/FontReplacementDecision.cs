/*
 * Records one text style's replacement verdict; a write is needed when either font field changes.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontReplacementDecision(
    string Key,
    string StyleName,
    bool ReplacePrimary,
    bool ReplaceBigFont,
    string Reason)
{
    public bool RequiresWrite => ReplacePrimary || ReplaceBigFont;
}
