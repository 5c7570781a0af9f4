/*
 * Provider contract that returns the available text style items as a read-only list.
 */
using System.Collections.Generic;
using System.Windows;
using Alrato.UI.CAD.Fonts;

namespace Alrato.UI.CAD.TextStyles;

public interface ICadTextStyleSnapshotProvider
{
    IReadOnlyList<CadTextStyleItem> GetTextStyles();
}
