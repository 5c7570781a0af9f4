/*
 * Copies an AutoCAD text style record into an immutable value. Read turns null names and file
 * names into empty strings. HasSameProtectedProperties compares every field except the id, font
 * files, shape flag and descriptor. ToModel builds a snapshot whose fonts are resolved through a
 * FontResolver.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Services;

internal sealed record FontStyleCadState(ObjectId Id, string Name, string FileName, string BigFontFileName, bool IsShapeFile, bool IsDependent, FontDescriptor Descriptor, double TextSize, double XScale, double ObliquingAngle, bool IsVertical, byte FlagBits, double PriorSize)
{
	/// <summary>
	/// The handle is written as 16 zero-padded uppercase hex digits, so handle 0x2A gives
	/// 000000000000002A.
	/// </summary>
	internal string Key => Id.Handle.Value.ToString("X16", CultureInfo.InvariantCulture);

	internal static FontStyleCadState Read(TextStyleTableRecord record)
	{
		return new FontStyleCadState(record.ObjectId, record.Name ?? "", record.FileName ?? "", record.BigFontFileName ?? "", record.IsShapeFile, record.IsDependent, record.Font, record.TextSize, record.XScale, record.ObliquingAngle, record.IsVertical, record.FlagBits, record.PriorSize);
	}

	internal bool HasSameProtectedProperties(FontStyleCadState other)
	{
		// Doubles are compared exactly, so any tiny difference in size, scale or angle counts as a
		// change.
		return Name == other.Name && IsDependent == other.IsDependent && TextSize == other.TextSize && XScale == other.XScale && ObliquingAngle == other.ObliquingAngle && IsVertical == other.IsVertical && FlagBits == other.FlagBits && PriorSize == other.PriorSize;
	}

	internal FontStyleSnapshot ToModel(FontResolver resolver)
	{
		string typeFace = Descriptor.TypeFace ?? "";
		// With no typeface, the main font is resolved from its file name; otherwise it is resolved
		// from the family. The big font is always resolved from its file name.
		return new FontStyleSnapshot(Key, Name, FileName, BigFontFileName, typeFace, IsShapeFile, IsDependent, string.IsNullOrWhiteSpace(typeFace) ? resolver.ResolveFile(FileName, IsShapeFile, false) : resolver.ResolveFamily(typeFace), resolver.ResolveFile(BigFontFileName, IsShapeFile, true));
	}
}
