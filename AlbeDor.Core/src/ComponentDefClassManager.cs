/*
 * Finds component-definition subclasses by reflection and picks one to instantiate from a
 * category, class name and component name. Initialize registers every subclass of
 * LcComponentDefinition in loaded assemblies whose names appear in LcRuntime.RegistAssemblies, and
 * it hooks AssemblyLoad so that assemblies loaded later are registered too. Classes whose category
 * attribute resolves to a category go into a per-category table, keyed by class key or by "默认"
 * when they have none. Other classes that have a class key go into a general table. Lookups try
 * the category table first and then the general table, each by class name, then component name,
 * then "默认".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlbeDor.Core
{
    public sealed class ComponentDefClass
    {
        public string ClassName { get; set; }
        public Type ClassType { get; set; }
        // 如果不为null，表示此类型为大类指定类型。
        public string SpecificCategoryKey { get; private set; }
        public LcCategory SpecificCategory { get; private set; }
        public ComponentDefClass(Type classType)
        {
            var cot = classType.GetCustomAttribute<ComDefCategoryAttribute>();
            var cas = classType.GetCustomAttribute<ComClassAttribute>();

            this.ClassName = cas != null ? cas.ClassKey : null;
            this.ClassType = classType;
            this.SpecificCategoryKey = cot != null ? cot.CategoryKey : null;
            // A null SpecificCategory sends the class to the general table at registration.
            this.SpecificCategory = LcCategoryManager.GetCategory(this.SpecificCategoryKey);
        }
        public LcComponentDefinition CreateComponentDefinition()
        {
            // ClassType needs a parameterless constructor. Registration only admits types derived
            // from LcComponentDefinition, so the cast holds for registered classes.
            LcComponentDefinition componentDef = (LcComponentDefinition)Activator.CreateInstance(this.ClassType);
            componentDef.ComClassType = this.ClassType;
            return componentDef;
        }
    }

    public static class ComponentDefClassManager
    {
        private static bool _inited = false;

        private static Type _comDefType = typeof(LcComponentDefinition);

        private static Dictionary<string, ComponentDefClass> _comDefClasses = new Dictionary<string, ComponentDefClass>();

        private static Dictionary<LcCategory, Dictionary<string, ComponentDefClass>> _categoryComDefClasses = new Dictionary<LcCategory, Dictionary<string, ComponentDefClass>>();

        public static void Initialize()
        {
            // Calling this twice would re-register types and hit duplicate keys in Dictionary.Add,
            // which throws.
            if (_inited)
                return;

            _inited = true;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                RegistComDefClasses(asm);

            AppDomain.CurrentDomain.AssemblyLoad += (s, a) =>
            {
                RegistComDefClasses(a.LoadedAssembly);
            };
        }

        public static LcComponentDefinition CreateComponentDefinition(string categoryKey, string className, string comName)
        {
            return CreateComponentDefinition(LcCategoryManager.GetCategory(categoryKey), className, comName);
        }

        public static LcComponentDefinition CreateComponentDefinition(LcCategory category, string className, string comName)
        {
            var comDefClass = FindComDefClass(category, className, comName);
            // Falls back to GeneralComponentDefinition when no class matches, in which case
            // ComClassType below ends up null.
            var comDef = comDefClass?.CreateComponentDefinition() ?? new GeneralComponentDefinition();

            // category must be non-null here because category.Major is read, even though
            // FindComDefClass accepts a null category.
            comDef.Category = category;
            comDef.Major = category.Major;
            comDef.Name = comName;
            comDef.ComClassType = comDefClass?.ClassType;

            return comDef;
        }

        public static ComponentDefClass FindComDefClass(LcCategory category, string className, string comName)
        {
            ComponentDefClass comDefClass = null;

            if (category != null && _categoryComDefClasses.ContainsKey(category))
            {
                comDefClass = FindComDefClass(_categoryComDefClasses[category], className, comName);
            }

            // Reached when the category has no table, or when its table matches nothing, including
            // having no "默认" entry.
            if (comDefClass == null)
            {
                comDefClass = FindComDefClass(_comDefClasses, className, comName);
            }

            return comDefClass;
        }

        private static ComponentDefClass FindComDefClass(Dictionary<string, ComponentDefClass> comDefClasses, string className, string comName)
        {
            // Example: with className "A", comName "B" and a table holding "B" and "默认", the "B"
            // entry is returned. If neither name matches, the "默认" entry is returned, or null if
            // that is also absent.
            if (!string.IsNullOrEmpty(className) && comDefClasses.TryGetValue(className, out var comDefClass))
                return comDefClass;
            if (!string.IsNullOrEmpty(comName) && comDefClasses.TryGetValue(comName, out comDefClass))
                return comDefClass;
            if (comDefClasses.TryGetValue("默认", out comDefClass))
                return comDefClass;
            return null;
        }

        public static void Clear()
        {
            _comDefClasses.Clear();
            _categoryComDefClasses.Clear();
        }

        public static void GetAllComponentDefClass(out Dictionary<string, ComponentDefClass> notTypeComDefClasses, out Dictionary<LcCategory, Dictionary<string, ComponentDefClass>> categoryComDefClasses)
        {
            // Hands out the live dictionaries, not copies, so the caller's changes affect later
            // lookups.
            notTypeComDefClasses = _comDefClasses;
            categoryComDefClasses = _categoryComDefClasses;
        }

        internal static void RegistComDefClasses(Assembly asm)
        {
            var assemblyName = asm.GetName().Name;
            // Only assemblies listed by name in LcRuntime.RegistAssemblies are scanned.
            if (!LcRuntime.RegistAssemblies.Contains(assemblyName)) return;
            Type[] types = asm.GetTypes();
            foreach (Type type in types)
            {
                // Matches direct and indirect subclasses, but not LcComponentDefinition itself.
                if (type.IsSubclassOf(_comDefType))
                {
                    var comClass = new ComponentDefClass(type);
                    
                    if (comClass.SpecificCategory != null)
                    {
                        if(!_categoryComDefClasses.ContainsKey(comClass.SpecificCategory))
                            _categoryComDefClasses.Add(comClass.SpecificCategory, new Dictionary<string, ComponentDefClass>());

                        // Add throws if two classes for the same category share a key, including
                        // two classes without a class key, which both map to "默认".
                        _categoryComDefClasses[comClass.SpecificCategory].Add(comClass.ClassName ?? "默认", comClass);
                    }
                    else if (!string.IsNullOrEmpty(comClass.ClassName))
                    {
                        _comDefClasses.Add(comClass.ClassName, comClass);
                    }
                }
            }
        }
    }
}
