/*
 * Evaluates parameter formulas and pushes the results into a document's parameters, materials and
 * elements. An instance wraps a Flee ExpressionContext whose variable table is filled from
 * parameter sets, material infos and face-material lists. String expressions are compiled against
 * that table, cached by their text, and evaluated into numbers, vectors, strings, colors,
 * opacities and material lists; failures are collected in a caller's error list instead of being
 * thrown. The static members build global parameter definitions for component definitions or
 * instances and resolve parameter edits. They store the result in doc.GlobalDef and then call
 * ApplyGlobalParameters, which either runs the drive model or routes intents, runs symbol
 * providers and re-executes elements. Variables must be set before evaluating, because compiled
 * expressions read the context's variable table.
 */
using Flee.PublicTypes;
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Params;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 计算与更新参数值
    /// </summary>
    public class ParamExecutor
    {
        /// <summary>
        /// flee计算上下文
        /// </summary>
        public ExpressionContext ExpCtx { get; private set; }

        /// <summary>
        /// 已经编译过的表达式缓存
        /// </summary>
        public Dictionary<string, IDynamicExpression> ExpCaches { get; private set; }

        /// <summary>
        /// Importing Math and ExpUtils lets expressions call their public static members without a
        /// type prefix, alongside Flee's built-in types.
        /// </summary>
        public ParamExecutor()
        {
            this.ExpCtx = new ExpressionContext();
            this.ExpCaches = new Dictionary<string, IDynamicExpression>();
            this.ExpCtx.Imports.ImportBuiltinTypes();
            this.ExpCtx.Imports.AddType(typeof(Math));
            this.ExpCtx.Imports.AddType(typeof(ExpUtils));
        }

        /// <summary>
        /// Copies each defined parameter's current value, read through the set's indexer, into the
        /// variable table. A null value is skipped, so a variable of that name keeps whatever value
        /// an earlier call gave it.
        /// </summary>
        public void SetParams(LcParameterSet paramSet, ParameterSource paramSouce = ParameterSource.Host)
        {
            for (int i = 0; i < paramSet.Definition.Count; i++)
            {
                var paramName = paramSet.Definition[i].Name;
                var value = paramSet[paramName];
                if (value == null) continue;
                // TryAdd fails when the name already exists; the indexer then overwrites it, so
                // the latest call wins.
                if (!this.ExpCtx.Variables.TryAdd(paramName, value))
                {
                    this.ExpCtx.Variables[paramName] = value;
                }
            }
        }

        /// <summary>
        /// Registers each material under its Uuid, so an expression can refer to a material by that
        /// id. A null or empty collection returns at once, and null entries are passed over.
        /// </summary>
        public void SetMaterialInfos(MaterialInfoCollection paramSetDef, ParameterSource paramSouce = ParameterSource.Host)
        {
            if (paramSetDef == null || paramSetDef.Count == 0) { return; }
            foreach (var (materialKey, materialInfo) in paramSetDef.Select(mi => (mi.Uuid, mi)))
            {
                if (materialInfo == null) { continue; }
                this.ExpCtx.Variables[materialKey] = materialInfo;
            };
        }

        /// <summary>
        /// Each face-material list is keyed by the Name of its first item, and the whole list
        /// becomes the variable's value. An empty list yields a null key and is skipped.
        /// </summary>
        public void SetFaceMaterialInfos(FaceMaterialInfoCollection paramSetDef, ParameterSource paramSouce = ParameterSource.Host)
        {
            if (paramSetDef == null || paramSetDef.Count == 0) { return; }
            foreach (var (materialKey, materialInfo) in paramSetDef.Select(list => (list.FirstOrDefault()?.Name, list)))
            {
                if (materialKey == null || materialInfo == null) { continue; }
                this.ExpCtx.Variables[materialKey] = materialInfo;
            };
        }

        /// <summary>
        /// Same merge rule as the set-based overload, but takes each parameter's stored Value from
        /// the definition itself.
        /// </summary>
        public void SetParams(ParameterSetDefinition paramSetDef, ParameterSource paramSouce = ParameterSource.Host)
        {
            if (paramSetDef == null) { return; }
            for (int i = 0; i < paramSetDef.Count; i++)
            {
                var paramDef = paramSetDef[i];
                var paramName = paramDef.Name;
                var value = paramDef.Value;
                if (value == null) continue;
                if (!this.ExpCtx.Variables.TryAdd(paramName, value))
                {
                    this.ExpCtx.Variables[paramName] = value;
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing, so null means either missing or
        /// stored as null.
        /// </summary>
        public object GetVarValue(string varName)
        {
            this.ExpCtx.Variables.TryGetValue(varName, out var val);
            return val;
        }

        public void SetVarValue(string varName, object varValue)
        {
            this.ExpCtx.Variables[varName] = varValue;
        }

        /// <summary>
        /// 外部输入的变量
        /// </summary>
        internal void SetVariables(Dictionary<string, object> pvalues)
        {
            // Every pair overwrites any variable of the same name, whatever its earlier source.
            foreach (var pair in pvalues)
            {
                this.ExpCtx.Variables[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Evaluates each named formula on its own. The result maps each name to its value, or to
        /// "错误:" plus the exception message when compiling or evaluating fails, so one bad formula
        /// never stops the rest. Example: {"w":"2*3","h":"1+"} gives w=6 and h holding an error
        /// string.
        /// </summary>
        public Dictionary<string, object> EvaluateDict(Dictionary<string, string> paramFormulas)
        {
            var values = new Dictionary<string, object>();
            foreach (var pair in paramFormulas)
            {
                var name = pair.Key;
                var formula = pair.Value;
                try
                {
                    IDynamicExpression cache;
                    // The cache is keyed by formula text, not by name, so two names with the same
                    // formula share one compiled expression. A formula that fails to compile is
                    // not cached and is compiled again on the next call.
                    if (!this.ExpCaches.TryGetValue(formula, out cache))
                    {
                        cache = this.ExpCtx.CompileDynamic(formula);
                        this.ExpCaches.Add(formula, cache);
                    }
                    var val = cache.Evaluate();
                    values.Add(name, val);
                }
                catch (Exception ex)
                {
                    values.Add(name, "错误:" + ex.Message);
                }
            }
            return values;
        }

        /// <summary>
        /// Resolves a raw argument in a fixed order. Null returns null, and a non-string is
        /// returned unchanged. A string starting with '#' is a literal with the '#' removed, and an
        /// exact variable name returns that variable's value without compiling. A string containing
        /// ':' is returned as is; anything else is compiled (cached) and evaluated. Compile and
        /// evaluation exceptions are not caught here.
        /// </summary>
        public object EvaluateArg(object argValue)
        {
            if (argValue == null) { return null; }
            if (argValue is string)
            {
                var strVal = (string)argValue;
                // Example: "#1+2" returns the text "1+2" and is never evaluated.
                if (strVal.StartsWith("#"))
                {
                    return strVal.Substring(1);
                }
                //文件内部变量
                if (this.ExpCtx.Variables.ContainsKey(strVal))
                {
                    return this.ExpCtx.Variables[strVal];
                }
                //枚举字符串
                if (strVal.Contains(":"))
                {
                    return strVal;
                }
                // Reaching this point means the text is treated as an expression, so plain words
                // that are neither variables nor '#'-prefixed will usually fail to compile.
                IDynamicExpression cache;
                if (!this.ExpCaches.TryGetValue(strVal, out cache))
                {
                    cache = this.ExpCtx.CompileDynamic(strVal);
                    this.ExpCaches.Add(strVal, cache);
                }
                return cache.Evaluate();
            }
            else
            {
                return argValue;
            }
        }

        /// <summary>
        /// Wraps EvaluateArg and catches every exception, including one from the cast to T. It
        /// records "name:message" in errors and returns default(T). The list is only touched on
        /// failure, so callers must pass a non-null list whenever evaluation can fail.
        /// </summary>
        public T EvaluateValue<T>(string name, object value, List<string> errors)
        {
            try
            {
                // For a value type T this is an unboxing cast, so the boxed result must be exactly
                // T; for example, an int result with T = double throws and is reported. The
                // callers in this class use T = object to avoid that.
                return (T)EvaluateArg(value);
            }
            catch (Exception ex)
            {
                errors.Add(name + ":" + ex.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Builds a new vector from initVec's components and overwrites only the components whose
        /// expression is non-empty and yields a non-null value. Example: init (1,2,3), X = "w*2"
        /// with w = 5, Y and Z empty gives (10,2,3). Errors are keyed as "vecName:X" and so on.
        /// </summary>
        public Vector3 ExecuteVector3(Vector3 initVec, ParamVector pvec, string vecName, List<string> errors)
        {
            Vector3 vec = new Vector3(initVec.X, initVec.Y, initVec.Z);
            if (string.IsNullOrEmpty(pvec?.X) &&
                string.IsNullOrEmpty(pvec?.Y) &&
                string.IsNullOrEmpty(pvec?.Z))
            {
                return vec;
            }

            // pvec is known to be non-null here: if it were null, every pvec?. test above would be
            // empty and the method would already have returned.
            if (!string.IsNullOrEmpty(pvec.X))
            {
                var ret = this.EvaluateValue<object>(vecName + ":X", pvec.X, errors);
                if (ret != null) { vec.X = Convert.ToDouble(ret); }
            }
            if (!string.IsNullOrEmpty(pvec.Y))
            {
                var ret = this.EvaluateValue<object>(vecName + ":Y", pvec.Y, errors);
                if (ret != null) { vec.Y = Convert.ToDouble(ret); }
            }
            if (!string.IsNullOrEmpty(pvec.Z))
            {
                var ret = this.EvaluateValue<object>(vecName + ":Z", pvec.Z, errors);
                if (ret != null) { vec.Z = Convert.ToDouble(ret); }
            }
            return vec;
        }

        /// <summary>
        /// Two-component version of ExecuteVector3 with the same rules: untouched components keep
        /// initVec's values, and null results leave a component as it was.
        /// </summary>
        public Vector2 ExecuteVector2(Vector2 initVec, ParamVector pvec, string vecName, List<string> errors)
        {
            Vector2 vec = new Vector2(initVec.X, initVec.Y);
            if (string.IsNullOrEmpty(pvec?.X) &&
                string.IsNullOrEmpty(pvec?.Y))
            {
                return vec;
            }

            if (!string.IsNullOrEmpty(pvec?.X))
            {
                var ret = this.EvaluateValue<object>(vecName + ":X", pvec.X, errors);
                if (ret != null) { vec.X = Convert.ToDouble(ret); }
            }
            if (!string.IsNullOrEmpty(pvec?.Y))
            {
                var ret = this.EvaluateValue<object>(vecName + ":Y", pvec.Y, errors);
                if (ret != null) { vec.Y = Convert.ToDouble(ret); }
            }

            return vec;
        }

        /// <summary>
        /// An empty strValue keeps initStr. Otherwise the evaluated result's ToString replaces it.
        /// Literal text therefore needs a '#' prefix: "#wood.png" gives "wood.png".
        /// </summary>
        public string ExecuteString(string initStr, string strValue, string varName, List<string> errors)
        {
            if (!string.IsNullOrEmpty(strValue))
            {
                var ret = this.EvaluateValue<object>(varName ?? "", strValue, errors);
                if (ret != null) { initStr = ret.ToString(); }
            }
            return initStr;
        }
        /// <summary>
        /// 计算并更新参数化材质的参数值
        /// </summary>
        /// <param name="material"></param>
        /// <param name="solidMaterial"></param>
        /// <param name="varName"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public MaterialInfo EvaluteSolidMaterial(MaterialInfo material, ParamFaceMaterial solidMaterial, string varName, List<string> errors)
        {
            // All changes go to this clone, which is also what is returned when there is no
            // parametric material.
            MaterialInfo materialInfo = material?.Clone();
            if (solidMaterial == null) { return materialInfo; }

            // 颜色
            Color evaluatedColor = null;
            // Opacity starts as fully opaque, matching the default used below when there is no
            // material.
            double evaluatedOpacity = 1;
            string evaluatedTexture = null;

            bool colorDirty = false;
            bool textureDirty = false;
            bool opacityDirty = false;

            // Each of color, opacity and map is evaluated only when its expression is non-empty.
            // It is marked dirty only when the result differs from the current value.
            if (!string.IsNullOrEmpty(solidMaterial.Color))
            {
                var color = materialInfo?.Color;
                var nextColor = this.EvaluateColor(color, solidMaterial?.Color, "颜色", errors);
                evaluatedColor = nextColor;
                if (nextColor != color)
                {
                    colorDirty = true;
                }
            }

            // 透明度
            if (!string.IsNullOrEmpty(solidMaterial.Opacity))
            {
                // With no material, opacity counts as 1, so an expression that evaluates to 1 does
                // not mark opacity dirty.
                var opacity = materialInfo?.Opcity ?? 1;
                var nextOpacity = this.EvaluteOpacity(opacity, solidMaterial?.Opacity, "不透明度", errors);
                evaluatedOpacity = nextOpacity;
                // The compared value is already clamped to [0,1]. An expression giving 1.5 becomes
                // 1 and is not dirty when the current opacity is 1.
                if (nextOpacity != opacity)
                {
                    opacityDirty = true;
                }
            }

            // 纹理
            if (!string.IsNullOrEmpty(solidMaterial.Map))
            {
                // The current texture path is read from Map.Map and is null when either the
                // material or its map is missing.
                var texture = materialInfo?.Map?.Map;
                var nextTexture = this.ExecuteString(texture, solidMaterial?.Map, "贴图", errors);
                evaluatedTexture = nextTexture;
                if (nextTexture != texture)
                {
                    textureDirty = true;
                }
            }

            ///解析出错，不留下部分结果
            if (errors != null && errors.Count > 0) { return materialInfo; }

            //仅在数值发生变化时创建实际材质
            if (colorDirty || textureDirty || opacityDirty)
            {
                // A material is created only when there was none and at least one field changed,
                // so a null input with no changes stays null.
                if (materialInfo == null)
                {
                    materialInfo = new MaterialInfo();
                }
                if (colorDirty)
                {
                    materialInfo.Color = evaluatedColor;
                }
                if (opacityDirty)
                {
                    materialInfo.Opcity = evaluatedOpacity;
                }
                if (textureDirty)
                {
                    // The whole Map is replaced by a new TextureInfo that holds only the evaluated
                    // path.
                    materialInfo.Map = new TextureInfo { Map = evaluatedTexture };
                }
            }

            return materialInfo;
        }

        /// <summary>
        /// 计算并更新参数化颜色的参数值
        /// </summary>
        /// <param name="initColor"></param>
        /// <param name="strValue"></param>
        /// <param name="varName"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public Color EvaluateColor(Color initColor, string strValue, string varName, List<string> errors)
        {
            // Components default to 1 (opaque white) when initColor is null; otherwise they start
            // from initColor. An empty strValue returns initColor itself, which may be null.
            double a = 1;
            double r = 1;
            double g = 1;
            double b = 1;
            if (initColor != null)
            {
                a = initColor.A;
                r = initColor.R;
                g = initColor.G;
                b = initColor.B;
            }

            if (string.IsNullOrEmpty(strValue)) { return initColor; }

            // An exact variable name is resolved through EvaluateValue and its result cast to
            // Color, and all four channels, alpha included, come from that color.
            if (this.ExpCtx.Variables.ContainsKey(strValue))
            {
                if (!string.IsNullOrEmpty(strValue))
                {
                    var ret = this.EvaluateValue<object>(varName ?? "", strValue, errors);
                    if (ret != null)
                    {
                        var color = (Color)ret;
                        a = color.A;
                        r = color.R;
                        g = color.G;
                        b = color.B;
                    }
                }
            }
            else
            {
                // The full-width comma is turned into ',' so both separators work. Exactly three
                // parts are read as 0–255 channels and alpha is kept. Example: "255，128,0" gives r
                // = 1, g ≈ 0.502, b = 0.
                var strs = strValue.Replace('，', ',').Split(',');
                if (strs.Count() == 3)
                {
                    try
                    {
                        // Parsing uses the current culture and the values are not clamped, so
                        // "300,0,0" gives r ≈ 1.18.
                        r = (double)Convert.ToDouble(strs[0]) / 255;
                        g = (double)Convert.ToDouble(strs[1]) / 255;
                        b = (double)Convert.ToDouble(strs[2]) / 255;
                    }
                    catch (Exception ex)
                    {
                        errors?.Add((varName ?? "") + ":" + ex.Message);
                    }
                }
                else
                {
                    var ret = this.EvaluateValue<object>(varName ?? "", strValue, errors);
                }
            }
            ///解析出错，不留下部分结果
            if (errors != null && errors.Count > 0) { return initColor; }
            // Without errors a new Color is built in (r, g, b, a) order. If the string was neither
            // a variable nor a triple, the starting components are used, giving white when
            // initColor was null.
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// 计算不透明度
        /// </summary>
        public double EvaluteOpacity(double alpha, string strValue, string varName, List<string> errors)
        {
            // An empty expression returns alpha unclamped. Otherwise the result is clamped to
            // [0,1], and errors are recorded under "透明度" whatever varName is. Example: "0.3*5"
            // gives 1.5, which is clamped to 1.
            if (string.IsNullOrEmpty(strValue)) { return alpha; }
            alpha = this.EvaluateDouble(alpha, strValue, "透明度", errors);
            return FrameworkCompatibility.Clamp(alpha, 0, 1);
        }

        /// <summary>
        /// 计算Double类型参数的值
        /// </summary>
        public double EvaluateDouble(double initValue, string strValue, string varName, List<string> errors)
        {
            if (!string.IsNullOrEmpty(strValue))
            {
                var ret = this.EvaluateValue<object>(varName ?? "", strValue, errors);
                if (ret != null) { initValue = Convert.ToDouble(ret); }
            }
            return initValue;
        }

        /// <summary>
        /// 角度转弧度
        /// </summary>
        public double EvaluateAngleToRadian(double initValue, string strValue, string varName, List<string> errors)
        {
            // A non-empty expression is read as degrees and converted with ParamUtils.GetRadian.
            if (!string.IsNullOrEmpty(strValue))
            {
                return ParamUtils.GetRadian(this.EvaluateDouble(initValue, strValue, varName, errors));
            }
            else
            {
                // With an empty expression, initValue is returned as it is, with no conversion
                // applied.
                return this.EvaluateDouble(initValue, strValue, varName, errors);
            }
        }


        /// <summary>
        /// 计算参数化面材质的参数值
        /// </summary>
        public LcList<MaterialInfo> EvaluteSurfaceMaterial(LcList<MaterialInfo> materials, List<ParamFaceMaterial> surfaceMaterials, string varName, List<string> errors)
        {
            /////没有面材质
            if (surfaceMaterials == null || surfaceMaterials.Count == 0)
            {
                // With no face materials the input list itself is returned, not a clone.
                return materials;
            }
            // Evaluates one parametric material per face into a clone of the list. The clone is
            // created only when materials is non-null, and new entries are placed by face index.
            var infos = materials?.Clone();

            //计算所有参数材质
            for (var i = 0; i < surfaceMaterials.Count; i++)
            {
                var sMaterial = surfaceMaterials[i];
                MaterialInfo exist = null;
                // Existing entries are paired with faces by index only when both lists have the
                // same length. Otherwise every face is evaluated from a null material.
                if (infos != null && surfaceMaterials != null && infos.Count == surfaceMaterials.Count)
                {
                    exist = infos[i];
                }
                // All faces share one errors list. After the first error, EvaluteSolidMaterial
                // returns each later face's starting material without changes, and a face with no
                // starting material yields null.
                var newinfo = this.EvaluteSolidMaterial(exist, sMaterial, "", errors);
                if (newinfo != null && !newinfo.Equals(exist))
                {
                    if (infos == null) { infos = new LcList<MaterialInfo>(); }
                    if (exist == null)
                    {
                        exist = newinfo;
                        // When the lengths differ, nulls are added up to index i before appending.
                        // Example: an empty list with i = 2 gets nulls at 0 and 1 and the new info
                        // at 2.
                        if (infos.Count != surfaceMaterials.Count)
                        {
                            if (infos.Count - 1 < i)
                            {
                                for (int k = infos.Count; k < i; k++)
                                {
                                    infos.Add(null);
                                }
                            }
                            infos.Add(exist);
                        }
                        else
                        {
                            infos[i] = exist;
                        }
                    }
                    else
                    {
                        // Copies the evaluated fields into the entry already held at index i
                        // instead of replacing that entry.
                        exist.Color = newinfo.Color;
                        exist.Opcity = newinfo.Opcity;
                        exist.Map = newinfo.Map;
                    }
                }
                // Pads a face that produced no material. The loop starts at Count-1, so the
                // padding leaves index i itself null. Example: Count 1 and i = 2 add two nulls,
                // giving Count 3. An empty list is never padded here.
                if (exist == null && infos != null && infos.Count != 0 && infos.Count - 1 < i)
                {
                    for (int k = infos.Count - 1; k < i; k++)
                    {
                        infos.Add(null);
                    }
                }
            }

            return infos;
        }

        /// <summary>
        /// Builds an executor whose variables are the set's non-null parameter values.
        /// </summary>
        public static ParamExecutor Get(LcParameterSet set)
        {
            var executor = new ParamExecutor();
            executor.SetParams(set, ParameterSource.Host);
            return executor;
        }

        /// <summary>
        /// Loads globals, then materials by Uuid, then face materials by name. A later source
        /// overwrites a same-named variable from an earlier one.
        /// </summary>
        public static ParamExecutor Get(LcDocument doc)
        {
            var executor = new ParamExecutor();
            executor.SetParams(doc.GlobalDef, ParameterSource.Host);
            executor.SetMaterialInfos(doc.MaterialInfos, ParameterSource.Host);
            executor.SetFaceMaterialInfos(doc.FaceMaterialInfos, ParameterSource.Host);
            return executor;
        }

        /// <summary>
        /// Runs every pre-symbol provider of each used component definition against one shared
        /// executor built from the document. It returns true whenever at least one provider ran,
        /// not when a value actually changed.
        /// </summary>
        public static bool GlobalDefChanged(LcDocument doc)
        {
            if (doc?.UsedComponentDefinitions == null || doc.UsedComponentDefinitions.Count == 0) return false;
            var _changed = false;
            var executor = ParamExecutor.Get(doc);
            foreach (var cdef in doc.UsedComponentDefinitions)
            {
                if (cdef?.PreSymbols != null && cdef.PreSymbols.Count > 0)
                {
                    foreach (var symbol in cdef.PreSymbols)
                    {
                        if (symbol?.SymbolParameterProvider != null)
                        {
                            symbol.SymbolParameterProvider.Execute(executor);
                            _changed = true;
                        }
                    }
                }
            }
            return _changed;
        }

        /// <summary>
        /// Takes the symbol's parameter definitions and evaluates their formulas in place before
        /// returning them.
        /// </summary>
        public static ParameterSetDefinition BuildDefinitionGlobalDef(LcComponentDefinition definition, string symbolId)
        {
            if (definition == null) return null;
            var definitionGlobalDef = definition.GetSymbolDefs(symbolId);
            EvaluateParameterFormulas(definitionGlobalDef);
            return definitionGlobalDef;
        }

        /// <summary>
        /// Layers the values onto a clone of the definition's defaults: outer document globals
        /// first, then instance values. Instance values therefore win, and formulas are evaluated
        /// last.
        /// </summary>
        public static ParameterSetDefinition BuildInstanceGlobalDef(LcComponentDefinition definition, LcParameterSet instanceValues, LcDocument outerDocument = null)
        {
            if (definition == null) return null;
            var globalDef = definition.PropertyDefs2.Clone();
            MergeValues(globalDef, outerDocument?.GlobalDef);
            // Instance values are read through the set's indexer, not from each definition's
            // stored Value.
            MergeValues(globalDef, instanceValues?.Definition, parameter => instanceValues[parameter.Name]);
            EvaluateParameterFormulas(globalDef);
            return globalDef;
        }

        /// <summary>
        /// A null definition makes GlobalDef null before parameters are applied.
        /// </summary>
        public static bool ApplyComponentDefinitionParameters(LcDocument doc, LcComponentDefinition definition, string symbolId)
        {
            if (doc == null) return false;
            doc.GlobalDef = BuildDefinitionGlobalDef(definition, symbolId);
            return ApplyGlobalParameters(doc);
        }

        /// <summary>
        /// Resolves the edits against the symbol's evaluated definition and logs the result before
        /// checking success, so failures are logged too. On failure it throws with the collected
        /// error messages before writing anything. On success, upstream writes go back to the
        /// symbol's values, and only then is GlobalDef replaced and applied.
        /// </summary>
        public static bool ApplyComponentDefinitionParameterEdits(
            LcDocument doc,
            LcComponentDefinition definition,
            string symbolId,
            IEnumerable<ParameterEditIntent> edits)
        {
            if (doc == null || definition == null) return false;

            var resolvedDefinition = BuildDefinitionGlobalDef(definition, symbolId);
            var transaction = ParameterEditResolver.Resolve(resolvedDefinition, edits);
            TraceParameterEditTransaction(symbolId, transaction);
            if (!transaction.Succeeded)
            {
                throw new InvalidOperationException(BuildParameterEditErrorMessage(transaction));
            }

            foreach (var upstream in transaction.UpstreamWrites)
            {
                definition.SetSymbolValue(symbolId, upstream.Key, upstream.Value, doc);
            }

            doc.GlobalDef = transaction.ResolvedDefinition;
            return ApplyGlobalParameters(doc);
        }

        /// <summary>
        /// Like the overload above, but editedDefinition supplies the parameter list. That list is
        /// copied into PropertyDefs2 only after resolution succeeds, so a failed edit leaves the
        /// definition's properties untouched.
        /// </summary>
        public static bool ApplyComponentDefinitionParameterEdits(
            LcDocument doc,
            LcComponentDefinition definition,
            string symbolId,
            ParameterSetDefinition editedDefinition,
            IEnumerable<ParameterEditIntent> edits)
        {
            if (doc == null || definition == null) return false;

            var resolvedDefinition = BuildEditedDefinitionGlobalDef(definition, symbolId, editedDefinition);
            var transaction = ParameterEditResolver.Resolve(resolvedDefinition, edits);
            TraceParameterEditTransaction(symbolId, transaction);
            if (!transaction.Succeeded)
            {
                throw new InvalidOperationException(BuildParameterEditErrorMessage(transaction));
            }

            if (editedDefinition != null)
            {
                definition.PropertyDefs2.Clear();
                definition.PropertyDefs2.Merge(editedDefinition);
            }

            foreach (var upstream in transaction.UpstreamWrites)
            {
                definition.SetSymbolValue(symbolId, upstream.Key, upstream.Value, doc);
            }

            doc.GlobalDef = transaction.ResolvedDefinition;
            return ApplyGlobalParameters(doc);
        }


        /// <summary>
        /// Structure and formulas come from editedDefinition when it is given, otherwise from the
        /// definition's own properties. Every Value is then reset to the symbol's stored value
        /// before formulas run. It returns null when neither source exists.
        /// </summary>
        private static ParameterSetDefinition BuildEditedDefinitionGlobalDef(LcComponentDefinition definition, string symbolId, ParameterSetDefinition editedDefinition)
        {
            var resolvedDefinition = editedDefinition?.Clone() ?? definition?.PropertyDefs2?.Clone();
            if (resolvedDefinition == null) return null;
            foreach (var parameter in resolvedDefinition)
            {
                parameter.Value = definition?.GetValue(symbolId, parameter.Name);
            }
            EvaluateParameterFormulas(resolvedDefinition);
            return resolvedDefinition;
        }

        /// <summary>
        /// Rebuilds GlobalDef from definition, instance and outer values and applies it. A null
        /// definition leaves GlobalDef null.
        /// </summary>
        public static bool ApplyComponentInstanceParameters(
            LcDocument doc,
            LcComponentDefinition definition,
            LcParameterSet instanceValues,
            LcDocument outerDocument = null)
        {
            if (doc == null) return false;
            doc.GlobalDef = BuildInstanceGlobalDef(definition, instanceValues, outerDocument);
            return ApplyGlobalParameters(doc);
        }

        /// <summary>
        /// Resolves edits against the document's current GlobalDef with no symbol and no trace. It
        /// throws before changing anything when resolution fails.
        /// </summary>
        public static bool ApplyGlobalParameterEdits(LcDocument doc, IEnumerable<ParameterEditIntent> edits)
        {
            if (doc == null) return false;

            var transaction = ParameterEditResolver.Resolve(doc.GlobalDef, edits);
            if (!transaction.Succeeded)
            {
                throw new InvalidOperationException(BuildParameterEditErrorMessage(transaction));
            }

            doc.GlobalDef = transaction.ResolvedDefinition;
            return ApplyGlobalParameters(doc);
        }

        /// <summary>
        /// Joins only Error-severity diagnostics, each prefixed by its parameter name when it has
        /// one, one per line. It falls back to a fixed message when none remain.
        /// </summary>
        private static string BuildParameterEditErrorMessage(ParameterEditTransaction transaction)
        {
            var messages = transaction?.Diagnostics
                ?.Where(item => item != null && item.Severity == ParameterEditDiagnosticSeverity.Error)
                .Select(item => string.IsNullOrWhiteSpace(item.ParameterName)
                    ? item.Message
                    : item.ParameterName + ": " + item.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .ToList();
            return messages == null || messages.Count == 0
                ? "参数修改失败。"
                : string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// Writes one log line listing the intents, the upstream writes and, for each intent, the
        /// value found in ResolvedDefinition, or "&lt;missing&gt;" when absent.
        /// </summary>
        private static void TraceParameterEditTransaction(string symbolId, ParameterEditTransaction transaction)
        {
            if (transaction == null) return;

            var intentText = string.Join(", ", transaction.Intents.Select(item => string.Format("{0}={1}", item.ParameterName, item.Value)));
            var upstreamText = string.Join(", ", transaction.UpstreamWrites.Select(item => string.Format("{0}={1}", item.Key, item.Value)));
            var resolvedText = transaction.ResolvedDefinition == null
                ? string.Empty
                : string.Join(", ", transaction.Intents.Select(item =>
                {
                    transaction.ResolvedDefinition.TryGetValue(item.ParameterName, out var parameter);
                    return parameter == null
                        ? item.ParameterName + "=<missing>"
                        : string.Format("{0}={1}", parameter.Name, parameter.Value);
                }));

            LcLog.WriteLine(string.Format(
                "[ParamEdit] symbol={0}, succeeded={1}, intents=[{2}], upstream=[{3}], resolved=[{4}]",
                symbolId ?? string.Empty,
                transaction.Succeeded,
                intentText,
                upstreamText,
                resolvedText));
        }

        /// <summary>
        /// Merges each source parameter's own stored Value into the target.
        /// </summary>
        private static void MergeValues(ParameterSetDefinition target, ParameterSetDefinition source)
        {
            MergeValues(target, source, item => item.Value);
        }

        /// <summary>
        /// Parameters that are null or have blank names are skipped. Each remaining one is written
        /// to the target by SetVal with the selected value, and a null target, source or selector
        /// makes the call a no-op.
        /// </summary>
        private static void MergeValues(ParameterSetDefinition target, ParameterSetDefinition source, Func<ParameterDefinition, object> valueSelector)
        {
            if (target == null || source == null || valueSelector == null) return;
            foreach (var parameter in source)
            {
                if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name)) continue;
                target.SetVal(parameter, valueSelector(parameter));
            }
        }

        /// <summary>
        /// Spaces are removed from names and formulas, and lookups ignore case. "Wall Height" is
        /// matched as "WallHeight", and "a + b" becomes "a+b". Names that collide after this, such
        /// as "A B" and "ab", make ToDictionary throw.
        /// </summary>
        public static void EvaluateParameterFormulas(ParameterSetDefinition definition)
        {
            if (definition == null || definition.Count == 0) return;

            var paramNames = definition
                .Select(item => item.Name?.Replace(" ", ""))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            var values = definition.GetParamValues(true)
                .ToDictionary(kv => kv.Key.Replace(" ", ""), kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            var formulas = definition.GetParamFormulas()
                .ToDictionary(
                    kv => kv.Key.Replace(" ", ""),
                    kv => kv.Value.Replace(" ", ""),
                    StringComparer.OrdinalIgnoreCase);

            var evaluated = ParameterSetDefinition.CalcAll(paramNames, values, formulas);
            foreach (var parameter in definition)
            {
                var name = parameter.Name?.Replace(" ", "");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Only parameters that CalcAll returned a value for are overwritten; all others
                // keep their Value.
                if (!evaluated.TryGetValue(name, out var value)) continue;
                parameter.Value = value;
            }
        }

        /// <summary>
        /// A drive model with nodes takes over completely, and the legacy paths are skipped.
        /// Otherwise intent routing, symbol providers and element execution all run, since |= does
        /// not short-circuit.
        /// </summary>
        public static bool ApplyGlobalParameters(LcDocument doc)
        {
            if (doc == null) return false;
            if (doc.DriveModel != null && doc.DriveModel.Nodes.Count > 0)
            {
                return ApplyDriveModelParameters(doc);
            }

            var intentRouter = new DriveIntentRouter(doc);
            var request = intentRouter.CreateApplyParametersRequest("ApplyGlobalParameters");
            var changed = intentRouter.ExecuteApplyParameters(request) > 0;
            changed |= GlobalDefChanged(doc);
            changed |= LegacyDocumentParamsChanged(doc);
            return changed;
        }

        private static bool ApplyDriveModelParameters(LcDocument doc)
        {
            var driveModel = doc.DriveModel;
            if (driveModel == null || doc.GlobalDef == null) return false;

            // Parameters are copied into a case-insensitive map, so names differing only in case
            // collapse and the later one wins.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in doc.GlobalDef)
            {
                if (parameter == null || string.IsNullOrWhiteSpace(parameter.Name)) continue;
                values[parameter.Name] = parameter.Value;
            }

            var executor = new DriveEngine.DriveModelExecutor(doc);
            var result = executor.Execute(driveModel, values);

            // The document counts as changed whenever the drive model executed at least one step.
            return result.Steps.Count > 0;
        }

        /// <summary>
        /// 获取文件中的参数化对象是否更新
        /// </summary>
        public static bool DocumentParamsChanged(LcDocument doc)
        {
            // Both the legacy element pass and the drive-graph pass always run, and either one can
            // report a change.
            if (doc == null) return false;
            var changed = LegacyDocumentParamsChanged(doc);
            changed |= doc.ApplyDriveGraphParameters() > 0;
            return changed;
        }

        private static bool LegacyDocumentParamsChanged(LcDocument doc)
        {
            if (doc == null) return false;
            var changed = false;
            // Model space, every block and every layout are all processed, because |= does not
            // stop after the first change.
            changed = ElementSpaceParamsChanged(doc.ModelSpace);
            foreach (var block in doc.Blocks)
            {
                changed |= ElementSpaceParamsChanged(block);
            }
            foreach (var layout in doc.Layouts)
            {
                changed |= ElementSpaceParamsChanged(layout);
            }
            return changed;
        }

        /// <summary>
        /// 获取空间中的参数化对象是否更新
        /// </summary>
        public static bool ElementSpaceParamsChanged(ElementSpace eleSpace)
        {
            // Every element that is not skipped executes its parameters. The results are ORed, so
            // one change marks the whole space as changed.
            bool _changed = false;
            foreach (var element in eleSpace.Elements)
            {
                if (ShouldSkipLegacyParamExecution(element))
                    continue;
                _changed |= element.ExcuteParam();
            }
            return _changed;
        }

        /// <summary>
        /// 获取空间中的参数化对象是否更新
        /// </summary>
        public static bool ElementSpaceParamsChanged(ElementSpace eleSpace, ParamExecutor executor)
        {
            // Same pass as the overload above, but each element receives the given executor, so
            // all elements share its variables.
            bool _changed = false;
            foreach (var element in eleSpace.Elements)
            {
                if (ShouldSkipLegacyParamExecution(element))
                    continue;
                _changed |= element.ExcuteParam(executor);
            }
            return _changed;
        }

        private static bool ShouldSkipLegacyParamExecution(LcElement element)
        {
            // The skip decision belongs entirely to LegacyParamAdapter, so both space passes apply
            // the same rule.
            return LegacyParamAdapter.ShouldSkipProvider(element);
        }
    }
}
