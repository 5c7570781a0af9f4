/*
 * Describes element types (guid, class, names, description, category) and keeps them in a
 * collection indexed by each type's Guid.
 */
using System;
using System.Collections.ObjectModel;


namespace AlbeDor.Core
{
    public class ElementType
    {
        public LcGuid Guid { get; set; }
        public Type ClassType { get; set; }
        public string Name { get; set; }
        public string DispalyName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }

        public string ToDisplayName()
        {
            return DispalyName;
        }
    }

    public class ElementTypeCollection : KeyedCollection<LcGuid, ElementType>
    {
        /// <summary>
        /// The Guid is the lookup key, so adding a second type whose Guid the collection treats as
        /// equal throws.
        /// </summary>
        protected override LcGuid GetKeyForItem(ElementType item)
        {
            return item.Guid;
        }
    }
}
