/*
 * Defines a global top view that holds a bottom elevation and a bottom cut level name. Both public
 * setters go through SetProps with a numeric property id. The overridden SetProp writes the field
 * between before and after change notifications, and GetProp returns the same fields by id when
 * the base has no value. FromDictionary only assigns keys that exist, so missing ones keep their
 * defaults, and assigning through the setters raises the same notifications as an edit.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using AlbeDor.MathLib;
    using System.Collections.Generic;
    /// <summary>
    /// 全局俯视图
    /// </summary>
    public class LcGlobalTopViewDef : LcViewDef, IPlaneProjectDetailViewTopView
    {
        /// <summary>
        /// These private ids are what SetProp and GetProp switch on.
        /// </summary>
        private const int PN_BotElevation = 10402;

        private const int PN_BottomCutLevelName = 10407;

        private double botElevation;

        public override string BlockType { get => "LcGlobalTopViewDef"; }

        /// <summary>
        /// Default level name, used until one is set or loaded.
        /// </summary>
        private string bottomCutLevelName = "-1";
        public LcGlobalTopViewDef()
        {
            this.ViewTypeName = "全局俯视图";
        }

        public double BotElevation
        {
            get => botElevation;
            set
            {
                // The field is not written here; the value only lands in botElevation when SetProp
                // handles this id.
                SetProps((PN_BotElevation, value));
            }
        }

        public string BottomCutLevelName
        {
            get => bottomCutLevelName;
            set
            {
                SetProps((PN_BottomCutLevelName, value));
            }
        }

        /// <summary>
        /// 从字典初始化当前对象
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            if (props.ContainsKey("BotElevation"))
            {
                BotElevation = props.GetDouble(nameof(BotElevation));
            }
            if (props.ContainsKey("BottomCutLevelName"))
            {
                BottomCutLevelName = props.GetString(nameof(BottomCutLevelName));
            }
        }

        /// <summary>
        /// 详图对象转为字典，用于构建增量更新的字典数据
        /// </summary>
        /// <param name="dict">目标字典</param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A null from the base is replaced by a new dictionary so the keys can still be added.
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(BotElevation), BotElevation);
            dict.Add(nameof(BottomCutLevelName), BottomCutLevelName);
            return dict;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base gets the id first; this class only acts when the base returns false, and it
            // reports true only after applying the value itself.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_BotElevation:
                        {
                            OnPropertyChangedBefore(nameof(BotElevation), BotElevation, propVal);
                            var _old = BotElevation;
                            // Unboxing needs a boxed double; a boxed int such as 5 would throw
                            // InvalidCastException.
                            this.botElevation = (double)propVal;
                            OnPropertyChangedAfter(nameof(BotElevation), _old, propVal);
                        }
                        break;
                    case PN_BottomCutLevelName:
                        {
                            OnPropertyChangedBefore(nameof(BottomCutLevelName), BottomCutLevelName, propVal);
                            var _old = BottomCutLevelName;
                            this.bottomCutLevelName = (string)propVal;
                            OnPropertyChangedAfter(nameof(BottomCutLevelName), _old, propVal);
                        }
                        break;
                    default: return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        protected override object GetProp(int propId)
        {
            // A non-null value from the base wins; the local fields are returned only for this
            // class's own ids, and any other id falls through as null.
            var val = base.GetProp(propId);
            if (val == null)
            {
                switch (propId)
                {
                    case PN_BotElevation:
                        return botElevation;
                    case PN_BottomCutLevelName:
                        return bottomCutLevelName;
                }
            }
            return val;
        }
    }
}
