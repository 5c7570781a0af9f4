/*
 * Per-building level filters for an element. ModelingFilter keeps one BuildingModelingFilter per
 * building, keyed by BuildingId, with the element as Host. Filter finds the building that owns a
 * level and, if that building has a filter, tests the level against its LevelIds. Those ids act as
 * an include list unless Oppisite turns them into an exclude list. GetOrAddBuilding creates
 * filters on demand, and ToDictionary/FromDictionary store the filters as a list of property
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 楼层过过滤器
    /// </summary>
    public class ModelingFilter : LcKeyedCollection<long, BuildingModelingFilter>,IConvertDictionary
    {
        /// <summary>
        /// 元素
        /// </summary>
        public LcElement Element => Host as LcElement;
        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="ele"></param>
        public ModelingFilter(LcElement ele) {
            this.Name = "ModelingFilter";
            this.Host = ele;
        }
        protected override long GetKeyForItem(BuildingModelingFilter item)
        {
            return item.BuildingId;
        }
        public bool Filter(LcLevel level) {
            // The document is the host's Document, or the host itself when the host is a document.
            // The building is the first one whose Levels holds this level.
            var building = (Host.Document??(Host as LcDocument)).Buildings.FirstOrDefault(b => b.Levels.Any(l => l == level));
            if (building != null && this.Contains(building.Id))
            {
                var filter = this[building.Id];
                var oppisite = filter.Oppisite;
                var any = filter.LevelIds.Any(lid => lid == level.Id);
                // A level passes when exactly one of Oppisite and membership holds. Oppisite false
                // with the level listed gives true, Oppisite true with the level listed gives
                // false, and an unlisted level passes only when Oppisite is true. A level with no
                // owning building, or whose building has no filter, passes.
                var res = oppisite ^ any;
                if (!res)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 获取或添加建筑过滤器
        /// </summary>
        /// <param name="building"></param>
        /// <returns></returns>
        public BuildingModelingFilter GetOrAddBuilding(LcBuilding building) {
            // An existing filter is kept. Otherwise a new one is created, initialized with the
            // host's document and added. Either way the stored filter is returned.
            if (!this.Contains(building.Id)) {
                var buildingModelingFilter = new BuildingModelingFilter(Element, building);
                buildingModelingFilter.Initilize(Host.Document);
                this.Add(buildingModelingFilter);
            }
            return this[building.Id];
        }

        /// <summary>
        /// 转为字典
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null)
                dict = new Dictionary<string, PropertyObject>();
            dict.Add(nameof(Items), Items);
            return dict;
        }

        //
        //摘要:
        //     将属性信息字典反序列化为Lc对象
        //
        //参数:
        //  props:
        //     属性信息字典
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Each entry's Value is the property dictionary of one building filter. Filters are
            // added to the existing items, and since keys must be unique, a building id already
            // present makes Add throw.
            var fromObjs = props[nameof(Items)].Value as List<PropertyObject>;

            for (int i = 0; i < fromObjs.Count; i++)
            {
                var item = fromObjs[i];
                var modelingFilter = new BuildingModelingFilter(Element);
                var val = item.Value as Dictionary<string, PropertyObject>;
                modelingFilter.FromDictionary(val);
                this.Add(modelingFilter);
            }
        }
    }

    /// <summary>
    /// 楼层建模过滤
    /// </summary>
    public class BuildingModelingFilter : LcObject
    {

        /// <summary>
        /// Property id that SetProp and GetProp match for Oppisite.
        /// </summary>
        public const int PN_Oppisite = 10001;
        /// <summary>
        /// 楼层建模过滤
        /// </summary>
        /// <param name="ele"></param>
        public BuildingModelingFilter(LcElement ele) {
            // LevelIds takes the element as Host, and SetProp raises the Oppisite change
            // notifications through that host.
            LevelIds = new LcList<long>();
            this.LevelIds.Host = ele;
            this.Document = ele.Document;
        }

        /// <summary>
        /// 楼层建模过滤
        /// </summary>
        /// <param name="ele"></param>
        /// <param name="building"></param>
        public BuildingModelingFilter(LcElement ele, LcBuilding building) : this(ele) {
            this.BuildingId = building.Id;
        }
        /// <summary>
        /// 建筑Id
        /// </summary>
        public long BuildingId { get; protected set; }
        bool _oppisite;
        /// <summary>
        /// (取反)
        /// </summary>
        public bool Oppisite {
            get {
                return _oppisite;
            }
            set {
                this.SetProps((PN_Oppisite, value));
            }
        }

        /// <summary>
        /// Ids the base class does not handle fall through to here. Oppisite is assigned between
        /// the host's before and after change notifications, and any other id returns false.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_Oppisite)
                {
                    LevelIds.Host.OnPropertyChangedBefore(nameof(Oppisite), _oppisite, propVal);
                    this._oppisite = (bool)propVal;
                    LevelIds.Host.OnPropertyChangedAfter(nameof(Oppisite), _oppisite, propVal);
                }
                else
                    return false;
            }
            return true;
        }

        protected override object GetProp(int propId)
        {
            var result = base.GetProp(propId);
            if (result == null && propId == PN_Oppisite)
                result = Oppisite;
            return result;
        }

        /// <summary>
        /// 楼层Id集合
        /// </summary>
        public LcList<long> LevelIds { get; private set; }

        /// <summary>
        /// 添加楼层Id
        /// </summary>
        /// <param name="lvlId"></param>
        public void AddLevelId(long lvlId) {
            // Duplicate ids are skipped, so adding the same level twice leaves one entry;
            // RemoveLevelId likewise only removes an id that is present.
            if (!LevelIds.Contains(lvlId))
            {
                LevelIds.Add(lvlId);
            }
        }

        /// <summary>
        /// 移除楼层Id
        /// </summary>
        /// <param name="lvlId"></param>
        public void RemoveLevelId(long lvlId) {
            if (LevelIds.Contains(lvlId))
            {
                LevelIds.Remove(lvlId);
            }
        }
        //
        //摘要:
        //     将属性信息字典反序列化为Lc对象
        //
        //参数:
        //  props:
        //     属性信息字典
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Oppisite is written to the field directly, so loading raises no change notification.
            _oppisite = props.GetBool(nameof(Oppisite));
            // GetLongArray builds a new list, so the host is saved first and set back on the new
            // list, since SetProp relies on LevelIds.Host.
            var host=LevelIds.Host;
            LevelIds = props.GetLongArray<LcList<long>>(nameof(LevelIds));
            LevelIds.Host = host;
            BuildingId= props.GetLong(nameof(BuildingId));
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null)
                dict = new Dictionary<string, PropertyObject>();
            base.ToDictionary(dict);
            dict.Add(nameof(Oppisite), Oppisite);
            dict.Add(nameof(LevelIds), LevelIds);
            dict.Add(nameof(BuildingId), BuildingId);
            return dict;
        }
    }
}
