/*
 * Declares two class-level attributes that tag a component-definition class with a category key
 * and a class key, which are read by reflection when component-definition classes are registered.
 */
using System;

namespace AlbeDor.Core
{
    //部件分类key标记属性
    [AttributeUsage(AttributeTargets.Class)]
    public class ComDefCategoryAttribute : Attribute
    {
        /// <summary>
        /// Resolved to a category when the tagged class is registered.
        /// </summary>
        public readonly string CategoryKey;
        public ComDefCategoryAttribute(string categoryKey)
        {
            this.CategoryKey = categoryKey;
        }
    }
    //部件类型key标记属性
    [AttributeUsage(AttributeTargets.Class)]
    public class ComClassAttribute : Attribute
    {
        /// <summary>
        /// Used as the lookup key for the tagged class.
        /// </summary>
        public readonly string ClassKey;

        public ComClassAttribute(string comClassKey)
        {
            this.ClassKey = comClassKey;
        }
    }
}
