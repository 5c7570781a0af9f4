/*
 * Serializable host markings that group instance ids. Each LcHostManagerMarking keeps a host id, a
 * list of base-group member ids and a list of LcHostManagerInstanceGroup objects, and each group
 * holds its own id list. ToDictionary and FromDictionary write and read these under their property
 * names, and Copy/Clone give copies with separate lists. The lists start empty, and FromDictionary
 * and Copy replace a null result with an empty list. HostManagerMarkingCollection keys markings by
 * their Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// HostManagerInstanceGroup
    /// </summary>
    public class LcHostManagerInstanceGroup : LcObject
    {
        public List<long> InstanceIds { get; set; } = new List<long>();

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(InstanceIds), InstanceIds);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // When GetLongArray yields null, an empty list is stored instead, so callers can
            // iterate without a null check.
            InstanceIds = props.GetLongArray<List<long>>(nameof(InstanceIds)) ?? new List<long>();
        }

        public override LcObject Copy(LcObject src)
        {
            base.Copy(src);
            var instSrc = src as LcHostManagerInstanceGroup;
            // The id list is copied with ToList, so the copy and the source do not share it. A
            // source of another type, or one with a null list, leaves an empty list.
            this.InstanceIds = (src is LcHostManagerInstanceGroup) ? instSrc.InstanceIds?.ToList() : null;
            if (this.InstanceIds == null)
                this.InstanceIds = new List<long>();
            return this;
        }

        public override LcObject Clone()
        {
            var clone = new LcHostManagerInstanceGroup();
            clone.Copy(this);
            return clone;
        }
    }
    /// <summary>
    /// HostManagerMarking
    /// </summary>
    public class LcHostManagerMarking : LcObject
    {
        public long Host { get; set; }

        public List<long> BaseGroupMemberIds { get; set; } = new List<long>();
        public List<LcHostManagerInstanceGroup> InstanceGroups { get; set; } = new List<LcHostManagerInstanceGroup>();

        public void SetOcclustionInstances(List<long> fusionInstances)
        {
            // Each id becomes its own one-member group, so [4, 9] gives two groups, {4} and {9}.
            // Existing groups are replaced, and null gives no groups.
            this.InstanceGroups = fusionInstances == null ? new List<LcHostManagerInstanceGroup>() :
                fusionInstances.Select(id => new LcHostManagerInstanceGroup
                {
                    InstanceIds = new List<long> { id }
                }).ToList();
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Host), Host);
            dict.Add(nameof(BaseGroupMemberIds), BaseGroupMemberIds);
            dict.Add(nameof(InstanceGroups), InstanceGroups);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Host = props.GetLong(nameof(Host));
            BaseGroupMemberIds = props.GetLongArray<List<long>>(nameof(BaseGroupMemberIds)) ?? new List<long>();
            // Groups are read back as LcHostManagerInstanceGroup objects through GetObjects; a
            // null result becomes an empty list.
            InstanceGroups = props.GetObjects<List<LcHostManagerInstanceGroup>, LcHostManagerInstanceGroup>(nameof(InstanceGroups)) ?? new List<LcHostManagerInstanceGroup>();
        }

        public override LcObject Copy(LcObject src)
        {
            base.Copy(src);
            var hstMarkSrc = src as LcHostManagerMarking;
            this.Host = hstMarkSrc.Host;

            this.BaseGroupMemberIds = hstMarkSrc.BaseGroupMemberIds?.ToList();
            if (this.BaseGroupMemberIds == null)
                this.BaseGroupMemberIds = new List<long>();

            // Each group is cloned rather than shared, so editing a group's ids in the copy leaves
            // the source marking unchanged.
            this.InstanceGroups = hstMarkSrc.InstanceGroups?.Select(g => g.Clone() as LcHostManagerInstanceGroup)?.ToList();
            if (this.InstanceGroups == null)
                this.InstanceGroups = new List<LcHostManagerInstanceGroup>();
            return this;
        }

        public override LcObject Clone()
        {
            var clone = new LcHostManagerMarking();
            clone.Copy(this);
            return clone;
        }
    }

    public class HostManagerMarkingCollection : LcKeyedCollection<long, LcHostManagerMarking>
    {
        /// <summary>
        /// Get Key for item
        /// </summary>
        protected override long GetKeyForItem(LcHostManagerMarking item)
        {
            return item.Id;
        }
    }
}
