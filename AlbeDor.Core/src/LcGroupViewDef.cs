/*
 * Defines a group-based view that carries a drawing scale, 100 unless set or loaded. The ViewScale
 * setter hands the value to SetProps. After the base class has had its turn, the overridden
 * SetProp stores the value by property id and GetProp returns it. The dictionary round trip adds
 * the single ViewScale key.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using AlbeDor.MathLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LcGroupViewDef : LcGroup
    {
        /// <summary>
        /// Derived classes must use other ids for their own properties, because this id is handled
        /// here.
        /// </summary>
        private const int PN_ViewScale = 10402;
        private int viewScale = 100;

        public LcGroupViewDef()
        {
            this.Type = BuiltinElementType.LcGroupViewDef;
        }
        public int ViewScale
        {
            get => viewScale;
            set
            {
                SetProps((PN_ViewScale, value));
            }
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                if(propId == PN_ViewScale)
                {
                    OnPropertyChangedBefore(nameof(ViewScale), ViewScale, propVal);
                    var _old = ViewScale;
                    // The boxed value must be an int; the ViewScale setter and GetInt both supply
                    // one.
                    this.viewScale = (int)propVal;
                    OnPropertyChangedAfter(nameof(ViewScale), _old, propVal);
                }
                else
                {
                    return false;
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
            var val = base.GetProp(propId);
            if(val == null && propId == PN_ViewScale)
            {
                return viewScale;
            }
            return val;
        }

        /// <summary>
        /// 从字典初始化当前对象（由具体对象实现）
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Without the key, the scale keeps its current value.
            if (props.ContainsKey(nameof(ViewScale)))
            {
                ViewScale = props.GetInt(nameof(ViewScale));
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A null from the base is replaced by a new dictionary so the key can still be added.
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(ViewScale), ViewScale);
            return dict;
        }
    }
}
