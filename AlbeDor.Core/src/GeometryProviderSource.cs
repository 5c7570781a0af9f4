/*
 * Describes where a 2D or 3D geometry definition comes from: an embedded document, a script, an
 * external DLL provider, or the system. ToDictionary and FromDictionary convert the description to
 * and from a property dictionary. Enums are stored by name. Older "EmbedBlock" data is turned into
 * an embedded document on reading. Equals compares shared fields first, then only the fields that
 * matter for the current source type. CreateEmbedDocProvider builds the 2D or 3D subclass with an
 * empty embedded document.
 */
using AlbeDor.Core.Utils;
using System;
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public enum ScriptType
    {
        JavaScript, CShap
    };
    public abstract class GeometryProviderSource : IConvertDictionary
    {
        public string Name { get; set; }
        public virtual ImageResource Thumbnail { get; set; }
        public virtual string ThumbnailBase64 { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Has no setter; each subclass returns its own fixed geometry type.
        /// </summary>
        public virtual GeometryType Type { get; }
        /// <summary>
        /// 提供资源的类型
        /// </summary>
        public GeometrySouceType SourceType { get; set; }
        /// <summary>
        /// 这个对象的用途,目前有窗户、门、柱子、天花板、木制家具、金属家具等，分类目前不固
        /// </summary>
        public string UseType { get; set; }
        public LcDocument EmbedDoc { get; set; }
        public ScriptType ScriptType { get; set; }
        public string EmbedScript { get; set; }
        public string DllPath { get; set; }
        /// <summary>
        /// 对应dll提供的PS UUID
        /// </summary>
        public string DllProviderUuid { get; set; }
        /// <summary>
        /// Uses Add, so a passed-in dictionary that already holds any of these keys makes this
        /// throw. EmbedDoc is written only when present, wrapped so it is converted as a nested
        /// dictionary.
        /// </summary>
        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Name", Name);
            dict.Add("IsDefault", IsDefault);
            dict.Add("Type", Type.ToString());
            dict.Add("SourceType", SourceType.ToString());
            dict.Add("UseType", UseType);
            if (EmbedDoc != null)
            {
                dict.Add("EmbedDoc",new PropertyObject(PropertyObjectType.ConvertDictionary, EmbedDoc));
            }
            dict.Add("ScriptType", ScriptType.ToString());
            dict.Add("EmbedScript", EmbedScript);
            dict.Add("DllPath", DllPath);
            dict.Add("DllProviderUuid", DllProviderUuid);
            dict.Add("Thumbnail", Thumbnail);
            dict.Add("ThumbnailBase64", ThumbnailBase64);
            return dict;
        }
        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Name, IsDefault and the thumbnail keys are optional and keep their current values
            // when absent. SourceType and ScriptType must name a valid enum member, or Enum.Parse
            // throws.
            if (props.ContainsKey("Name"))
            {
                Name = props.GetString("Name");
            }
            if (props.ContainsKey("IsDefault"))
            {
                IsDefault = props.GetBool("IsDefault");
            }
            string sourceTypeStr = props.GetString("SourceType");
            // Older data used "EmbedBlock" as the source type name; it is read as EmbedDoc.
            if (sourceTypeStr == "EmbedBlock")
            {
                sourceTypeStr = "EmbedDoc";
            }
            SourceType = (GeometrySouceType)Enum.Parse(typeof(GeometrySouceType), sourceTypeStr);
            UseType = props.GetString("UseType");
            // The embedded document is read only for EmbedDoc sources. The "EmbedDoc" key wins
            // over a legacy "EmbedBlock" key, whose block elements are copied into the model space
            // of a new document. Other source types leave EmbedDoc as it was.
            if (SourceType == GeometrySouceType.EmbedDoc)
            {
                if (props.ContainsKey("EmbedDoc"))
                {
                    if (TryReadEmbedDocument(props["EmbedDoc"], out var embedDocument))
                    {
                        EmbedDoc = embedDocument;
                    }
                }
                else if (props.ContainsKey("EmbedBlock"))
                {
                    LcDocument migrationDoc = LcDocument.Create();
                    LcBlock blockValue = props.GetLcObject<LcBlock>("EmbedBlock", migrationDoc);
                    if (blockValue != null)
                    {
                        EmbedDoc = migrationDoc;
                        foreach (var entity in blockValue.Elements)
                        {
                            EmbedDoc.ModelSpace.InsertElement(entity);
                        }
                    }
                }
                // Ensures an EmbedDoc source always ends with a document, even when neither key
                // held a readable one.
                if (EmbedDoc == null)
                {
                    EmbedDoc = LcDocument.Create();
                }
            }
            ScriptType = (ScriptType)Enum.Parse(typeof(ScriptType), props.GetString("ScriptType"));
            EmbedScript = props.GetString("EmbedScript");
            DllPath = props.GetString("DllPath");
            DllProviderUuid = props.GetString("DllProviderUuid");
            if (props.ContainsKey("Thumbnail"))
            {
                Thumbnail = props.GetObject<ImageResource>("Thumbnail");
            }
            if (props.ContainsKey("ThumbnailBase64"))
            {
                ThumbnailBase64 = props.GetString("ThumbnailBase64");
            }
        }

        /// <summary>
        /// Accepts a live document, a property dictionary or a non-blank JSON string, and returns
        /// false for anything else, including null. A live document is copied rather than shared.
        /// </summary>
        private static bool TryReadEmbedDocument(PropertyObject embedDocProp, out LcDocument embedDoc)
        {
            embedDoc = null;
            if (embedDocProp == null || embedDocProp.Value == null)
            {
                return false;
            }
            if (embedDocProp.Value is LcDocument embeddedDocument)
            {
                embedDoc = CloneEmbedDocument(embeddedDocument);
                return true;
            }
            if (embedDocProp.Value is Dictionary<string, PropertyObject> embeddedDocumentDict)
            {
                embedDoc = LcDocument.Create();
                embedDoc.FromDictionary(embeddedDocumentDict);
                return true;
            }
            if (embedDocProp.Value is string embeddedDocJson && !string.IsNullOrWhiteSpace(embeddedDocJson))
            {
                embedDoc = LoadManager.FromJsonString(embeddedDocJson);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies by writing the source to a dictionary and reading it into a new document.
        /// </summary>
        private static LcDocument CloneEmbedDocument(LcDocument sourceDoc)
        {
            LcDocument cloneDoc = LcDocument.Create();
            cloneDoc.FromDictionary(sourceDoc.ToDictionary());
            return cloneDoc;
        }

        /// <summary>
        /// 创建一个基于内嵌文档的几何提供程序（Shape2d 或 Solid3d）
        /// </summary>
        public static GeometryProviderSource CreateEmbedDocProvider(GeometryType type)
        {
            // Any type other than Shape2d yields a Solid3d source.
            GeometryProviderSource source = type == GeometryType.Shape2d
                ? (GeometryProviderSource)new Shape2dProviderSource()
                : new Solid3dProviderSource();
            source.EmbedDoc = LcDocument.Create();
            source.SourceType = GeometrySouceType.EmbedDoc;
            return source;
        }

        public override bool Equals(object obj)
        {
            if (obj is GeometryProviderSource source && Name == source.Name && IsDefault == source.IsDefault &&
                Thumbnail?.Src == source.Thumbnail?.Src && Type == source.Type && UseType == source.UseType && SourceType == source.SourceType)
            {
                // ExternalDll compares only DllPath, not DllProviderUuid. EmbedDoc compares only
                // the model-space element count and GlobalDef. Source types not listed here are
                // never equal.
                switch (SourceType)
                {
                    case GeometrySouceType.ExternalDll:
                        return DllPath == source.DllPath;
                    case GeometrySouceType.EmbedScript:
                        return EmbedScript == source.EmbedScript;
                    case GeometrySouceType.EmbedDoc:
                        return EmbedDoc.ModelSpace.Elements?.Count == source.EmbedDoc.ModelSpace.Elements?.Count && EmbedDoc.GlobalDef.Equals(source.EmbedDoc.GlobalDef);
                    case GeometrySouceType.System:
                        return true;
                }
            }
            return false;
        }
    }
}
