/*
 * Provider contract that returns the available dimension style items as a read-only list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alrato.UI.CAD.DimStyles;

public interface ICadDimStyleSnapshotProvider
{
    IReadOnlyList<CadDimStyleItem> GetDimStyles();
}
