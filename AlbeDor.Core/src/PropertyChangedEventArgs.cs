/*
 * Event data for one property change on an object. It describes either a named property or, when
 * PropertyName is null, an extended property and its group, together with the old and new values.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// LcObject属性修改事件
    /// </summary>
    public class PropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Can hold any object. Object returns null when RawObject is not an LcObject, while the
        /// Object setter simply stores the value here.
        /// </summary>
        public object RawObject;

        public LcObject Object 
        {   get 
            { 
                return RawObject as LcObject;
            }
            set
            {
                RawObject = value;
            }
        }

        /// <summary>
        /// 属性名/字段名
        /// </summary>
        public String PropertyName { get; set; }

        /// <summary>
        /// 扩展属性，PropertyName为null时起作用
        /// </summary>
        public LcProperty ExtProperty { get; set; }

        /// <summary>
        /// 扩展属性所在产属性组，PropertyName为null时起作用
        /// </summary>
        public LcPropertyGroup ExtPropertyGroup { get; set; }

        /// <summary>
        /// 旧属性数值
        /// </summary>
        public object OldValue { get; set; }

        /// <summary>
        /// 新属性数值
        /// </summary>
        public object NewValue { get; set; }

        public PropertyChangedEventArgs() { }
    }
}
