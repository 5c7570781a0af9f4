/*
 * Keeps an ordered list of (solid name, material id) pairs and converts it to and from a property
 * dictionary. Every insert, removal or replacement resets the cache of the host when the host is a
 * component instance. The extension methods read or write one solid's material through the list
 * itself, so those hooks run.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public sealed class LcSolidMaterials : LcList<(string solidName, string materialId)>, IConvertDictionary
    {
        /// <summary>
        /// Appends one pair per entry and does not clear the existing ones. A null value gives a
        /// null material id.
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            foreach (var kvp in props)
            {
                Add((kvp.Key, kvp.Value?.ToString()));
            }
        }

        /// <summary>
        /// Adds one entry per pair, keyed by solid name. Dictionary.Add throws if two pairs share a
        /// solid name or if the passed dictionary already holds that key.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            foreach (var item in this)
            {
                dict.Add(item.Item1, item.Item2);
            }

            return dict;
        }

        public override LcList<(string solidName, string materialId)> Clone()
        {
            // The new list holds the same pairs, and as tuples of strings they are copied by
            // value.
            var clone = new LcSolidMaterials();
            clone.AddRange(this);

            return clone;
        }

        protected override void OnInsertItemAfter(int idx, (string solidName, string materialId) item)
        {
            (Host as IComponentInstance)?.ResetCache();
            base.OnInsertItemAfter(idx, item);
        }

        protected override void OnRemoveItemAfter(int idx, (string solidName, string materialId) item)
        {
            (Host as IComponentInstance)?.ResetCache();
            base.OnRemoveItemAfter(idx, item);
        }

        protected override void OnSetItemAfter(int index, (string solidName, string materialId) item)
        {
            (Host as IComponentInstance)?.ResetCache();
            base.OnSetItemAfter(index, item);
        }
    }

    /// <summary>
    /// LcSolidMaterials的扩展方法
    /// </summary>
    public static class LcSolidMaterialsEx
    {
        public static string GetMaterial(this LcSolidMaterials collection, string solidName)
        {
            // When no pair matches, FirstOrDefault yields the default tuple, whose Item2 is null.
            // A missing solid and a null collection therefore both return null.
            return collection?.FirstOrDefault((sm) => sm.Item1 == solidName).Item2;
        }

        public static void SetMaterial(this LcSolidMaterials collection, string solidName, string matUuid)
        {
            if(collection == null)
            {
                return;
            }
            // Replaces the first pair for solidName in place, which goes through the indexer and
            // so triggers OnSetItemAfter. A new pair is appended only when none matches.
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i].Item1 == solidName)
                {
                    collection[i] = (solidName, matUuid);
                    return;
                }
            }
            collection.Add((solidName, matUuid));
        }
    }
}
