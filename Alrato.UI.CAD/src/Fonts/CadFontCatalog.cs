/*
 * Enums that classify a font's kind, the role it is requested for, and how its lookup ended.
 */
namespace Alrato.UI.CAD.Fonts;

public enum CadFontKind { Unknown, Windows, ShxText, BigFont, Shape }
public enum CadFontRole { Any, Primary, BigFont }
public enum CadFontStatus { Unverified, Resolved, Missing, Failed, NotDeclared }
