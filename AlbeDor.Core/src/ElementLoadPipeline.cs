/*
 * Loads a named list of serialized elements, either from a PropertyObject dictionary or from a
 * JSON array, into a collection and attaches each one to a parent. Each item is read inside an
 * error-handling wrapper. When the parent is an ILcCollection, the item gets OnInsertBefore, and
 * it is recorded with its source index. After all items are read, CompleteLoadedElements runs
 * OnBatchInsertAfter for each element. For an ElementSpace parent it also installs the collection,
 * drops elements that fail a trial spatial-index insertion and rebuilds the space's index.
 * Per-type load timings are recorded only while LoadManager.TimeSpanStatics is set.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AlbeDor.Core
{
    /// <summary>
    /// 提供元素集合的统一加载流程。
    /// PropertyObject 读取和 JSON 读取入口会复用这里的集合创建、容错和空间索引修正逻辑。
    /// </summary>
    internal static class ElementLoadPipeline
    {
        /// <summary>
        /// Returns elements, or a new K, without adding anything when the key is missing, its entry
        /// is null or its value is not a list, so this overload never returns null.
        /// </summary>
        public static K LoadFromPropertyObjects<K, T>(
            Dictionary<string, PropertyObject> props,
            string name,
            LcDocument doc = null,
            LcObject parent = null,
            K elements = default,
            bool tolerateItemErrors = false)
            where K : ICollection<T>, new()
            where T : LcElement
        {
            elements ??= new K();
            if (!props.TryGetValue(name, out PropertyObject prop)
                || prop?.Value is not List<PropertyObject> eleProps) {
                return elements;
            }

            LoadPropertyObjectItems<K, T>(eleProps, name, doc, parent, elements, tolerateItemErrors);
            return elements;
        }

        public static ElementCollection LoadFromPropertyObjects(
            Dictionary<string, PropertyObject> props,
            string name,
            LcDocument doc,
            LcObject parent,
            bool tolerateItemErrors = false)
        {
            // Always passes a fresh ElementCollection, so the default-K branch of the generic
            // overload is not used from here.
            return LoadFromPropertyObjects<ElementCollection, LcElement>(
                props,
                name,
                doc,
                parent,
                new ElementCollection(),
                tolerateItemErrors);
        }

        public static ElementCollection LoadFromJsonProperty(
            ref JsonElement jsonElement,
            string name,
            LcDocument doc,
            LcObject parent = null)
        {
            // Unlike the PropertyObject path, a missing, null or undefined property yields null
            // rather than an empty collection.
            if (!jsonElement.TryGetProperty(name, out JsonElement prop)
                || JsonReaderExt.NullOrUndefined(ref prop)) {
                return null;
            }

            // The value must be a JSON array; System.Text.Json throws from EnumerateArray for any
            // other value kind.
            return LoadFromJsonArray(prop, name, doc, parent);
        }

        private static void LoadPropertyObjectItems<K, T>(
            List<PropertyObject> eleProps,
            string name,
            LcDocument doc,
            LcObject parent,
            K elements,
            bool tolerateItemErrors)
            where K : ICollection<T>
            where T : LcElement
        {
            // Pairs each added element with its position in eleProps, counting skipped null
            // entries, so later error reports name the original source index.
            List<(LcElement element, int index)> loadedElements = new List<(LcElement, int)>();
            ILcCollection collection = parent as ILcCollection;
            int index = 0;
            foreach (PropertyObject eleProp in eleProps) {
                // Copied per iteration so the closure reports this item's index even though index
                // keeps changing.
                int itemIndex = index;
                // Null entries are skipped but still advance index below.
                if (eleProp != null) {
                    LoadItem(name, itemIndex, typeof(T), eleProp.Value, tolerateItemErrors, () => {
                        T item = ReadPropertyElement<T>(eleProp, doc);
                        AddLoadedElement<T>(elements, loadedElements, item, itemIndex, parent, collection);
                    });
                }
                index++;
            }

            // Runs once after every item has been added, so batch callbacks and the spatial
            // rebuild see the whole collection.
            CompleteLoadedElements<T>(name, elements, loadedElements, parent, collection);
        }

        private static ElementCollection LoadFromJsonArray(
            JsonElement prop,
            string name,
            LcDocument doc,
            LcObject parent)
        {
            var elements = new ElementCollection();
            List<(LcElement element, int index)> loadedElements = new List<(LcElement, int)>();
            ILcCollection collection = parent as ILcCollection;
            int index = 0;
            foreach (JsonElement itemValue in prop.EnumerateArray()) {
                int itemIndex = index;
                // JSON items always go through TryLoadItem; this path has no tolerateItemErrors
                // option.
                JsonReaderExt.TryLoadItem(name, itemIndex, typeof(LcElement), null, () => {
                    // A foreach iteration variable cannot be passed by ref, so a local copy is
                    // handed to ReadElementObject.
                    JsonElement itemValueCopy = itemValue;
                    LcElement element = ReadJsonElement(ref itemValueCopy, doc);
                    AddLoadedElement<LcElement>(elements, loadedElements, element, itemIndex, parent, collection);
                });
                index++;
            }

            CompleteLoadedElements<LcElement>(name, elements, loadedElements, parent, collection);
            return elements;
        }

        private static T ReadPropertyElement<T>(PropertyObject eleProp, LcDocument doc)
            where T : LcElement
        {
            // Without a statistics object the element is read directly, with no timing overhead.
            TimeSpanStatics timings = LoadManager.TimeSpanStatics;
            if (timings == null) {
                return eleProp.ToElement<T>(doc);
            }

            // The timing key is the serialized "TypeName" entry when the value is a dictionary.
            // Otherwise T's name is used, so an item without TypeName loaded as LcElement is
            // counted under "LcElement".
            string typeName = eleProp.Value is Dictionary<string, PropertyObject> eleProps
                ? eleProps.GetString("TypeName")
                : null;
            typeName ??= typeof(T).Name;
            timings.RecordStart(typeName);
            try {
                return eleProp.ToElement<T>(doc);
            }
            finally {
                timings.RecordEnd(typeName);
            }
        }

        private static LcElement ReadJsonElement(ref JsonElement itemValue, LcDocument doc)
        {
            TimeSpanStatics timings = LoadManager.TimeSpanStatics;
            if (timings == null) {
                return JsonReaderExt.ReadElementObject(ref itemValue, doc);
            }

            // The element's type is only known after reading, so the start time is captured first
            // and both marks are recorded afterward. A null result records nothing.
            DateTime start = DateTime.Now;
            LcElement element = JsonReaderExt.ReadElementObject(ref itemValue, doc);
            if (element != null) {
                string typeName = GetElementTypeName(element);
                timings.RecordStart(typeName, start);
                timings.RecordEnd(typeName);
            }
            return element;
        }

        private static void AddLoadedElement<T>(
            ICollection<T> elements,
            List<(LcElement element, int index)> loadedElements,
            T element,
            int index,
            LcObject parent,
            ILcCollection collection)
            where T : LcElement
        {
            // Null reads are dropped silently and never enter loadedElements, so they get no batch
            // callback.
            if (element == null) {
                return;
            }

            // OnInsertBefore sees the element before it is added to the collection or given its
            // Parent.
            if (collection != null) {
                element.OnInsertBefore(collection);
            }
            elements.Add(element);
            element.Parent = parent;
            loadedElements.Add((element, index));
        }

        private static void CompleteLoadedElements<T>(
            string name,
            ICollection<T> elements,
            List<(LcElement element, int index)> loadedElements,
            LcObject parent,
            ILcCollection collection)
            where T : LcElement
        {
            ElementSpace spaceToRebuild = null;
            ElementCollection elementsToRebuild = null;
            // Only an ElementSpace parent loading into an ElementCollection is rebuilt. Its
            // Elements is pointed at the loaded collection before the batch callbacks run.
            if (parent is ElementSpace space
                && elements is ElementCollection eleCollection) {
                spaceToRebuild = space;
                elementsToRebuild = eleCollection;
                if (!ReferenceEquals(spaceToRebuild.Elements, eleCollection)) {
                    spaceToRebuild.Elements = eleCollection;
                }
            }

            // Each OnBatchInsertAfter is wrapped by LoadCallback, which logs the exception when no
            // SerializationSafetyContext is active, so the remaining elements still get their
            // callback.
            if (collection != null && loadedElements.Count > 0) {
                foreach ((LcElement element, int index) in loadedElements) {
                    string typeName = GetElementTypeName(element);
                    LoadManager.TimeSpanStatics?.RecordStart(typeName);
                    try {
                        LoadCallback(name, index, element, element.OnBatchInsertAfter);
                    }
                    finally {
                        LoadManager.TimeSpanStatics?.RecordEnd(typeName);
                    }
                }
            }

            // Invalid elements are removed first so the rebuilt index contains only elements that
            // could be inserted.
            if (spaceToRebuild != null) {
                RemoveInvalidSpatialElements(name, elementsToRebuild, loadedElements);
                spaceToRebuild.RebuildSpatialIndex();
            }
        }

        /// <summary>
        /// 构建 ElementSpace 的空间索引前，剔除无法加入空间索引的元素，
        /// 避免整个集合因个别损坏元素而加载失败。
        /// </summary>
        private static void RemoveInvalidSpatialElements(
            string section,
            ElementCollection elements,
            List<(LcElement element, int index)> loadedElements)
        {
            // Outside a SerializationSafetyContext no check is made, and the rebuild runs over
            // every loaded element.
            if (elements == null || loadedElements.Count == 0
                || SerializationSafetyContext.Current == null) {
                return;
            }

            // A throwaway global index, used only to test whether each element can be inserted;
            // the space's real index is built by RebuildSpatialIndex.
            IGlobalSpatialIndex index = SpatialIndexFactory.CreateGlobal();
            var invalidElements = new List<LcElement>();
            foreach ((LcElement element, int elementIndex) in loadedElements) {
                try {
                    AddToSpatialIndex(index, element);
                }
                catch (Exception ex) {
                    invalidElements.Add(element);
                    // If ReportLoadIssue returns false, the original exception is rethrown and the
                    // whole load fails.
                    if (!JsonReaderExt.ReportLoadIssue(section, elementIndex, element?.GetType(), element, ex)) {
                        throw;
                    }
                }
            }

            if (invalidElements.Count == 0) {
                return;
            }

            // Removal waits until the loop ends because loadedElements is being enumerated during
            // the check.
            foreach (LcElement invalidElement in invalidElements) {
                elements.Remove(invalidElement);
            }
            loadedElements.RemoveAll(item => invalidElements.Contains(item.element));
        }

        private static void AddToSpatialIndex(IGlobalSpatialIndex index, LcElement element)
        {
            if (element is LcRay || element is LcXLine) {
                index.AddGlobal(element);
            }
            else {
                index.Add(element);
            }
        }

        private static void LoadItem(
            string section,
            int index,
            Type objectType,
            object item,
            bool tolerateItemErrors,
            Action loadItem)
        {
            // The shared TryLoadItem path is used unless errors are tolerated and no safety
            // context is active. In that case a failing item is logged and skipped.
            if (!tolerateItemErrors || SerializationSafetyContext.Current != null) {
                JsonReaderExt.TryLoadItem(section, index, objectType, item, loadItem);
                return;
            }

            try {
                loadItem();
            }
            catch (Exception ex) {
                LcLog.Write(ex);
            }
        }

        private static void LoadCallback(
            string section,
            int index,
            LcElement element,
            Action callback)
        {
            // Without a tolerance flag, callback exceptions outside a safety context are always
            // logged and swallowed.
            if (SerializationSafetyContext.Current != null) {
                JsonReaderExt.TryLoadItem(section, index, element?.GetType(), element, callback);
                return;
            }

            try {
                callback();
            }
            catch (Exception ex) {
                LcLog.Write(ex);
            }
        }

        private static string GetElementTypeName(LcElement element)
        {
            // Prefers the element's Type name and falls back to its runtime class name when Type
            // is null.
            return element.Type?.Name ?? element.GetType().Name;
        }
    }
}
