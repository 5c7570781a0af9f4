/*
 * Provider contract that returns the available linetype items as a read-only list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alrato.UI.CAD.Linetypes;

public interface ICadLinetypeSnapshotProvider
{
    IReadOnlyList<CadLinetypeItem> GetLinetypes();
}
