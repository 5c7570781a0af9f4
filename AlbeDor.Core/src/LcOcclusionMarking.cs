/*
 * Holds a host Id and the Ids of the instances that occlude it, and can save itself to a property
 * dictionary, restore itself from one, or duplicate itself. ToDictionary and FromDictionary use
 * the property names as keys, so the two must stay in step. Clone builds an empty marking and
 * fills it through Copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// Records which instances (by Id) occlude a host instance.
    /// </summary>
    public class LcOcclusionMarking : LcObject
    {
        /// <summary>
        /// 遮挡构件
        /// </summary>
        public List<long> OcclusionInstances { get; set; }
        /// <summary>
        /// 依附实例
        /// </summary>
        public long Host { get; set; }


       
       

      /// <summary>
      /// 赋值遮挡构件
      /// </summary>
      /// <param name="fusionInstances"></param>
        public void SetOcclustionInstances(List<long> fusionInstances)
        {
            // The caller's list is stored as given, not copied, so later edits to it show up here.
            this.OcclusionInstances = fusionInstances;
        }

        #region Dictionary restore methods

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Add throws if the base dictionary already holds a key of this name.
            dict.Add(nameof(OcclusionInstances), OcclusionInstances);
            dict.Add(nameof(Host), Host);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
           
            OcclusionInstances = props.GetLongArray<List<long>>(nameof(OcclusionInstances));
            Host = props.GetLong(nameof(Host));
        }


        #endregion

        #region Copy Clone Methods

        public override LcObject Copy(LcObject src)
        {
            // src must be a LcOcclusionMarking, because otherwise the cast below yields null and
            // the copy throws.
            base.Copy(src);
           
            // The list is copied, so editing one marking's list does not affect its copy.
            OcclusionInstances = (src as LcOcclusionMarking).OcclusionInstances?.ToList();
            Host = (src as LcOcclusionMarking).Host;
            return this;
        }

        public override LcObject Clone()
        {
            var occlusionRule = new LcOcclusionMarking();
            // Copy gives the clone its own list of Ids.
            occlusionRule.Copy(this);
            return occlusionRule;
        }
        #endregion

    }
}
