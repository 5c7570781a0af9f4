using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>The option list of a dropdown the user can filter by typing.</summary>
    public class FilterObservableCollection<T> : ObservableCollection<T>
    {
        public FilterObservableCollection(IEnumerable<T> items) : base(items)
        {
        }
    }
}
