/*
 * Names a preset with SHX and big font files, both empty by default.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed record FontPreset(string Name, string ShxFont = "", string BigFont = "");
