/*
 * Defines how an object type's properties are grouped: each LcObjectPropertiesDefinition holds
 * named LcPropertyGroupDefinition entries created through AddGroup, and
 * ObjectPropertiesDefinitionMap indexes those definitions by ObjectName.
 */
using System.Collections.ObjectModel;

namespace AlbeDor.Core
{
    /// <summary>
    /// 对象属性定义
    /// </summary>
    public class LcObjectPropertiesDefinition
    {
        /// <summary>
        /// 对象类型
        /// </summary>
        public string ObjectName { get;internal set; }

        /// <summary>
        /// 属性定义分组集合
        /// </summary>
        public Dictionary<string, LcPropertyGroupDefinition> GroupDefs { get; set; }

        /// <summary>
        /// ObjectName can only be set here or inside the assembly, and it is the key
        /// ObjectPropertiesDefinitionMap uses, so changing it after insertion leaves the map's key
        /// out of step.
        /// </summary>
        public LcObjectPropertiesDefinition(string objectName)
        {
            ObjectName = objectName;
        }

        /// <summary>
        /// 添加属性分组定义
        /// </summary>
        /// <param name="name"></param>
        /// <param name="display"></param>
        public LcPropertyGroupDefinition AddGroup(string name, string display)
        {
            // GroupDefs is created on first use, so it stays null for an object with no groups.
            if (GroupDefs == null)
            {
                GroupDefs = new Dictionary<string, LcPropertyGroupDefinition>();
            }
            // The new group takes this object's ObjectName. Dictionary.Add throws on a duplicate
            // group name.
            var definition = new LcPropertyGroupDefinition(ObjectName, name, display);
            GroupDefs.Add(name, definition);
            return definition;
        }
    }

    /// <summary>
    /// 对象属性定义集合
    /// </summary>
    public class ObjectPropertiesDefinitionMap : KeyedCollection<string, LcObjectPropertiesDefinition>
    {
        protected override string GetKeyForItem(LcObjectPropertiesDefinition item)
        {
            return item.ObjectName;
        }
    }
}
