/*
 * A ContentControl that merges the shared generic theme resources into its own resources when it
 * is constructed.
 */
using System.Windows.Controls;
using SoldaTor.UI.Wpf.Theming;

namespace SoldaTor.CAD.Kit.UI;

public class LtCadContentControl : ContentControl
{
    public LtCadContentControl()
    {
        Resources.MergedDictionaries.Add(LtThemeResources.LoadGeneric());
    }
}
