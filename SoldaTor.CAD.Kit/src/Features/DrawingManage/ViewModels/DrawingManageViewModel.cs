using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels
{
    /// <summary>
    /// The drawing-manage window: one view model per tab (text styles, dimension styles, layers,
    /// numbering prefixes).
    /// </summary>
    public partial class DrawingManageViewModel : ObservableObject
    {
        public DrawingManageViewModel(
            TextStyleManageControlViewModel textStyleVm,
            DimStyleManageControlViewModel dimStyleVm,
            LayerManagerControlViewModel layerVm,
            PrefixConfigControlViewModel prefixConfigVm)
        {
            TextStyleVm = textStyleVm;
            DimStyleVm = dimStyleVm;
            LayerVm = layerVm;
            PrefixConfigVm = prefixConfigVm;
        }

        public TextStyleManageControlViewModel TextStyleVm { get; }
        public DimStyleManageControlViewModel DimStyleVm { get; }
        public LayerManagerControlViewModel LayerVm { get; }
        public PrefixConfigControlViewModel PrefixConfigVm { get; }
    }
}
