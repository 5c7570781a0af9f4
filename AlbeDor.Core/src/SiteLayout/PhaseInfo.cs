/*
 * A phase is only a name. PhaseCollection keys phases by that name, so adding a duplicate name
 * throws and renaming a contained phase breaks lookup.
 */
using System.Collections.ObjectModel;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Settings;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
namespace AlbeDor.Core.SiteLayout
{
    public sealed class PhaseInfo
    {
        public string Name { get; set; }
    }

    public sealed class PhaseCollection: KeyedCollection<string,PhaseInfo>
    {
        protected override string GetKeyForItem(PhaseInfo item)
        {
            return item.Name;
        }
    }
}
