using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels
{
    /// <summary>The dimension-style tab: one row per style with its template file; one row is the default.</summary>
    public partial class DimStyleManageControlViewModel : ObservableObject
    {
        public ObservableCollection<DimStyleConfigRow> DimStyleRows { get; } = new();

        /// <summary>Makes <paramref name="row"/> the only default row.</summary>
        [RelayCommand]
        private void SetDefault(DimStyleConfigRow row)
        {
            if (row == null) return;
            foreach (var item in DimStyleRows)
            {
                item.IsDefault = ReferenceEquals(item, row);
            }
        }
    }
}
