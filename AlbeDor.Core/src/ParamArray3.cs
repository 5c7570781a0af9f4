/*
 * Serves as the base for array parameter sets and carries the base point they share. Execute
 * evaluates the base point through the executor. When the value changes, it moves the array inside
 * property-change notifications and regenerates it. Clone builds a new instance of the runtime
 * type and copies the values into it.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AlbeDor.Core
{
    /// <summary>
    /// 阵列参数的基类
    /// </summary>
    public abstract class ParamArray3 :  IConvertDictionary
    {
        /// <summary>
        /// The runtime type used by Clone, cached on first use.
        /// </summary>
        private Type classType;

        /// <summary>
        /// 参数执行
        /// </summary>
        public bool Execute(ParamExecutor executor, LcArray3 lcArray)
        {
            List<string> errors = new List<string>();
            // The collected errors are discarded; callers that need them use the overload that
            // takes a list.
            return Execute(executor, lcArray, errors);
        }

        public virtual bool Execute(ParamExecutor executor, LcArray3 lcArray, List<string> errors)
        {
            bool modChanged = false;

            var oldpos = lcArray.Transform3d.Position;
            var newvalue = executor.ExecuteVector3(oldpos, this.BasePoint, "基点", errors);
            if(newvalue != oldpos) 
            {
                modChanged = true;

                // The before and after notifications bracket an in-place change, so the same
                // Transform3d object is passed as both old and new value.
                lcArray.OnPropertyChangedBefore(nameof(lcArray.Transform3d), lcArray.Transform3d, lcArray.Transform3d);
                // Copies into the existing Position object rather than replacing it, so references
                // to it stay valid.
                lcArray.Transform3d.Position.Copy(newvalue);
                lcArray.Transform3d.Update();
                lcArray.OnPropertyChangedAfter(nameof(lcArray.Transform3d), lcArray.Transform3d, lcArray.Transform3d);
                //形状实时更新
                lcArray.Regen();
            }

            return modChanged;
        }
        /// <summary>
        /// 转为词典
        /// </summary>
        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add(nameof(BasePoint), BasePoint);
            return dict;
        }
        /// <summary>
        /// 入字典
        /// </summary>
        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Replaces BasePoint with the object stored under that key.
            BasePoint = props.GetObject<ParamVector>(nameof(BasePoint));
        }

        public virtual bool Equals(ParamArray3 other)
        {
            bool ret = true;
            
            // At this level only the base point is compared.
            ret = ret && ParamVector.EQ(this.BasePoint, other.BasePoint);

            return ret;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is ParamArray3)) return false;

            var t = this.GetType();
            // Instances of different concrete array types are never equal, even when their base
            // points match.
            if (!t.Equals(obj.GetType())) return false;

            ParamArray3 paramArray3 = (ParamArray3)obj;

            //BasePoint
            if(!ParamVector.EQ(BasePoint, paramArray3.BasePoint)) return false;

            return this.Equals(paramArray3);
        }

        /// <summary>
        /// 克隆
        /// </summary>
        public virtual ParamArray3 Clone()
        {
            this.classType = classType ?? this.GetType();

            // Activator.CreateInstance needs a public parameterless constructor on the runtime
            // type. Copy then fills the new instance, so the Copy override decides which fields
            // get duplicated.
            return (Activator.CreateInstance(classType) as ParamArray3).Copy(this);
        }
        /// <summary>
        /// 拷贝
        /// </summary>
        public virtual ParamArray3 Copy(ParamArray3 src)
        {
            // A null BasePoint stays null; otherwise it is cloned, so the source and the copy
            // don't share one vector.
            this.BasePoint = src.BasePoint?.Clone();

            return this;
        }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("基点"), PropertyOrder(0)]
        [Description("参数化实体的基点")]
        public ParamVector BasePoint { get; set; } = new ParamVector();
    }

}
