/*
 * Strategy for placing a layer in a tree: the chain of group names leading to it, and the name
 * shown for the leaf itself.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Alrato.UI.CAD.Layers;

public interface ILayerGroupingStrategy
{
    IReadOnlyList<string> GetGroupPath(CadLayerItem layer);
    string GetLeafName(CadLayerItem layer);
}
