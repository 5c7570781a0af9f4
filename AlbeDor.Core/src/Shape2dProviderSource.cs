/*
 * Describes the origin of a 2D shape definition. It adds a linked 3D name and X/Y stretch factors
 * to the base description. For DLL-backed sources it reads the provider, and its thumbnail,
 * through DllProviderManager. It also formats a display label, copies and clones field by field,
 * and serialises its extra fields after the base ones.
 */
using AlbeDor.Core.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AlbeDor.Core
{

    public class Shape2dProviderSource : GeometryProviderSource
    {
        public string Relative3dName { get; set; }
        public override GeometryType Type => GeometryType.Shape2d;
        public double XStretching { get; set; }
        public double YStretching { get; set; }
        /// <summary>
        /// For ExternalDll sources the first read without a thumbnail fills it from the provider.
        /// This may load the DLL and throws KeyNotFoundException if the provider is not found.
        /// </summary>
        public override ImageResource Thumbnail
        {
            get
            {
                if (base.Thumbnail == null && SourceType == GeometrySouceType.ExternalDll)
                {
                    base.Thumbnail = DllProvider.Thumbnail;
                }
                return base.Thumbnail;
            }
            set { base.Thumbnail = value; }
        }
        /// <summary>
        /// Each read goes to DllProviderManager and overwrites Thumbnail with the provider's.
        /// Returns null for any other source type.
        /// </summary>
        public ShapeProvider DllProvider
        {
            get
            {
                if (SourceType == GeometrySouceType.ExternalDll)
                {
                    var provider = DllProviderManager.GetDllShapeProvider(DllPath, DllProviderUuid);
                    this.Thumbnail = provider.Thumbnail;
                    return provider;
                }
                return null;
            }
        }
        /// <summary>
        /// With UseType and Name null and an EmbedDoc default source, this gives "平面-未命名-内嵌文档 (默认)
        /// Rela3D:" followed by Relative3dName.
        /// </summary>
        public override string ToString()
        {
            string def = IsDefault ? "(默认)" : "";
            string use = UseType ?? "平面";
            string sourceType = SourceType switch
            {
                GeometrySouceType.EmbedDoc => "内嵌文档",
                GeometrySouceType.System => "系统",
                GeometrySouceType.ExternalDll => "外部dll",
                GeometrySouceType.EmbedScript => "脚本",
                _ => " ",
            };
            string name = Name ?? "未命名";
            return use + "-" + name + "-" + sourceType + " " + def + " Rela3D:" + Relative3dName;
        }

        /// <summary>
        /// A shallow copy: EmbedDoc is the same document instance. Reading the source's Thumbnail
        /// can trigger a DLL load for ExternalDll sources.
        /// </summary>
        public void Copy(Shape2dProviderSource providerSource)
        {
            Name = providerSource.Name;
            Thumbnail = providerSource.Thumbnail;
            IsDefault = providerSource.IsDefault;
            SourceType = providerSource.SourceType;
            UseType = providerSource.UseType;
            ScriptType = providerSource.ScriptType;
            EmbedDoc = providerSource.EmbedDoc;

            EmbedScript = providerSource.EmbedScript;
            DllProviderUuid = providerSource.DllProviderUuid;
            DllPath = providerSource.DllPath;
            XStretching = providerSource.XStretching;
            YStretching = providerSource.YStretching;
            Relative3dName = providerSource.Relative3dName;
        }
        public Shape2dProviderSource Clone()
        {
            Shape2dProviderSource result = new Shape2dProviderSource();
            result.Copy(this);
            return result;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Relative3dName", Relative3dName);
            dict.Add("XStretching", XStretching);
            dict.Add("YStretching", YStretching);
            return dict;

        }
        /// <summary>
        /// The extra fields are read after the base ones with no key checks.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Relative3dName = props.GetString("Relative3dName");
            XStretching = props.GetDouble("XStretching");
            YStretching = props.GetDouble("YStretching");
        }
        public static Shape2dProviderSource CreateShapePS(string useType, string sourceName, Image image, GeometrySouceType souceType = GeometrySouceType.EmbedDoc)
        {
            // Starts from an embed-doc source, so EmbedDoc is created even when souceType names
            // another source type.
            var result = GeometryProviderSource.CreateEmbedDocProvider(GeometryType.Shape2d) as Shape2dProviderSource;
            result.SourceType = souceType;
            result.UseType = string.IsNullOrEmpty(useType) ? "平面" : useType;
            result.Name = sourceName;
            result.IsDefault = false;
            result.Thumbnail = new ImageResource(image);
            return result;
        }
    }
}
