using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    public partial class ShouBianPropertyItem
    {
        /// <summary>
        /// Runs once the commit that wrote this edge went through: the written value becomes the
        /// loaded one.
        /// </summary>
        public void AfterSave()
        {
            Save();
        }

        /// <summary>An edge row belongs to one division line; it is not merged across entities.</summary>
        public override bool AllowGroup => false;

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            return null;
        }
    }
}
