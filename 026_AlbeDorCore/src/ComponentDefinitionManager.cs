using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlbeDor.Core
{
    /// <summary>
    /// 构件定义管理：the registry of loaded component definitions (by Uuid), and reading
    /// definitions and documents from their JSON form.
    /// </summary>
    public static class ComponentDefinitionManager
    {
        private static readonly ConcurrentDictionary<string, LcComponentDefinition> _definitions =
            new ConcurrentDictionary<string, LcComponentDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Parses a JSON document (a drawing, a component) into its PropertyObject tree.</summary>
        public static Dictionary<string, PropertyObject> ParseJsonDictionaryFromStream(Stream stream)
        {
            using (var jsonDoc = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true }))
            {
                return jsonDoc.RootElement.ConvertToDictionaryObject();
            }
        }

        /// <summary>
        /// Creates a definition of the class its "ClassName" (or category and name) selects and
        /// fills it from the dictionary.
        /// </summary>
        public static LcComponentDefinition Load(Dictionary<string, PropertyObject> dict, string serializationVersion)
        {
            if (dict == null || dict.Count == 0)
                return null;
            var category = LcCategoryManager.GetCategory(dict.GetString("Category"));
            var definition = category != null
                ? ComponentDefClassManager.CreateComponentDefinition(category, dict.GetString("ClassName"), dict.GetString("Name"))
                : new GeneralComponentDefinition();
            definition.FromDictionary(dict);
            return definition;
        }

        /// <summary>Registers the definition under its Uuid (a later one replaces an earlier one).</summary>
        public static void SetLcComDef(LcComponentDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Uuid))
                return;
            _definitions[definition.Uuid] = definition;
        }

        /// <summary>Whether a definition with this Uuid is registered, and which.</summary>
        public static bool CheckIsLoadLcComDef(string uuid, out LcComponentDefinition definition)
        {
            definition = null;
            return !string.IsNullOrWhiteSpace(uuid) && _definitions.TryGetValue(uuid, out definition) && definition != null;
        }

        public static LcComponentDefinition Get(string uuid)
        {
            return CheckIsLoadLcComDef(uuid, out var definition) ? definition : null;
        }

        /// <summary>Definitions of a category; a null or empty subcategory matches all of them.</summary>
        public static IEnumerable<LcComponentDefinition> Get(string categoryKey, string subCategoryName)
        {
            return _definitions.Values.Where(d => d.Category?.Key == categoryKey
                && (string.IsNullOrEmpty(subCategoryName) || d.SubCategoryName == subCategoryName));
        }

        public static IEnumerable<LcComponentDefinition> GetAll()
        {
            return _definitions.Values.ToList();
        }
    }
}
