/*
 * Defines a block: a named element space with a base point, an optional description, an optional
 * parameter set and an optional dynamic definition. ToDictionary and FromDictionary round-trip
 * these fields, and the dynamic definition travels as a JSON string under
 * DynamicDefinitionJsonKey. Clone builds a new block and fills it through Copy, which appends
 * clones of the source elements. Version counts each switch into the Change dirty state. The
 * bounding box is computed on first read and kept until ResetBoundingBox clears it.
 */
using AlbeDor.Core.DynamicBlocks;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Xml.Linq;
using AlbeDor.Core;

namespace AlbeDor.Core.Elements
{
    public class LcBlock : ElementSpace
    {
        /// <summary>与 <see cref="PropertyObject"/> 中扩展块定义的 JSON 键一致。</summary>
        public const string DynamicDefinitionJsonKey = "DynamicDefinitionJson";

        /// <summary>
        /// A null value marks a plain block. Copy replaces it with a clone of the source's
        /// definition, and ToDictionary stores it as JSON.
        /// </summary>
        public LcDynamicBlockDefinition DynamicDefinition { get; set; }

        /// <summary>将 DynamicDefinition 中新增的块参数同步到 ParamSetDef（RFA 已按旧版加载但 JSON 中有新列时）。</summary>
        public void ApplyDynamicParametersToParamSetDefinition()
        {
            // Returns before touching ParamSetDef, so a block without dynamic parameters never
            // gets an empty parameter set created here.
            if (DynamicDefinition?.Parameters == null || DynamicDefinition.Parameters.Count == 0)
                return;
            if (this.ParamSetDef == null)
                CreateParams();
            foreach (var p in DynamicDefinition.Parameters)
            {
                if (string.IsNullOrEmpty(p.Id))
                    continue;
                // Entries already in the set keep their loaded definitions, so only missing ids
                // are added and a repeated call adds nothing.
                if (this.ParamSetDef.Contains(p.Id))
                    continue;
                // The parameter id becomes the Name, and also the DisplayName when no display name
                // is given. Every added parameter is instance-level and user-modifiable.
                var pd = new AlbeDor.Core.ParameterDefinition
                {
                    Name = p.Id,
                    DisplayName = string.IsNullOrEmpty(p.DisplayName) ? p.Id : p.DisplayName,
                    IsInstance = true,
                    UserModifiable = true
                };
                // The kind picks the storage type. Visibility becomes a string holding
                // DefaultString, or "" when that is null. Flip becomes a bool that is true only
                // above 0.5 (1.0 gives true, 0.5 gives false). Every other kind becomes a double
                // holding DefaultValue.
                switch (p.Kind)
                {
                    case AlbeDor.Core.DynamicBlocks.LcDynamicParameterKind.Visibility:
                        pd.DataType = AlbeDor.Core.StorageType.String;
                        pd.Value = p.DefaultString ?? "";
                        break;
                    case AlbeDor.Core.DynamicBlocks.LcDynamicParameterKind.Flip:
                        pd.DataType = AlbeDor.Core.StorageType.Bool;
                        pd.Value = p.DefaultValue > 0.5;
                        break;
                    default:
                        pd.DataType = AlbeDor.Core.StorageType.Double;
                        pd.Value = p.DefaultValue;
                        break;
                }
                this.ParamSetDef.Add(pd);
            }
        }

        /// <summary>
        /// Initializes the block itself first, then every child element with the same document.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            foreach (var element in Elements)
            {
                element.Initilize(document);
            }
        }

        //参数
        public ParameterSetDefinition ParamSetDef { get; private set; }

        public ParameterSetDefinition FriendlyParamSetDef { get; private set; }

        /// <summary>
        /// Replaces any existing set with an empty one, so callers check for null first to avoid
        /// losing merged entries.
        /// </summary>
        public void CreateParams()
        {
            ParamSetDef = new ParameterSetDefinition();
        }

        public int Version { get; set; }
        /// <summary>
        /// Only transitions into Change raise Version. Add and Delete markings leave it unchanged.
        /// </summary>
        public override void OnSetDirtyType(DirtyType oldType, DirtyType newType)
        {
            base.OnSetDirtyType(oldType, newType);
            if (newType == DirtyType.Change)
                Version++;
        }

        public static void Save(LcBlock block, string filePath)
        {
        }

        public static LcBlock Load(string filePath)
        {
            var doc = LoadManager.Load(filePath, false, true);
            return null;
        }

        public LcBlock Clone()
        {
            return (LcBlock)CloneCore();
        }

        /// <summary>
        /// Name is set explicitly because Copy leaves the target's own Name unchanged; Copy then
        /// brings over everything else.
        /// </summary>
        protected override LcObject CloneCore()
        {
            var block = new LcBlock();
            block.Name = Name;
            block.Copy(this);
            return block;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public Vector2 BasePoint { get; set; }

        public bool AllowAttribute { get; set; }

        

        /// <summary>
        /// A null value means the box still has to be computed.
        /// </summary>
        private Box2 boundingBox;
		public Box2 BoundingBox
        {
            get
            {
                // Computed once by GetBoundingBox and reused. Editing elements does not clear it
                // here; ResetBoundingBox must be called.
                if (boundingBox == null)
                {
                    boundingBox = GetBoundingBox();
                }
                return boundingBox;
            }
        }

        public void ResetBoundingBox()
        {
            boundingBox = null;
        }

        /// <summary>
        /// Name and BasePoint are always written. Description is written only when non-empty,
        /// AllowAttribute only when true, and ParamSetDef and the dynamic definition only when
        /// present.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Name", Name);
            dict.Add("BasePoint", BasePoint);
            if (Description != null && Description != string.Empty)
            {
                dict.Add("Description", Description);
            }
            if(AllowAttribute)
            {
                dict.Add("AllowAttribute", AllowAttribute);
            }
            if(ParamSetDef != null)
            {
                dict.Add("ParamSetDef", ParamSetDef);
            }
            if (DynamicDefinition != null)
            {
                // Uses the same shared options that FromDictionary uses to deserialize, so the
                // JSON form matches in both directions.
                var json = JsonSerializer.Serialize(DynamicDefinition, AlbeDor.Core.DynamicBlocks.LcDynamicSerialization.JsonOptions);
                dict.Add(DynamicDefinitionJsonKey, json);
            }
            return dict;
        }

        /// <summary>
        /// Optional keys that are absent leave the current values in place rather than resetting
        /// them.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Name = props.GetString("Name");
            BasePoint = props.GetVector2("BasePoint");
            if (props.ContainsKey("Description"))
            {
                Description = props.GetString("Description");
            }
            if (props.ContainsKey("AllowAttribute"))
            {
                AllowAttribute = props.GetBool("AllowAttribute");
            }
            if (props.ContainsKey("ParamSetDef"))
            {
                // The stored definitions are merged into any existing set instead of replacing it.
                // A null result still leaves an empty set created.
                var paramSetDef = props.GetObjects<ParameterSetDefinition, ParameterDefinition>("ParamSetDef");
                if (ParamSetDef == null)
                    CreateParams();
                if (paramSetDef != null)
                    ParamSetDef.Merge(paramSetDef);
            }
            if (props.ContainsKey(DynamicDefinitionJsonKey))
            {
                var json = props.GetString(DynamicDefinitionJsonKey);
                // A missing or empty JSON string keeps the current DynamicDefinition.
                if (!string.IsNullOrEmpty(json))
                {
                    DynamicDefinition = JsonSerializer.Deserialize<AlbeDor.Core.DynamicBlocks.LcDynamicBlockDefinition>(json, AlbeDor.Core.DynamicBlocks.LcDynamicSerialization.JsonOptions);
                }
            }
        }

        /// <summary>
        /// Appends clones of the source elements to those already present, so copying into a
        /// non-empty block keeps its old elements. The target keeps its own Name (RENAMEBLOCK copies
        /// a definition into a block it has already named).
        /// </summary>
        public void Copy(LcBlock src)
        {
            base.Copy(src);
            BasePoint = src.BasePoint;
            Description = src.Description;
            AllowAttribute = src.AllowAttribute;
            // A source without a parameter set leaves the target's set untouched. Otherwise the
            // source entries are merged into the target's set.
            if (src.ParamSetDef != null)
            {
                if (ParamSetDef == null)
                    CreateParams();
                ParamSetDef.Merge(src.ParamSetDef);
            }
            // Elements are cloned, so later edits in the copy do not touch the source block's
            // elements.
            foreach (var element in src.Elements)
            {
                this.Elements.Add(element.Clone());
            }
            // A null source definition keeps whatever definition the target already had.
            if (src.DynamicDefinition != null)
                DynamicDefinition = src.DynamicDefinition.Clone();
        }
    }
}
