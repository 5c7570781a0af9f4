/*
 * Defines a door-window group that records its instance elements by id and by name, and carries
 * those two values through cloning and the group's dictionary round trip.
 */
namespace AlbeDor.Core
{
    using AlbeDor.MathLib;
    using System.Collections.Generic;
    using System.Linq;
    using AlbeDor.Core.Elements;

    /// <summary>
    /// 门窗组定义
    /// </summary>
    public class LcDoorWindowDef : LcGroup
    {
        public LcDoorWindowDef()
        {
            this.Type = BuiltinElementType.DoorWindowDef;
        }
        /// <summary>
        /// 实例ID（LcDoorWindow）
        /// <para>目前一个门窗组定义，只能有一个LcDoorWindow门窗实例</para>
        /// </summary>
        public List<long> InstanceId;

        /// <summary>
        /// 门窗实例名称
        /// </summary>
        public string InstanceName;
        /// <summary>
        /// Cloning builds an empty definition and lets Copy take over the values from this one.
        /// </summary>
        public override LcElement Clone()
        {
            var el = new LcDoorWindowDef();
            el.Copy(this);
            return el;
        }
        /// <summary>
        /// 从字典构建
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Read back as a list of longs, matching the list written under the same key.
            this.InstanceId = props.GetLongArray<List<long>>(nameof(InstanceId));
            this.InstanceName = props.GetString(nameof(InstanceName));
        }

        /// <summary>
        /// 转为字典
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base keys go in first, so a name clash with them would make Add throw.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(InstanceName), InstanceName);
            dict.Add(nameof(InstanceId), InstanceId);
            return dict;
        }
    }
}
