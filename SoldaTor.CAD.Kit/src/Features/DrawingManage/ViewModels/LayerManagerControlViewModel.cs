using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.CAD.Kit.Features.LayerManage.Models;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels
{
    /// <summary>The layer tab: the layers shown in the grid.</summary>
    public partial class LayerManagerControlViewModel : ObservableObject
    {
        public ObservableCollection<LayerInfoModel> Layers { get; } = new();
    }
}
