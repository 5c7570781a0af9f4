/*
 * Holds component definitions keyed by their Uuid, so adding a second definition with the same
 * Uuid throws.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeDor.Core
{
    public class ComponentCollection : KeyedCollection<string, LcComponentDefinition>
    {
        protected override string GetKeyForItem(LcComponentDefinition item)
        {
            return item.Uuid;
        }

        /// <summary>
        /// Scans linearly and returns the first definition matching both category name and name, or
        /// null when none does.
        /// </summary>
        public LcComponentDefinition Find(string category, string name)
        {
            return this.FirstOrDefault(item => item.CategoryName == category && item.Name == name);
        }
    }
}
