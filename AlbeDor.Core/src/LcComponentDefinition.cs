/*
 * Describes a reusable building component: its identity, its category, its parameter definitions,
 * and the geometry and material providers used to draw it. Per-symbol parameter values sit in
 * PreSymbols and in the ParamSymbolValue lookup, which point at the same TypeParameterSet objects;
 * SetSymbolValue and GetValue create a missing symbol entry the first time an id is used.
 * Definitions persist through ToDictionary/FromDictionary, and Copy and CloneCore are built on
 * that round trip. CloneForDocumentUse copies fields one by one instead. The static OnChanged
 * walks a document and refreshes every component instance whose definition is in a changed set.
 */
using AlbeDor.MathLib;
using AlbeDor.Compatibility;
using System;
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.IO;
using System.Text.Json;

namespace AlbeDor.Core
{
    #region 组件定义内容
    public abstract class LcComponentDefinition : LcObject
    {
        public LcComponentDefinition()
            : base()
        {

        }
        /// <summary>
        /// Resolves the category key through LcCategoryManager and then chains to the
        /// category-based constructor, so that key must resolve to a category.
        /// </summary>
        public LcComponentDefinition(string uuid, string name, string catekey, string subCategoryName)
            : this(uuid, name, LcCategoryManager.GetCategory(catekey), subCategoryName)
        {

        }


        /// <summary>
        /// The category must be non-null, because Major is copied from category.Major before any
        /// other field is set.
        /// </summary>
        public LcComponentDefinition(string uuid, string name, LcCategory category, string subCategoryName)
            : this()
        {
            this.Uuid = uuid;
            this.Major = category.Major;
            this.Name = name;
            this.Category = category;
            this.SubCategoryName = subCategoryName;
        }
        public string Uuid { get; set; }
        public string Major { get; set; }
        public string Name { get; set; }

        public string DisplayName { get; set; }
        public string ClassName { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }

        public LcCategory Category { get; set; }
        public string CategoryName
        {
            get { return Category?.Name; }
        }

        public string SubCategoryName { get; set; }
        public ImageResource Thumbnail { get; set; }

        public string FilePath { get; set; }
        /// <summary>
        /// Library is the default origin. FromType is not written by ToDictionary, so a definition
        /// restored from a dictionary keeps this default; only CloneForDocumentUse carries it over.
        /// </summary>
        public FromType FromType { get; set; } = FromType.Library;
        public ListEx<LcComponentSymbol> PreSymbols { get; set; } = new ListEx<LcComponentSymbol>();
        public string Commands { get; set; }
        public string Features { get; set; }

        /// <summary>
        /// Excluded from System.Text.Json output and never written by ToDictionary. It holds a
        /// value only after LoadConnectionTemplate runs or CloneForDocumentUse shares it.
        /// </summary>
        [JsonIgnore]
        public ConnectionTemplate ConnTemplate { get; private set; }
        /// <summary>
        /// Reads &lt;AppContext.BaseDirectory&gt;/ConnTemplate/&lt;Uuid&gt;.json. When Uuid is
        /// empty or the file does not exist, it returns without touching ConnTemplate, so an
        /// earlier value is kept.
        /// </summary>
        public void LoadConnectionTemplate()
        {
            if (string.IsNullOrEmpty(Uuid)) return;
            string baseDir = AppContext.BaseDirectory;
            string path = Path.Combine(baseDir, "ConnTemplate", Uuid + ".json");
            if (!File.Exists(path)) return;
            using (FileStream fs = File.OpenRead(path))
            {
                ConnTemplate = JsonSerializer.Deserialize<ConnectionTemplate>(fs);
            }
        }

        /// <summary>
        /// Cache behind PropertyDefs. It is built on first read and never cleared, so
        /// BuiltInPropertyDefs and ExtPropertyDefs set after that first read have no effect on it.
        /// </summary>
        ParameterSetDefinition _properties;
        public ParameterSetDefinition PropertyDefs
        {
            get
            {
                if (_properties == null)
                {
                    _properties = new ParameterSetDefinition();
                    // Built-in definitions go in first. An extension definition with the same name
                    // then replaces the built-in one instead of being added twice.
                    if (BuiltInPropertyDefs != null && BuiltInPropertyDefs.Count > 0)
                        foreach (var v in BuiltInPropertyDefs.ToListEx())
                            _properties.Add(v);
                    if (ExtPropertyDefs != null)
                        foreach (var v in ExtPropertyDefs)
                        {
                            if (_properties.Contains(v.Name))
                                _properties.Remove(v.Name);
                            _properties.Add(v);
                        }
                }
                return _properties;
            }
        }
        /// <summary>
        /// This set is the one that is serialized and compared in Equals, and the symbol methods
        /// below read their defaults and definitions from it. The merged PropertyDefs view plays no
        /// part in any of that.
        /// </summary>
        public ParameterSetDefinition PropertyDefs2 { get; } = new ParameterSetDefinition();
        public ParameterSetDefinition BuiltInPropertyDefs { get; set; }
        public ParameterSetDefinition ExtPropertyDefs { get; set; }

        /// <summary>
        /// Maps a symbol Uuid to that symbol's TypeParameterSet. Entries are added lazily by
        /// SetSymbolValue and GetValue, using the same set object that the matching PreSymbols
        /// entry holds.
        /// </summary>
        public Dictionary<string, LcParameterSet> ParamSymbolValue { get; set; } = new Dictionary<string, LcParameterSet>();
        public Dictionary<string, ShapeProvider> ShapeProviders { get; set; }
        public List<Shape2dProviderSource> Shape2dProviders { get; } = new List<Shape2dProviderSource>();
        public List<Solid3dProviderSource> Solid3dProviders { get; } = new List<Solid3dProviderSource>();
        public Vector3 Origin { get; set; } = new Vector3();


        /// <summary>
        /// The four material fields are written by ToDictionary only when set or non-empty.
        /// FromDictionary overwrites them only when their key is present, so an older file leaves
        /// the current values in place.
        /// </summary>
        public string AlternateMaterial2d;
        public string AlternateMaterial3d;
        public Dictionary<string, string> DefaultMaterials2d = new Dictionary<string, string>();
        public Dictionary<string, string> DefaultMaterials3d = new Dictionary<string, string>();

        /// <summary>
        /// Visits every block and then the model space, so instances placed inside block
        /// definitions are refreshed as well.
        /// </summary>
        public static void OnChanged(IEnumerable<LcComponentDefinition> defs, LcDocument doc)
        {
            foreach (LcBlock b in doc.Blocks)
                OnChanged(defs, b);
            OnChanged(defs, doc.ModelSpace);
        }
        public static void OnChanged(IEnumerable<LcComponentDefinition> defs, IElementSet eleSet)
        {
            // An element that is itself an IElementSet is recursed into and never tested as an
            // instance.
            foreach (LcElement ele in eleSet.Elements)
            {
                if (ele is IElementSet subSet)
                    OnChanged(defs, subSet);
                else if (ele is IComponentInstance comIns)
                {
                    // The cast to object makes this a reference comparison, which bypasses the
                    // content-based Equals override below. Only instances that hold one of these
                    // exact definition objects are refreshed.
                    if (defs.Any(x => (object)x == comIns.Definition))
                    {
                        // The cache is reset before the change notification, so handlers of the
                        // notification see values rebuilt from the updated definition.
                        comIns.ResetCache();
                        ele.OnPropertyChangedAfter("LcComponentDefinition", comIns.Definition, comIns.Definition);
                    }
                }
            }
        }

        /// <summary>
        /// The base class returns null; derived definitions can override this to supply a parameter
        /// provider for an instance.
        /// </summary>
        public virtual ParameterProvider CreateParameterProvider(IComponentInstance component)
        {
            return null;
        }

        public virtual string GetParameterEditor(IComponentInstance component)
        {
            return null;
        }

        /// <summary>
        /// 从文件加载之前， 指定构件定义的Json序列化的类型，以及进行版本升级
        /// </summary>
        /// <param name="props"></param>
        /// <param name="serializationVersion"></param>
        public virtual void PreprocessBeforeLoad(Dictionary<string, PropertyObject> props, string serializationVersion)
        {

        }



        /// <summary>
        /// Splits PropertyDefs2 by IsInstance. GetTypeParams returns the complement, so between
        /// them the two methods cover every definition exactly once.
        /// </summary>
        public ParameterSetDefinition GetInstanceParams()
        {
            var ret = new ParameterSetDefinition();
            PropertyDefs2.Where(x => x.IsInstance).ToList().ForEach(x => ret.Add(x));
            return ret;
        }
        public ParameterSetDefinition GetTypeParams()
        {
            var ret = new ParameterSetDefinition();
            PropertyDefs2.Where(x => !x.IsInstance).ToList().ForEach(x => ret.Add(x));
            return ret;
        }

        /// <summary>
        /// 修改符号的名称
        /// </summary>
        /// <param name="symbolId"></param>
        /// <param name="symbolName"></param>
        public void SetSymbolName(string symbolId, string symbolName)
        {
            var symbol = PreSymbols.FirstOrDefault(x => x.Uuid == symbolId);
            if (symbol != null)
                symbol.Name = symbolName;
        }


        /// <summary>
        /// 获取项目参数配置
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public ParameterSetDefinition GetProjectParams(LcDocument document)
        {
            var cateName = this.CategoryName;
            var subCateName = this.SubCategoryName;
            var nameSpace = this.Category.NameSpace.Name;
            ParameterSetDefinition parms = new ParameterSetDefinition();
            if (document != null)
            {
                var projectParams = document.ProjectParams;
                string key1 = nameSpace + "_" + cateName + "_" + subCateName;
                string key2 = nameSpace + "_" + cateName;
                string key3 = nameSpace;
                if (projectParams.TryGetValue(key1, out ParameterSetDefinition parms1))
                {
                    parms.Merge(parms1);
                }
                if (projectParams.TryGetValue(key2, out ParameterSetDefinition parms2))
                {
                    parms.Merge(parms2);
                }
                if (projectParams.TryGetValue(key3, out ParameterSetDefinition parms3))
                {
                    parms.Merge(parms3);
                }
                // When a document is given, a set is returned even if no key matched. Null comes
                // back only when there is no document.
                return parms;
            }
            return null;
        }
        
        /// <summary>
        /// 设置预览参数值
        /// </summary>
        /// <param name="lcDocument">设置参数的文档</param>
        /// <param name="symbolId">图块ID</param>
        /// <param name="propertyNumber">参数编号</param>
        /// <param name="value">参数值</param>
        public void SetInstanceDefValue(LcDocument lcDocument, string symbolId, int propertyNumber, Object value)
        {
            //设置预览构件参数值
            if (lcDocument?.ModelSpace?.Elements != null)
            {
                var listFromChanged = lcDocument.ModelSpace.Elements.Where(x => x is LcComponentInstance ins && ins.Definition?.Uuid == this.Uuid
                                && (string.IsNullOrWhiteSpace(symbolId) || ins.Sysmbol?.Uuid == symbolId)).Cast<LcComponentInstance>().ToList();
                foreach (var ins in listFromChanged)
                {
                    ins.SetProps((propertyNumber, value));
                }
            }

            // Runs even when the document has no model space, so the stored default or symbol
            // value is still updated.
            SetSymbolValueById(symbolId, propertyNumber, value, lcDocument);
        }

        /// <summary>
        /// 设置构件定义类型的参数值
        /// </summary>
        /// <param name="symbolId">图块ID</param>
        /// <param name="propertyNumber">参数编号</param>
        /// <param name="value">参数值</param>
        public void SetSymbolValueById(string symbolId, int propertyNumber, Object value, LcDocument doc)
        {
            // Resolves the numeric id to a name through PropertyDefs2. An id not defined there
            // changes nothing, including the symbol value.
            var def = PropertyDefs2.FirstOrDefault(x => x.Id == propertyNumber);
            if (def != null)
                SetSymbolValue(symbolId, def.Name, value, doc);
        }

        /// <summary>
        /// 设置构件定义类型的参数值
        /// </summary>
        /// <param name="symbolId">图块ID</param>
        /// <param name="paramName">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="doc">所属文档</param>
        public void SetSymbolValue(string symbolId, string paramName, Object value, LcDocument doc)
        {
            // With no symbol id, the definition-level default in PropertyDefs2 is changed, and no
            // symbol entry is created.
            if (string.IsNullOrEmpty(symbolId))
            {
                var define = PropertyDefs2.FirstOrDefault(x => x.Name == paramName);
                if (define != null)
                {
                    define.Value = value;
                }
                return;
            }

            // The first write for an id creates the symbol if needed and registers its
            // TypeParameterSet. The symbol is created with the given document, whereas GetValue
            // passes null when it creates one.
            if (!ParamSymbolValue.TryGetValue(symbolId, out var parameters))
            {
                var symbol = PreSymbols.FirstOrDefault(x => x.Uuid == symbolId);
                if (symbol == null)
                {
                    //设置图块参数值时，还没有图块参数值，首次创建
                    symbol = new LcComponentSymbol(this, doc) { Uuid = symbolId };
                    PreSymbols.Add(symbol);
                    ParamSymbolValue.Add(symbol.Uuid, symbol.TypeParameterSet);
                }
                else
                {
                    ParamSymbolValue.Add(symbolId, symbol.TypeParameterSet);
                }
            }
            if (ParamSymbolValue.TryGetValue(symbolId, out var newParam))
            {
                //判读图块参数集中是否包含当要修改的参数，如果没有就创建一个
                if (!newParam.Definition.TryGetValue(paramName, out var symbolParam) && PropertyDefs2.TryGetValue(paramName, out var paramDef))
                {
                    newParam.Definition.Add(paramDef);
                }

                if (newParam.Definition.TryGetValue(paramName, out ParameterDefinition define) && define != null)
                {
                    string name = define.Name;
                    //判断图块参数值中是否有当前需要修改的参数，如果没有就创建一个
                    GetValue(symbolId, name);
                    newParam.SetValue(name, value);
                }
            }
        }

        /// <summary>
        /// 获取图块的参数值
        /// </summary>
        /// <param name="symbolId">图块ID</param>
        /// <param name="valueName">参数名称</param>

        public Object GetValue(string symbolId, string valueName)
        {
            if (string.IsNullOrEmpty(symbolId))
            {
                var define = PropertyDefs2.FirstOrDefault(x => x.Name == valueName);
                return define?.Value;

            }

            if (!ParamSymbolValue.TryGetValue(symbolId, out var parameters))
            {
                var symbol = PreSymbols.FirstOrDefault(x => x.Uuid == symbolId);
                if (symbol == null)
                {
                    //设置图块参数值时，还没有图块参数值，首次创建
                    symbol = new LcComponentSymbol(this, null);
                    symbol.Uuid = symbolId;
                    PreSymbols.Add(symbol);
                    ParamSymbolValue.Add(symbol.Uuid, symbol.TypeParameterSet);

                }
                else
                {
                    ParamSymbolValue.Add(symbolId, symbol.TypeParameterSet);
                }
            }
            if (ParamSymbolValue.TryGetValue(symbolId, out var newParam))
            {
                //判读图块参数集中是否包含当要修改的参数，如果没有就返回空
                if (!newParam.Definition.TryGetValue(valueName, out ParameterDefinition define))
                {
                    return null;
                }

                if (newParam.Definition.TryGetValue(valueName, out ParameterDefinition newDef) && newDef != null)
                {
                    // A name that the symbol's own definition set does not hold returns null. It
                    // does not fall back to the PropertyDefs2 default.
                    return newParam[valueName]; ;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取指定符号的参数
        /// </summary>
        /// <param name="symbolUuid"></param>
        public ParameterSetDefinition GetSymbolDefs(string symbolUuid)
        {
            var parms = PropertyDefs2.Clone();
            foreach (var item in parms)
            {
                item.Value = GetValue(symbolUuid, item.Name);
            }
            return parms;
        }

    


        /// <summary>
        /// 获取构件定义键值
        /// </summary>
        /// <returns></returns>
        public string GetCateName() 
        {
            var mainCategory = Category.NameSpace.Name;
            var subCategory = CategoryName;
            var tSubCategoryName = SubCategoryName;
            return mainCategory + "_" + subCategory + "_" + tSubCategoryName ;
        }



        /// <summary>
        /// Optional entries such as ClassName and the materials are written only when set, and
        /// FromDictionary checks for their keys before reading them. Category is stored by its key
        /// and resolved again on load.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Uuid", Uuid);
            dict.Add("Major", Major);
            dict.Add("Name", Name);
            dict.Add("DisplayName", DisplayName);
            dict.Add("Description", Description);
            dict.Add("Manufacturer", Manufacturer);
            dict.Add("Version", Version);
            dict.Add("Category", Category?.Key);
            dict.Add("FilePath", FilePath);
            dict.Add("Thumbnail", Thumbnail);
            dict.Add("SubCategoryName", SubCategoryName);
            dict.Add("Origin", Origin);
            dict.Add("Commands", Commands);
            dict.Add("Features", Features);
            dict.Add("PropertyDefs2", PropertyDefs2);
            dict.Add("Shape2dProviders", Shape2dProviders);
            dict.Add("Solid3dProviders", Solid3dProviders);
            if(!string.IsNullOrEmpty(ClassName))
                dict.Add("ClassName", ClassName);
            if (DefaultMaterials2d?.Count > 0)
                dict.Add("DefaultMaterials2d", DefaultMaterials2d);
            if (DefaultMaterials3d?.Count > 0)
                dict.Add("DefaultMaterials3d", DefaultMaterials3d);
            if (AlternateMaterial2d != null)
                dict.Add("AlternateMaterial2d", AlternateMaterial2d);
            if (AlternateMaterial3d != null)
                dict.Add("AlternateMaterial3d", AlternateMaterial3d);
            dict.Add("PreSymbols", PreSymbols);
            dict.Add("ParamSymbolValue", ParamSymbolValue);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // The base fields load first. Every value read after that overwrites the current one
            // whether or not its key is present, except for the fields guarded by ContainsKey.
            base.FromDictionary(props);
            Uuid = props.GetString("Uuid");
            Major = props.GetString("Major");
            Name = props.GetString("Name");
            DisplayName = props.GetString("DisplayName");
            Description = props.GetString("Description");
            Manufacturer = props.GetString("Manufacturer");
            Version = props.GetString("Version");
            if(props.ContainsKey("ClassName"))
                ClassName = props.GetString("ClassName");

            var cateKey = props.GetString("Category");
            Category = LcCategoryManager.GetCategory(cateKey);
            // A category key that does not resolve falls back to the "__默认__" category of a fixed
            // namespace, so a loaded definition always ends up with some category.
            if (Category == null)
            {
                var ns = LcCategoryManager.NameSpaces.FirstOrDefault(x => x.Name == "建筑施工图设计");
                Category = LcCategoryManager.AllCategories[ns.Name + ".__默认__"];
            }
            if (props.ContainsKey("FilePath"))
                FilePath = props.GetString("FilePath");
            Thumbnail = props.GetObject<ImageResource>("Thumbnail");
            SubCategoryName = props.GetString("SubCategoryName");
            Origin = props.GetVector3("Origin");
            Commands = props.GetString("Commands");
            Features = props.GetString("Features");
            var ps = props.GetObjects<ParameterSetDefinition, ParameterDefinition>("PropertyDefs2");
            // Each collection is cleared and refilled in place, because PropertyDefs2 and the
            // provider lists are get-only properties.
            PropertyDefs2.Clear();
            PropertyDefs2.Merge(ps);

            var shape2dProviders = props.GetObjects<List<Shape2dProviderSource>, Shape2dProviderSource>("Shape2dProviders");
            Shape2dProviders.Clear();
            Shape2dProviders.AddRange(shape2dProviders);

            var shape3dProviders = props.GetObjects<List<Solid3dProviderSource>, Solid3dProviderSource>("Solid3dProviders");
            Solid3dProviders.Clear();
            Solid3dProviders.AddRange(shape3dProviders);
            if (props.ContainsKey("AlternateMaterial2d"))
                AlternateMaterial2d = props.GetString("AlternateMaterial2d");
            if (props.ContainsKey("AlternateMaterial3d"))
                AlternateMaterial3d = props.GetString("AlternateMaterial3d");
            if (props.ContainsKey("DefaultMaterials2d"))
                DefaultMaterials2d = props.GetDictionary("DefaultMaterials2d").ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
            if (props.ContainsKey("DefaultMaterials3d"))
                DefaultMaterials3d = props.GetDictionary("DefaultMaterials3d").ToDictionary(kv => kv.Key, kv => kv.Value.ToString());

            var preSymbols = props.GetObjects<List<LcComponentSymbol>, LcComponentSymbol>("PreSymbols");
            this.PreSymbols.Clear();
            this.PreSymbols.AddRange(preSymbols);
        }

        /// <summary>
        /// The concrete type that CloneCore and CloneForDocumentUse instantiate. It must be an
        /// LcComponentDefinition subtype with a parameterless constructor. It is not serialized, so
        /// Copy carries it over by hand.
        /// </summary>
        public Type ComClassType { get; set; }

        public LcComponentDefinition Clone()
        {
            return CloneCore() as LcComponentDefinition;
        }

        protected override LcObject CloneCore()
        {
            // Without ComClassType the clone is a GeneralComponentDefinition, whatever the runtime
            // type of this object. The data is then copied through the dictionary round trip in
            // Copy.
            LcComponentDefinition componentDef = new GeneralComponentDefinition();
            if (ComClassType != null)
            {
                componentDef = Activator.CreateInstance(ComClassType) as LcComponentDefinition;
            }
            return componentDef.Copy(this);
        }

        /// <summary>
        /// Unlike Clone, this copies field by field. Category, Thumbnail, ConnTemplate,
        /// BuiltInPropertyDefs, ExtPropertyDefs, ShapeProviders and each SymbolParameterProvider
        /// are shared with the source. PropertyDefs2, the material dictionaries, symbol parameter
        /// sets and provider sources are cloned or copied. The PropertyDefs cache is not copied, so
        /// the clone rebuilds it from the shared built-in and extension sets.
        /// </summary>
        public virtual LcComponentDefinition CloneForDocumentUse()
        {
            LcComponentDefinition componentDef = new GeneralComponentDefinition();
            if (ComClassType != null)
            {
                componentDef = Activator.CreateInstance(ComClassType) as LcComponentDefinition;
            }
            componentDef.Uuid = this.Uuid;
            componentDef.Major = this.Major;
            componentDef.Name = this.Name;
            componentDef.DisplayName = this.DisplayName;
            componentDef.ClassName = this.ClassName;
            componentDef.Description = this.Description;
            componentDef.Manufacturer = this.Manufacturer;
            componentDef.Version = this.Version;

            componentDef.Category = this.Category;
            componentDef.SubCategoryName = this.SubCategoryName;
            componentDef.Origin = this.Origin;
            componentDef.Thumbnail = this.Thumbnail;
            componentDef.FilePath = this.FilePath;
            componentDef.FromType = this.FromType;
            componentDef.Commands = this.Commands;
            componentDef.Features = this.Features;

            componentDef.ComClassType = this.ComClassType;
            componentDef.ConnTemplate = this.ConnTemplate;

            componentDef.BuiltInPropertyDefs = this.BuiltInPropertyDefs;
            componentDef.ExtPropertyDefs = this.ExtPropertyDefs;

            componentDef.ShapeProviders = this.ShapeProviders;

            componentDef.AlternateMaterial2d = this.AlternateMaterial2d;
            componentDef.AlternateMaterial3d = this.AlternateMaterial3d;
            componentDef.DefaultMaterials2d = this.DefaultMaterials2d?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>();
            componentDef.DefaultMaterials3d = this.DefaultMaterials3d?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>();

            componentDef.PropertyDefs2.Merge(this.PropertyDefs2.Clone());
            // Each symbol is rebuilt with a cloned TypeParameterSet, so values set on a symbol in
            // the copy do not reach the source definition.
            componentDef.PreSymbols = new ListEx<LcComponentSymbol>();
            foreach (var v in PreSymbols)
            {
                LcComponentSymbol symbol = new LcComponentSymbol()
                {
                    Uuid = v.Uuid,
                    Name = v.Name,
                    SymbolParameterProvider = v.SymbolParameterProvider,
                    TypeParameterSet = v.TypeParameterSet?.Clone()
                };
                componentDef.PreSymbols.Add(symbol);
            }
            // An entry whose symbol was copied above reuses that symbol's cloned TypeParameterSet,
            // so in the copy writes through either path reach the same parameter set.
            componentDef.ParamSymbolValue = ParamSymbolValue?.ToDictionary(kv => kv.Key, kv => componentDef.PreSymbols.FirstOrDefault(s => s.Uuid == kv.Key)?.TypeParameterSet ?? kv.Value?.Clone()) ?? new Dictionary<string, LcParameterSet>();

            componentDef.Shape2dProviders.Clear();
            componentDef.Shape2dProviders.AddRange(Shape2dProviders.Select(x=>x?.Clone()).Where(x=>x != null));

            componentDef.Solid3dProviders.Clear();
            componentDef.Solid3dProviders.AddRange(Solid3dProviders.Select(x => x?.Clone()).Where(x => x != null));

            return componentDef;
        }

        /// <summary>
        /// Provider sources are deduplicated by provider Uuid alone. A second call with a different
        /// dllPath for the same provider is ignored. The method returns this so that calls can be
        /// chained.
        /// </summary>
        public LcComponentDefinition AddShapeProvider(string dllPath, ShapeProvider provider)
        {
            if (!Shape2dProviders.Any(s => s.DllProviderUuid == provider.Uuid))
            {
                Shape2dProviders.Add(new Shape2dProviderSource()
                {
                    DllPath = dllPath,
                    DllProviderUuid = provider.Uuid
                });
            }
            return this;
        }

        public LcComponentDefinition AddSolidProvider(string dllPath, SolidProvider provider)
        {
            if (!Solid3dProviders.Any(s => s.DllProviderUuid == provider.Uuid))
            {
                Solid3dProviders.Add(new Solid3dProviderSource()
                {
                    DllPath = dllPath,
                    DllProviderUuid = provider.Uuid
                });
            }
            return this;
        }

        /// <summary>
        /// Only data that passes through ToDictionary and FromDictionary is copied. FromType,
        /// ConnTemplate, the built-in and extension property sets, and ShapeProviders keep the
        /// target's current values.
        /// </summary>
        public LcComponentDefinition Copy(LcComponentDefinition src)
        {
            var dict = src.ToDictionary();
            this.FromDictionary(dict);
            this.ComClassType = src.ComClassType;
            return this;
        }

        /// <summary>
        /// Joins the category key and the subcategory with no separator, then appends "." and
        /// DisplayName, or Uuid when DisplayName is null. For example, category key "K",
        /// subcategory "S", no display name and Uuid "u1" give "KS.u1". A null Category adds
        /// nothing at the front.
        /// </summary>
        public string Key
        {
            get
            {
                return Category?.Key + SubCategoryName + "." + (DisplayName ?? Uuid);
            }
        }

        public override bool Equals(object obj)
        {
            if (obj is LcComponentDefinition def)
            {
                // Two definitions count as equal when key, origin, description, display name,
                // category and PropertyDefs2 match, the provider counts are equal, and at least
                // one provider of each non-empty kind matches.
                if (def.Key == this.Key
                    && def.Origin == this.Origin
                    && def.Description == this.Description
                    && def.DisplayName == this.DisplayName)
                {
                    if (def.Category?.Key == this.Category?.Key
                        && def.PropertyDefs2.Equals(this.PropertyDefs2)
                        && def.Shape2dProviders.Count == this.Shape2dProviders.Count
                        && (def.Shape2dProviders.Count == 0 || def.Shape2dProviders.Any(p => this.Shape2dProviders.Any(tp => tp.Equals(p))))
                        && def.Solid3dProviders.Count == this.Solid3dProviders.Count
                        && (def.Solid3dProviders.Count == 0 || def.Solid3dProviders.Any(p => this.Solid3dProviders.Any(tp => tp.Equals(p)))))
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// The base class returns null; derived definitions override this to produce their own
        /// instance type.
        /// </summary>
        public virtual IComponentInstance CreateInstance()
        {
            return null;
        }
    }
    #endregion
}
