/*
 * Attribute that gives a property an integer display order; PropertySorter sorts by it, lower
 * values first.
 */
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 自定义参数，用于在cad里显示参数排列顺序
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyOrderAttribute : Attribute
    {
        private int order;
        public PropertyOrderAttribute(int order)
        {
            this.order = order;
        }

        public int Order
        {
            get
            {
                return order;
            }
        }

    }
}
