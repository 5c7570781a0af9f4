/*
 * Holds a read-only list of font candidates together with the diagnostics collected alongside
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed class FontCatalogResult
{
	public IReadOnlyList<FontCandidate> Candidates { get; }

	public IReadOnlyList<FontDiagnostic> Diagnostics { get; }

	internal FontCatalogResult(IEnumerable<FontCandidate> items, IEnumerable<FontDiagnostic> diagnostics)
	{
		// ToArray copies both sequences, so later changes to the caller's collections are not seen
		// here.
		Candidates = Array.AsReadOnly(items.ToArray());
		Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
	}
}
