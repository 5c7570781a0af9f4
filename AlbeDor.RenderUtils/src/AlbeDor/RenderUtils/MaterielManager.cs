/*
 * Caches renderer materials built from document MaterialInfo records. GetRenderMaterial maps a
 * material's HashCode to a render material id. On the first request for a hash code it builds a
 * MeshMultiRenderModeMaterial and stores it in a collection keyed by that id, so equal hash codes
 * share one render material. Each built material gets a Lambert shading material shared per ARGB
 * value. It also gets a texture map when a texture path resolves.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public static class RenderMaterialManager
    {
        /// <summary>
        /// Maps a material's HashCode to a render material id, and that id is the key into
        /// renderMaterials.
        /// </summary>
        static ConcurrentDictionary<int, int> lcMaterialRenderMap = new ConcurrentDictionary<int, int>();//材料插叙

        static RenderMaterialCollection renderMaterials = new RenderMaterialCollection();

        /// <summary>
        /// Lambert materials keyed by shading ARGB, reused by every render material that has the
        /// same shading color.
        /// </summary>
        static ConcurrentDictionary<uint, MeshLambertMaterial> shadingMaterials = new ConcurrentDictionary<uint, MeshLambertMaterial>();

        public static Material GetRenderMaterial(string uuid)
        {
            return GetRenderMaterial(MaterialManager.GetMaterial(uuid));
        }

        static MeshMultiRenderModeMaterial GetMultiRenderModeMaterial(MaterialInfo material)
        {
            // Opacity comes from the color's alpha, and transparent is set so that a partial
            // opacity is honored.
            var shadingMat = shadingMaterials.GetOrAdd(material.ShadingARGB, argb =>
            {
                var c = new Color(argb);
                return new MeshLambertMaterial()
                {
                    color = c,
                    opacity = c.A,
                    transparent = true
                };
            });
            MeshMultiRenderModeMaterial renderMaterial = new MeshMultiRenderModeMaterial()
            {
                ShadingMaterial = shadingMat,
                name = material.Name,
                color = material.Color,
                opacity = material.Opcity,
                transparent = true,
                metalness = material.Metalness,
                roughness = material.Roughness,
                shininess = material.Shininess,
                specular = material.SpecularColor,
                specularColor = material.SpecularColor,
                ior = material.Ior,
                reflectivity = material.Reflectivity,
                iridescence = material.Iridescence,
                iridescenceIOR = material.IridescenceIOR,
                sheen = material.Sheen,
                sheenRoughness = material.SheenRoughness,
                clearcoat = material.Clearcoat,
                clearcoatRoughness = material.ClearcoatRoughness,
                specularIntensity = material.Specularntensity,
                emissive = material.Emissive,
                sheenColor = material.SheenColor,
                envMapIntensity = material.EnvMapIntensity

            };
            //转换为贴图材质，目前仅支持base64和外部贴图，外部贴图不再打包进rull
            var tex = ResolveTextureInfo(material.Map);
            // The main map takes priority. RepeatTexture is tried only when Map is missing or its
            // path does not resolve, and with neither the material has no map.
            if (tex != null)
            {
                renderMaterial.map = TextureManager.GetTexture(tex);
            }
            //如果贴图材质创建失败，使用美颜贴图
            else if (!string.IsNullOrEmpty(material.RepeatTexture))
            {
                var texturePath = ResolveTexturePath(material.RepeatTexture);
                if (texturePath != null)
                {
                    renderMaterial.map = TextureManager.GetTextureQuick(texturePath);
                }
            }
            return renderMaterial;
        }

        public static Material GetRenderMaterial(MaterialInfo material)
        {
            int id = GetRenderMatId(material);
            // KeyedCollection is not thread-safe, so reads and adds share a lock on the
            // collection. The indexer throws if the id is absent.
            lock (renderMaterials)
            {
                return renderMaterials[id];
            }
        }

        // 索引渲染材料id
        static int GetRenderMatId(MaterialInfo material)
        {
            // GetOrAdd builds and registers a material only for a hash code not seen before; later
            // calls return the stored id.
            return lcMaterialRenderMap.GetOrAdd(material.HashCode, hc =>
            {
                //新建材料
                var mat = GetMultiRenderModeMaterial(material);
                lock (renderMaterials)
                {
                    renderMaterials.Add(mat);
                }
                return mat.id;
            });
        }

        private static TextureInfo ResolveTextureInfo(TextureInfo textureInfo)
        {
            if (textureInfo == null)
            {
                return null;
            }

            var texturePath = ResolveTexturePath(textureInfo.Map);
            if (texturePath == null)
            {
                return null;
            }

            // The resolved path is set on the result of Clone rather than on the passed-in
            // textureInfo.
            var tex = textureInfo.Clone();
            tex.Map = texturePath;
            return tex;
        }

        /// <summary>
        /// Blank input gives null, and base64 data passes through unchanged. A rooted path is kept
        /// only if the file exists. A relative path is joined to the executing assembly's
        /// directory, so "textures/a.png" becomes that directory plus textures/a.png, again only if
        /// the file exists, else null.
        /// </summary>
        private static string ResolveTexturePath(string texturePath)
        {
            if (string.IsNullOrWhiteSpace(texturePath))
            {
                return null;
            }

            if (ImageResource.IsBase64(texturePath))
            {
                return texturePath;
            }

            if (Path.IsPathRooted(texturePath))
            {
                return File.Exists(texturePath) ? texturePath : null;
            }

            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var resolvedPath = Path.Combine(baseDir, texturePath);
            return File.Exists(resolvedPath) ? resolvedPath : null;
        }
    }

    /// <summary>
    /// Looks up materials by Material.id; adding a second material whose id is already present
    /// throws.
    /// </summary>
    public class RenderMaterialCollection : System.Collections.ObjectModel.KeyedCollection<int, Material>
    {
        protected override int GetKeyForItem(Material item)
        {
            return item.id;
        }
    }
}
