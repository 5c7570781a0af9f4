using System.Collections.Generic;
using System.Linq;
namespace SoldaTor.OperateWizard.Toolsets; 

/// <summary>
/// A row of tools that fits the requested width.
/// </summary>
public sealed class CadToolsetButtonRow
{
	/// <summary>
	/// An unbounded row is the default when no width is requested.
	/// </summary>
	internal CadToolsetButtonRow(IEnumerable<CadToolsetToolViewModel> tools, double maxWidth = double.PositiveInfinity)
	{
		// Snapshots the sequence, so later changes to the source do not alter the row.
		Tools = tools.ToArray();
		MaxWidth = maxWidth;
    }
	public IReadOnlyList<CadToolsetToolViewModel> Tools { get; }

	public double MaxWidth { get; }
}
