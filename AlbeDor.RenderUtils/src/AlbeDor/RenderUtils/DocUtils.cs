/*
 * Bridges render geometry and document setup. ToGeometryData copies a BufferGeometry's vertex
 * buffers, indices and groups into a GeometryData. InitDocEnv performs the registration of element
 * types, material, hatch and category data and extra assemblies in a fixed order, with
 * ComponentDefinitionManager initialized last, after every element type and assembly is
 * registered.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public static class DocUtils
    {
        public static GeometryData ToGeometryData(this BufferGeometry geo, bool hasNormal = true)
        {
            GeometryData result = new GeometryData();
            result.Verteics = geo.attributes["position"].array;
            // Indices are always stored as ints: 16-bit index buffers are converted, and all
            // others are read through intArray.
            if(geo.index is Uint16BufferAttribute)
                result.Indics = geo.index.RawArray.ushortToint();
            else
                result.Indics = geo.index.intArray;

            if (geo.hasAttribute("uv"))
                result.Uvs = geo.attributes["uv"].array;
            // Normals are copied only when the attribute exists and hasNormal is true; UVs are
            // copied whenever they exist.
            if (geo.hasAttribute("normal") & hasNormal)
                result.Normals = geo.attributes["normal"].array;
            if (geo.groups != null && geo.groups.Length > 0)
            {
                result.Groups = new GeometryGroup[geo.groups.Length];
                for (int i = 0; i < geo.groups.Count; i++)
                {
                    result.Groups[i] = new GeometryGroup()
                    {
                        Count = geo.groups[i].Count,
                        Start = geo.groups[i].Start,
                        MaterialIndex = geo.groups[i].MaterialIndex,
                        Name = geo.groups[i].Name
                    };
                }
            }
            return result;
        }

        public static void InitDocEnv(List<string> namespaces,
            List<string> assemblyNames, List<ElementType[]> elementTypes)
        {
            LcDocument.RegistElementTypes(BuiltinElementType.All);
            MaterialInfo2dManager.Initialize();
            MaterialManager.Initilize();
            HatchManager.Initilize();
            // Each namespaces entry names a config path relative to the executing assembly's
            // directory, and each is loaded in its own call.
            foreach (var nm in namespaces)
            {
                string location = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                LcCategoryManager.LoadConfig(new string[]
                {
                    System.IO.Path.Combine(location,nm)
                });
            }
            // assemblyNames and elementTypes are paired by index, so elementTypes needs at least
            // as many entries as assemblyNames.
            for (int i = 0; i < assemblyNames.Count; i++)
            {
                LcDocument.RegistElementTypes(elementTypes[i]);
                LcRuntime.RegistAssemblies.Add(assemblyNames[i]);
            }
            ComponentDefinitionManager.Initialize();
        }
    }
}
