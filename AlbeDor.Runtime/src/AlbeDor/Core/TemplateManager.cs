/*
 * Maps each component category to a single template type found by reflection, and builds a new
 * template of that type on request. Loaded assemblies are scanned once, later ones as they load,
 * and only those named in LcRuntime.RegistAssemblies are searched.
 */
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlbeDor.Core
{
    public static class TemplateManager
    {
        static readonly Dictionary<LcCategory, Type> cateComponentTemplates = new Dictionary<LcCategory, Type>();

        public static void Initialize() {
            LoadAssemblies();
        }

        public static void LoadAssemblies()
        {
            var assms = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var item in assms)
            {
                TempTypeCache(item);
            }

            // The handler stays subscribed, so template types in assemblies loaded after
            // initialization are still registered.
            AppDomain.CurrentDomain.AssemblyLoad += (s, a) =>
            {
                TempTypeCache(a.LoadedAssembly);
            };
        }
        static Type comTempDefType = typeof(IComponentTemplate);
        internal static void TempTypeCache(Assembly asm) {
            var asmName = asm.GetName().Name;
            if (!LcRuntime.RegistAssemblies.Contains(asmName)) return;

            foreach (var type in asm.GetTypes()) {
                if (comTempDefType.IsAssignableFrom(type)) {
                    var custAttr = type.GetCustomAttribute<ComDefCategoryAttribute>();
                    if (custAttr == null) continue;

                    var category = LcCategoryManager.GetCategory(custAttr.CategoryKey);
                    if (category == null)continue;

                    // A category may map to only one template type, and a second match throws, so
                    // LoadAssemblies must not run twice over the same assemblies.
                    if(cateComponentTemplates.ContainsKey(category)) {
                        throw new Exception(category.Name + " 有多个组件定义模板管理类!!!!");
                    }

                    cateComponentTemplates.Add(category ,type);
                }
            }
        }

        public static IComponentTemplate GetTemplateByCategory(LcCategory category) {
            IComponentTemplate template = null;
            if (cateComponentTemplates.TryGetValue(category , out var type)) {
                // An unknown category yields null; otherwise each call builds a new instance,
                // which needs a parameterless constructor.
                template = (IComponentTemplate)Activator.CreateInstance(type);
            }
            return template;
        }
    }
}
