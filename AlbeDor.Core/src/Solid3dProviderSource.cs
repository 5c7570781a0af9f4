/*
 * Describes the origin of a 3D solid definition and adds a linked 2D name to the base description.
 * DLL-backed sources get their provider and thumbnail lazily through DllProviderManager. It
 * formats a display label and copies and clones field by field. GetClipArea collects clip-area
 * profiles from an embedded document. Relative2dName is serialised after the base fields.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core.Utils;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class Solid3dProviderSource : GeometryProviderSource
    {
        public string Relative2dName { get; set; }
        public override GeometryType Type => GeometryType.Solid3d;

        /// <summary>
        /// For ExternalDll sources the first read without a thumbnail loads the solid provider,
        /// which can throw KeyNotFoundException.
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
        /// Each read goes through DllProviderManager and overwrites Thumbnail with the provider's.
        /// Returns null unless the source is ExternalDll.
        /// </summary>
        public SolidProvider DllProvider
        {
            get
            {
                if (SourceType == GeometrySouceType.ExternalDll)
                {
                    var provider = DllProviderManager.GetDllSolidProvider(DllPath, DllProviderUuid);
                    this.Thumbnail = provider.Thumbnail;
                    return provider;
                }
                return null;
            }
        }

        public override string ToString()
        {
            string def = IsDefault ? "(默认)" : "";
            // A null UseType is shown as "设计"; the label ends with " Rela2D:" and the linked 2D
            // name.
            string use = UseType ?? "设计";
            string sourceType = SourceType switch
            {
                GeometrySouceType.EmbedDoc => "内嵌文档",
                GeometrySouceType.System => "系统",
                GeometrySouceType.ExternalDll => "外部dll",
                GeometrySouceType.EmbedScript => "脚本",
                _ => " ",
            };
            string name = Name ?? "未命名";
            return use + "-" + name + "-" + sourceType + " " + def + " Rela2D:" + Relative2dName;
        }

        /// <summary>
        /// A shallow copy: EmbedDoc is shared with the source.
        /// </summary>
        public void Copy(Solid3dProviderSource providerSource)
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
            Relative2dName = providerSource.Relative2dName;
        }
        public Solid3dProviderSource Clone()
        {
            Solid3dProviderSource result = new Solid3dProviderSource();
            result.Copy(this);
            return result;
        }
        /// <summary>
        /// Only EmbedDoc sources give areas: every LcProfile3d whose ProfileType includes the
        /// ClipArea flag. Each profile is cloned so callers cannot change the document. Other
        /// sources give an empty array.
        /// </summary>
        public Profile2[] GetClipArea()
        {

            if (SourceType == GeometrySouceType.EmbedDoc)
            {
                List<Profile2> areas = new List<Profile2>();
                foreach (var element in EmbedDoc.ModelSpace.Elements)
                {
                    if (element is LcProfile3d LcProfile3d && LcProfile3d.ProfileType.HasFlag(Profile3dType.ClipArea))
                    {
                        areas.Add(LcProfile3d.Profile2d.Clone() as Profile2);
                    }
                }
                return areas.ToArray();
            }
            return new Profile2[0];
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Relative2dName", Relative2dName);
            return dict;
        }
        /// <summary>
        /// Relative2dName is read after the base fields without a key check.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Relative2dName = props.GetString("Relative2dName");
        }

    }
}
