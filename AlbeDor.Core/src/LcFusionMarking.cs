using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// FusionMarking
    /// </summary>
    public class LcFusionMarking : LcObject
    {
        /// <summary>
        /// LcFusionMarking
        /// </summary>
        public LcFusionMarking() { }

        /// <summary>
        /// FusionInstances
        /// </summary>
        public List<long> FusionInstances { get; set; }

        /// <summary>
        /// Host
        /// </summary>
        public long Host { get; set; }

        /// <summary>
        /// 设置FusionInstances
        /// </summary>
        /// <param name="fusionInstances"></param>
        public void SetFusionInstances(List<long> fusionInstances) { this.FusionInstances = fusionInstances; }
        /// <summary>
        /// base.ToDictionary supplies the dictionary when dict is null; the FusionInstances list is
        /// written as is.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(FusionInstances), FusionInstances);
            dict.Add(nameof(Host), Host);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // The result may be null if the key is missing; unlike the host-manager classes,
            // nothing replaces it with an empty list.
            this.FusionInstances = props.GetLongArray<List<long>>(nameof(FusionInstances));
            this.Host = props.GetLong(nameof(Host));
        }

        public override LcObject Copy(LcObject src)
        {
            base.Copy(src);
            // The list is copied, so later changes on either object do not show up in the other.
            this.FusionInstances = (src as LcFusionMarking).FusionInstances?.ToList();
            this.Host = (src as LcFusionMarking).Host;
            return this;
        }

        /// <summary>
        /// Because Copy copies FusionInstances, a clone and its source each have their own list.
        /// </summary>
        public override LcObject Clone()
        {
            var clone = new LcFusionMarking();
            clone.Copy(this);
            return clone;
        }
    }

    /// <summary>
    /// 基于FudionMarking的集合
    /// </summary>
    public class FusionMarkingCollection : LcKeyedCollection<long, LcFusionMarking>
    {
        /// <summary>
        /// Get Key for item
        /// </summary>
        protected override long GetKeyForItem(LcFusionMarking item)
        {
            return item.Id;
        }
    }
}
