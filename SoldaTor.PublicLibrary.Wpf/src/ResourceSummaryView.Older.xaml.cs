/*
 * Code-behind for the summary control; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceSummaryView : UserControl
{
	public ResourceSummaryView() => InitializeComponent();
}
