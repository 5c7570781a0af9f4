/*
 * Keeps a process-wide registry of shape and solid providers loaded from plugin DLLs, found by
 * uuid. A lookup through GetDllShapeProvider or GetDllSolidProvider first searches the global
 * collections. On a miss it loads the named DLL once, then looks again. Loading a DLL creates
 * every type in it that implements IDllProviderImporter and asks it for its providers. These are
 * recorded twice: per DLL path in PathProviders, and merged into the global collections. The path
 * and listing methods read these same collections.
 */
using AlbeDor.Compatibility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace AlbeDor.Core
{
    public static class DllProviderManager
    {
        #region 私有成员、静态公开构造函数、静态属性
        /// <summary>
        /// Global collections holding every provider loaded so far; Contains and TryGetValue look
        /// providers up by uuid.
        /// </summary>
        private static ShapeProviderCollection ShapeProviders = new ShapeProviderCollection();
        private static SolidProviderCollection SolidProviders = new SolidProviderCollection();
        /// <summary>
        /// Maps the DLL path exactly as the caller passed it to the providers that DLL supplied. A
        /// path present here means the DLL has already been loaded.
        /// </summary>
        private static Dictionary<string, (ShapeProviderCollection, SolidProviderCollection)> PathProviders =
            new Dictionary<string, (ShapeProviderCollection, SolidProviderCollection)>();
        private static Type ImporterType = typeof(IDllProviderImporter);
        #endregion

        #region 公开属性API

        public static bool HasShapeProvider(string uuid)
        {
            return ShapeProviders.Contains(uuid);
        }
        public static bool HasSolidProvider(string uuid)
        {
            return SolidProviders.Contains(uuid);
        }

        /// <summary>
        /// Scans the loaded DLLs in turn and returns the path of the first one whose shape
        /// providers contain the uuid. Returns null for a null or empty uuid, or when no loaded DLL
        /// has it.
        /// </summary>
        public static string GetShapeProviderPath(string uuid)
        {
            if (!string.IsNullOrEmpty(uuid))
            {
                foreach (var item in PathProviders)
                {
                    if (item.Value.Item1.Contains(uuid))
                    {
                        return item.Key;
                    }
                }

            }
            return null;
        }
        public static string GetSolidProviderPath(string uuid)
        {
            if (!string.IsNullOrEmpty(uuid))
            {
                foreach (var item in PathProviders)
                {
                    if (item.Value.Item2.Contains(uuid))
                    {
                        return item.Key;
                    }
                }
            }
            return null;
        }
        #endregion

        #region 内部处理函数

        private static object lockObj = new object();
        /// <summary>
        /// Copies every item of src into target. KeyedCollection.Add throws if target already holds
        /// the same key, so a uuid supplied twice cannot be registered.
        /// </summary>
        private static void RegistProviders<T>(System.Collections.ObjectModel.KeyedCollection<string, T> src,
            System.Collections.ObjectModel.KeyedCollection<string, T> target)
        {
            foreach (var item in src)
            {
                target.Add(item);
            }
        }
        /// <summary>
        /// A path without ':' is taken relative to the entry assembly's folder. A path with ':'
        /// that does not exist falls back to the file of the same name under BuiltinDllProvider
        /// beside the executable.
        /// </summary>
        private static void RegistProviders(string dllPath)
        {
            string fullPath = dllPath;
            string exeFileFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            if (!dllPath.Contains(":"))
            {
                fullPath = Path.Combine(exeFileFolder, dllPath);

            }
            else if (!File.Exists(dllPath))
            {
                var fileName = Path.GetFileName(dllPath);
                fullPath = Path.Combine(exeFileFolder, @".\BuiltinDllProvider\", fileName);
            }
            var assembly = Assembly.LoadFile(fullPath);

            foreach (TypeInfo type in assembly.DefinedTypes)
            {
                // Activator.CreateInstance needs a public parameterless constructor on each
                // importer type it finds.
                if (type.ImplementedInterfaces.Any(t => t == ImporterType))
                {
                    var instance = Activator.CreateInstance(type);
                    var importer = instance as IDllProviderImporter;
                    var providers = importer.GetImportProviders();
                    RegistProviders(dllPath, providers);
                }
            }
        }
        /// <summary>
        /// The DLL's providers are copied into fresh per-path collections before the path is
        /// recorded. Only then are they merged into the global collections.
        /// </summary>
        private static void RegistProviders(string dllPath, (ShapeProviderCollection shapeProviders, SolidProviderCollection solidProviders) providers)
        {
            ShapeProviderCollection localSProviders = new ShapeProviderCollection();
            RegistProviders<ShapeProvider>(providers.shapeProviders, localSProviders);
            SolidProviderCollection localWProviders = new SolidProviderCollection();
            RegistProviders<SolidProvider>(providers.solidProviders, localWProviders);

            PathProviders.Add(dllPath, (localSProviders, localWProviders));
            RegistProviders<ShapeProvider>(providers.shapeProviders, ShapeProviders);
            RegistProviders<SolidProvider>(providers.solidProviders, SolidProviders);
        }

        #endregion

        #region 接口函数
        public static ShapeProvider GetDllShapeProvider(string dllPath, string uuid)//自动载入需要的位置
        {
            // The lock serialises loading. Monitor locks are re-entrant, so the recursive call
            // below can take it again on the same thread.
            lock (lockObj)
            {
                // The global lookup ignores dllPath, so a uuid already loaded from any DLL is
                // returned straight away.
                if (ShapeProviders.TryGetValue(uuid, out ShapeProvider result))
                {
                    return result;
                }
                if (PathProviders.ContainsKey(dllPath))//已经加载了，还是没找到对应这里只可能抛异常 
                {
                    throw new KeyNotFoundException($"[{dllPath}]找不到[{uuid}]ShapeProvider");
                }
                else//没加载，就加载，正常情况下lib目录都要有一次加载
                {
                    // If the DLL has no importer type, nothing is recorded for dllPath, and the
                    // check below throws.
                    RegistProviders(dllPath);
                    if (!PathProviders.ContainsKey(dllPath))
                    {
                        throw new KeyNotFoundException($"[{dllPath}]找不到[{uuid}]ShapeProvider");
                    }
                }
                // The path is now recorded, so the recursive call either finds the uuid or takes
                // the already-loaded branch and throws. The recursion goes at most one level deep.
                return GetDllShapeProvider(dllPath, uuid);
            }
        }
        public static SolidProvider GetDllSolidProvider(string dllPath, string uuid)
        {
            lock (lockObj)
            {
                if (SolidProviders.TryGetValue(uuid, out SolidProvider result))
                {
                    return result;
                }
                if (PathProviders.ContainsKey(dllPath))
                {
                    throw new KeyNotFoundException($"[{dllPath}]找不到[{uuid}]SolidProvider");
                }
                else
                {
                    RegistProviders(dllPath);
                    if (!PathProviders.ContainsKey(dllPath))
                    {
                        throw new KeyNotFoundException($"[{dllPath}]找不到[{uuid}]SolidProvider");
                    }
                }
                return GetDllSolidProvider(dllPath, uuid);
            }
        }

        /// <summary>
        /// Builds new lists per DLL path, so callers can change the result without touching the
        /// registry.
        /// </summary>
        public static Dictionary<string, List<ShapeProvider>> GetAlDllShapeProviderByDic()
        {
            Dictionary<string, List<ShapeProvider>> dic = new Dictionary<string, List<ShapeProvider>>();
            foreach (var item in PathProviders)
            {
                if (!dic.ContainsKey(item.Key))
                {
                    dic.Add(item.Key, new List<ShapeProvider>());
                }
                dic[item.Key].AddRange(item.Value.Item1);
            }
            return dic;
        }
        /// <summary>
        /// Copies all loaded shape providers, in registration order, into a new collection of the
        /// caller's chosen type.
        /// </summary>
        public static T GetAllShapeProviders<T>() where T : ICollection<ShapeProvider>, new()
        {
            T result = new T();
            foreach (var item in ShapeProviders)
            {
                result.Add(item);
            }
            return result;
        }
        public static T GetAllSolidProviders<T>() where T : ICollection<SolidProvider>, new()
        {
            T result = new T();
            foreach (var item in SolidProviders)
            {
                result.Add(item);
            }
            return result;
        }
        #endregion
    }
}
