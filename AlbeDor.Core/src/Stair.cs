/*
 * Represents a stair as a named group of elements that round-trips through a property dictionary;
 * LcStairCollection keys stairs by their Id.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// 楼梯
    /// </summary>
    public class LcStair : LcObject
    {
        public string Name { get; set; }

        public ElementCollection Elements { get; set; } = new ElementCollection();

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // Empty values are left out of the dictionary, so FromDictionary has to handle missing
            // keys.
            if (!String.IsNullOrEmpty(Name))
            {
                dict.Add("Name", Name);
            }

            if (Elements.Count > 0)
            {
                dict.Add("Elements", Elements);
            }

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Missing keys leave the current values unchanged: a null Name and the empty
            // collection created with the object.
            if (props.ContainsKey("Name"))
            {
                Name = props.GetString("Name");
            }

            if (props.ContainsKey("Elements"))
            {
                // The elements are rebuilt against this stair's Document.
                Elements = props.GetElements<ElementCollection, LcElement>("Elements", Document);
            }
        }
    }

    public class LcStairCollection : System.Collections.ObjectModel.KeyedCollection<long, LcStair>
    {
        protected override long GetKeyForItem(LcStair item)
        {
            // Keyed by Id, so adding a second stair with an Id already present throws.
            return item.Id;
        }
    }
}
