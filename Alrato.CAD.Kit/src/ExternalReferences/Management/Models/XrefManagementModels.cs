/*
 * Records that carry an xref management request and the per-reference impacts it produces.
 */
namespace Alrato.CAD.Kit.ExternalReferences.Management.Models;

using System.Collections.Generic;

public sealed record XrefReferenceImpact(
	string EntityKey, string OwnerKey, string OwnerName, bool OwnerIsLayout, bool IsDirect);

public sealed record XrefRequest(XrefManagementOperation Operation, IReadOnlyList<string> DefinitionKeys,
	string ReplacementPath = "", bool AllowSelectedNetworkFile = false) {
	/// <summary>
	/// Left null unless the caller sets it during initialisation.
	/// </summary>
	public bool? IsNamedDrawing { get; init; }
}
