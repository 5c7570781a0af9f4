/*
 * A plugin definition object identified by a Uuid, with a keyed collection that stores definitions
 * and finds them by Uuid.
 */
using System.Collections.ObjectModel;

namespace AlbeDor.Core.Elements
{
    public class PluginDefinition : LcObject
    {
        public string Uuid { get; set; }
    }


    public class LcPluginDefinitionMap : KeyedCollection<string, PluginDefinition>
    {
        protected override string GetKeyForItem(PluginDefinition item)
        {
            return item.Uuid;
        }
    }

}
