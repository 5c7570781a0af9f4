/*
 * Keeps a set of parameter definitions indexed by both name and id, evaluates their formulas, and
 * stores per-instance parameter values keyed by id. ParameterSetDefinition is a KeyedCollection
 * keyed by Name. It mirrors every insert, replace, remove and clear into idDict, gives ids from
 * 1000 upward to definitions that arrive with Id 0, and rejects a second definition that has the
 * same id. ResetValue and CalcAll seed evaluation with the values of parameters that have no
 * formula, then run formulas once their variables have values. LcParameterSet pairs a definition
 * set with a ParamValueSet, whose missing or null entries fall back to the definition's own Value;
 * its indexers skip definitions listed in FixProps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    #region 参数集
    /// <summary>
    /// 参数集定义器，含id索引
    /// </summary>
    public class ParameterSetDefinition : KeyedCollection<string, ParameterDefinition>
    {
        /// <summary>
        /// Generated ids never go below this value; explicit ids below it are still accepted as
        /// given.
        /// </summary>
        private const int MinimumGeneratedId = 1000;
        /// <summary>
        /// Id-keyed mirror of the collection; the overridden InsertItem, SetItem, RemoveItem and
        /// ClearItems keep it in step with the name-keyed items.
        /// </summary>
        private readonly Dictionary<int, ParameterDefinition> idDict = new Dictionary<int, ParameterDefinition>();
        /// <summary>
        /// Next id to try; explicit ids at or above it push it forward, so generation does not
        /// collide with them.
        /// </summary>
        private int nextGeneratedId = MinimumGeneratedId;

        /// <summary>
        /// ID生产器
        /// </summary>
        /// <returns></returns>
        public int GetId()
        {
            // Starts at the counter, steps past ids already in use, and moves the counter past the
            // result, even if the caller never inserts an item with that id. Example: with 1000
            // and 1001 taken and the counter at 1000, it returns 1002 and the counter becomes
            // 1003.
            int id = Math.Max(nextGeneratedId, MinimumGeneratedId);
            while (idDict.ContainsKey(id))
            {
                id++;
            }
            nextGeneratedId = id + 1;
            return id;
        }

        /// <summary>
        /// Reached only for nonzero explicit ids; an id below the counter leaves it alone. Example:
        /// with the counter at 1002, id 5 keeps it at 1002, while id 2000 sets it to 2001.
        /// </summary>
        private void AdvanceNextGeneratedId(int id)
        {
            if (id >= nextGeneratedId)
            {
                nextGeneratedId = id + 1;
            }
        }

        /// <summary>
        /// Id 0 means unassigned and gets a generated id. A nonzero id is kept unless another
        /// stored definition owns it, in which case InvalidOperationException is thrown;
        /// replacedItem lets SetItem reuse the id of the item it replaces.
        /// </summary>
        private int ResolveItemId(ParameterDefinition item, ParameterDefinition replacedItem = null)
        {
            if (item.Id == 0)
            {
                return GetId();
            }
            if (idDict.TryGetValue(item.Id, out ParameterDefinition existingItem)
                && !ReferenceEquals(existingItem, replacedItem))
            {
                throw new InvalidOperationException($"参数定义 ID {item.Id} 已存在。");
            }
            AdvanceNextGeneratedId(item.Id);
            return item.Id;
        }

        /// <summary>
        /// Names are the lookup key, so two definitions with the same Name cannot coexist even with
        /// different ids; KeyedCollection rejects the second with ArgumentException.
        /// </summary>
        protected override string GetKeyForItem(ParameterDefinition item) => item.Name;

        /// <summary>
        /// 根据参数Id返回首个参数数据类
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ParameterDefinition GetItemById(int id)
        {
            // Lookup through idDict; an unknown id gives null rather than an exception.
            if (this.idDict.ContainsKey(id))
            {
                return this.idDict[id];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 根据参数名称返回首个参数数据类
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ParameterDefinition GetItemByName(string name)
        {
            // Scans idDict values and returns null on a miss, unlike this[name], which throws;
            // since names are unique keys, at most one definition can match.
            for (int i = 0; i < this.idDict.Count; i++)
            {
                ParameterDefinition item = this.idDict.ToList()[i].Value;
                if (item.Name == name)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// 根据参数显示名称返回首个参数数据类
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public ParameterDefinition GetItemByDisplayName(string displayName)
        {
            // Display names are not keys, so several definitions may share one; the first found in
            // idDict enumeration order is returned, or null if none matches.
            for (int i = 0; i < this.idDict.Count; i++)
            {
                ParameterDefinition item = this.idDict.ToList()[i].Value;
                if (item.DisplayName == displayName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The id is resolved and written onto the passed instance before the base insert, and
        /// idDict is filled after it, so a duplicate Name rejected by the base call leaves no
        /// idDict entry. An item added with Id 0 comes out carrying its generated id.
        /// </summary>
        protected override void InsertItem(int index, ParameterDefinition item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            item.Id = ResolveItemId(item);
            base.InsertItem(index, item);
            this.idDict.Add(item.Id, item);
        }

        /// <summary>
        /// The replacement may keep the old item's id, because ResolveItemId ignores a clash with
        /// oldItem. The old id is removed from idDict before the new one is added, so equal ids do
        /// not make Add throw.
        /// </summary>
        protected override void SetItem(int index, ParameterDefinition newItem)
        {
            if (newItem == null)
            {
                throw new ArgumentNullException(nameof(newItem));
            }

            ParameterDefinition oldItem = this[index];
            newItem.Id = ResolveItemId(newItem, oldItem);
            base.SetItem(index, newItem);
            this.idDict.Remove(oldItem.Id);
            this.idDict.Add(newItem.Id, newItem);
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before removal so its id can be dropped from idDict; both
            // Remove(name) and RemoveAt end up here.
            ParameterDefinition item = this[index];
            base.RemoveItem(index);
            this.idDict.Remove(item.Id);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            this.idDict.Clear();
            // After Clear, generated ids start again at 1000; refills done by Copy and
            // FromDictionary push the counter past the incoming ids.
            this.nextGeneratedId = MinimumGeneratedId;
        }

        /// <summary>
        /// 合并SymDefinitionSet
        /// </summary>
        public ParameterSetDefinition Merge(params ParameterSetDefinition[] defSets)
        {
            // Each definition is added as a clone that keeps its id, so merging sets that share an
            // id or a Name throws, and items added before the failure stay.
            foreach (ParameterSetDefinition defSet in defSets)
            {
                foreach (ParameterDefinition def in defSet)
                {
                    this.Add(def.Clone());
                }
            }
            return this;
        }

        /// <summary>
        /// 给定参数定义，若不存在则添加其副本，并设值
        /// </summary>
        public ParameterSetDefinition SetVal(ParameterDefinition def, object val)
        {
            // Value is written onto the stored definition; when the name was absent, that is the
            // new clone, and def itself is not touched. Example: with "Width" absent, a clone of
            // def is added and the clone's Value becomes val.
            string name = def.Name;
            if (!this.Contains(name))
            {
                this.Add(def.Clone());
            }
            this[name].Value = val;
            return this;
        }

        /// <summary>
        /// 实例化参数集
        /// </summary>
        /// <returns></returns>
        public LcParameterSet New() => new LcParameterSet(this);

        /// <summary>
        /// 判定两个定义集是否一致
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Order-sensitive: counts must match and ParameterDefinition.Equals must hold at every
            // index; any object that is not a ParameterSetDefinition gives false.
            if (obj is ParameterSetDefinition target)
            {
                bool equals = true;
                if (this.Count != target.Count)
                {
                    equals = false;
                }
                else
                {
                    for (int i = 0; i < this.Count; i++)
                    {
                        ParameterDefinition targetDef = target[i];
                        ParameterDefinition def = this[i];
                        if (!targetDef.Equals(def))
                        {
                            equals = false;
                            break;
                        }
                    }
                }
                return equals;
            }
            return false;
        }

        /// <summary>
        /// 克隆一份参数定义集
        /// </summary>
        /// <returns></returns>
        public ParameterSetDefinition Clone()
        {
            // Deep copy whose clones keep their ids, so values keyed by id still line up with the
            // copy.
            ParameterSetDefinition paramSet = new ParameterSetDefinition();
            foreach (ParameterDefinition def in this)
            {
                var clonedDef = def.Clone();
                paramSet.Add(clonedDef);
            }
            return paramSet;
        }

        /// <summary>
        /// 拷贝一份参数定义集
        /// </summary>
        /// <returns></returns>
        public ParameterSetDefinition Copy(ParameterSetDefinition src)
        {
            // Clear resets the counter, then clones are added with their ids, which push the
            // counter back past the highest id at or above 1000.
            Clear();
            foreach (ParameterDefinition def in src)
            {
                var clonedDef = def.Clone();
                Add(clonedDef);
            }
            return this;
        }

        /// <summary>
        /// 根据公式重设参数值
        /// </summary>
        /// <returns></returns>
        public ParameterSetDefinition ResetValue()
        {
            // Formula-free parameters give the starting values, and every parameter with a formula
            // takes its result by Name; a formula name missing from the results makes the indexer
            // throw KeyNotFoundException. Returns this.
            Dictionary<string, object> initValues = GetParamValues();
            Dictionary<string, string> formulas = GetParamFormulas();
            FormulaExecutor execu = new FormulaExecutor(initValues);
            Dictionary<string, object> results = execu.Execute(formulas);
            for (int i = 0; i < this.Count(); i++)
            {
                if (!string.IsNullOrEmpty(this[i].Formula))
                {
                    this[i].Value = results[this[i].Name];
                }
            }
            return this;
        }

        /// <summary>
        /// 计算所有表达式
        /// </summary>
        /// <param name="initValues">初始参数集</param>
        /// <param name="formulas">用于计算公式的表达式</param>
        /// <returns>含有原始值和计算结果的参数集</returns>
        public static IReadOnlyDictionary<string, object> CalcAll(IReadOnlyList<string> allVarNames, IReadOnlyDictionary<string, object> initValues, IReadOnlyDictionary<string, string> formulas)
        {
            // Keys are compared case-insensitively after spaces are removed, so "Wall Height" and
            // "wallheight" are one entry; two initial names that normalize alike make ToDictionary
            // throw ArgumentException.
            var dict = initValues.ToDictionary(
                kv => NormalizeFormulaName(kv.Key),
                kv => kv.Value,
                StringComparer.OrdinalIgnoreCase);
            // Formula text also loses every space, so names are matched against it in the same
            // normalized form.
            var pendingFormulas = formulas.ToDictionary(
                kv => NormalizeFormulaName(kv.Key),
                kv => kv.Value.Replace(" ", ""),
                StringComparer.OrdinalIgnoreCase);
            // Only these names count as dependencies; a token in a formula that is not among them
            // does not hold the formula back.
            var variableNames = new HashSet<string>(allVarNames
                .Select(NormalizeFormulaName)
                .Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);

            // Each pass evaluates every formula whose referenced variables already have values,
            // then merges the results so later formulas can use them. Example: with A, B and C in
            // allVarNames, initValues {A: 2} and formulas {B: "A*2", C: "B+1"}, the first pass
            // runs B and the second runs C. Formulas that never become ready (a cycle, a name with
            // no value, or blank text) stay out of the result unless the name had an initial
            // value.
            while (pendingFormulas.Count > 0)
            {
                var batch = pendingFormulas
                    .Where(f => IsReady(f.Value, dict, variableNames))
                    .ToList();
                // Every non-empty batch is removed in full, so the loop runs at most once per
                // formula.
                if (batch.Count == 0) break;

                var results = RevitCalc.Calc(
                    batch.ToDictionary(b => b.Key, b => b.Value), dict);
                // Calculated results overwrite initial values of the same name.
                foreach (var kv in results)
                    dict[kv.Key] = kv.Value;

                // The batch is dropped from pending whether or not the calculator returned an
                // entry for each formula in it.
                foreach (var kv in batch)
                    pendingFormulas.Remove(kv.Key);
            }

            // Holds the initial values plus every calculated result, under normalized,
            // case-insensitive keys.
            return dict;
        }

        private static bool IsReady(string formula,
            IReadOnlyDictionary<string, object> dict,
            HashSet<string> variableNames)
        {
            if (string.IsNullOrWhiteSpace(formula)) return false;

            var usedNames = ExtractFormulaVariableNames(formula, variableNames);
            // The name iterator is lazy, so All stops scanning at the first referenced name that
            // has no value.
            return usedNames.All(dict.ContainsKey);
        }

        /// <summary>
        /// These words are never treated as variable references, even when a parameter carries such
        /// a name.
        /// </summary>
        private static readonly HashSet<string> KeyWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "if",
            "size_lookup"
        };

        /// <summary>
        /// Finds known names at identifier boundaries. Longer names are tried first, and matched
        /// characters are marked, so a shorter name lying inside an earlier match is not reported.
        /// Example: names "W-1" and "W" in "W-1+W"; "W-1" matches at 0 and marks 0 to 2, "W" at 0
        /// is skipped as marked and then matches at 4, so both are yielded. A name is yielded once
        /// per occurrence.
        /// </summary>
        private static IEnumerable<string> ExtractFormulaVariableNames(string formula, HashSet<string> variableNames)
        {
            string normalizedFormula = NormalizeFormulaName(formula);
            if (string.IsNullOrWhiteSpace(normalizedFormula) || variableNames == null)
            {
                yield break;
            }
            if (variableNames.Count == 0)
            {
                yield break;
            }

            var sortedNames = variableNames
                .Where(name => !string.IsNullOrWhiteSpace(name) && !KeyWords.Contains(name))
                .OrderByDescending(name => name.Length)
                .ToList();
            var consumed = new bool[normalizedFormula.Length];

            foreach (string name in sortedNames)
            {
                for (int i = 0; i < normalizedFormula.Length;)
                {
                    i = normalizedFormula.IndexOf(name, i, StringComparison.OrdinalIgnoreCase);
                    if (i < 0)
                    {
                        break;
                    }

                    int end = i + name.Length;
                    if (IsFormulaNameBoundary(normalizedFormula, i - 1)
                        && IsFormulaNameBoundary(normalizedFormula, end)
                        && !RangeConsumed(consumed, i, end))
                    {
                        for (int j = i; j < end; j++)
                        {
                            consumed[j] = true;
                        }
                        yield return name;
                    }
                    // The search resumes after the occurrence whether or not it matched, so
                    // overlapping occurrences of the same name are not tested.
                    i = end;
                }
            }
        }

        /// <summary>
        /// True when any character in [start, end) already belongs to a matched name.
        /// </summary>
        private static bool RangeConsumed(bool[] consumed, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if (consumed[i])
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsFormulaNameBoundary(string formula, int index)
        {
            // Positions outside the string count as boundaries. Letters, digits, underscore and
            // dot continue a name, so "Width" is not found inside "Width2" or "A.Width";
            // char.IsLetterOrDigit also counts CJK characters as letters.
            if (index < 0 || index >= formula.Length)
            {
                return true;
            }

            char c = formula[index];
            return !char.IsLetterOrDigit(c)
                && c != '_'
                && c != '.';
        }

        private static string NormalizeFormulaName(string name)
        {
            // Removes only the space character, not tabs; null becomes an empty string.
            return name?.Replace(" ", string.Empty) ?? string.Empty;
        }

        /// <summary>
        /// 校验表达式合法性
        /// </summary>
        /// <param name="pm"></param>
        /// <returns></returns>
        public List<string> FormulaVerification(ParameterDefinition pm)
        {
            // Tokens are compared exactly and case-sensitively with this set's Names, unlike
            // CalcAll's case-insensitive matching; a null formula gives an empty list.
            var limitNames = new List<string>();
            List<string> allVarNames = [.. this.Select(x => x.Name)];
            var text = pm.Formula;
            if (text != null)
            {
                // A token must start and end with an ASCII letter, an underscore or a CJK
                // ideograph in U+4E00 to U+9FA5, and may hold word characters and spaces in
                // between. Single-character names and names ending in a digit are therefore not
                // captured: in "Width+H2" only "Width" is found.
                MatchCollection matches = Regex.Matches(text, namePattern);
                List<string> varNames = new List<string>();
                for (int i = 0; i < matches.Count; i++)
                {
                    varNames.Add(matches[i].Value.ToString());
                }
                if (!varNames.Any(x => allVarNames.Contains(x)))
                {
                    limitNames.AddRange([.. varNames.Where(x => !allVarNames.Contains(x))]);
                }
            }
            return limitNames;
        }
        //根据Revit与node.js环境best_match添加匹配中文
        public const string namePattern = @"(?<=^|[^A-Za-z_\u4e00-\u9fa5])([A-Za-z_\u4e00-\u9fa5][\w\u4e00-\u9fa5 ]*[A-Za-z_\u4e00-\u9fa5])(?=[^A-Za-z_\u4e00-\u9fa5]|$)";

        /// <summary>
        /// 根据构件定义实体及符号id返回参数值字典
        /// </summary>
        /// <param name="def">构件定义实体</param>
        /// <param name="symbolId">符号id</param>
        /// <param name="exceptFormula">是否排除含公式的参数</param>
        /// <returns>参数值字典</returns>
        public Dictionary<string, object> GetParamValues(LcComponentDefinition def, string symbolId, bool exceptFormula = true)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (ParameterDefinition param in this)
            {
                // With exceptFormula true, parameters that have a formula are left out. Each value
                // is read from the component definition for symbolId by Name, and its text form
                // goes through ConvertText; names are unique keys, so Add never meets a duplicate.
                if (!string.IsNullOrEmpty(param.Formula) && exceptFormula)
                    continue;
                object r = def.GetValue(symbolId, param.Name);
                r = param.ConvertText(r?.ToString());
                dict.Add(param.Name, r);
            }
            return dict;
        }

        /// <summary>
        /// 参数值字典
        /// </summary>
        /// <returns>参数值字典</returns>
        public Dictionary<string, object> GetParamValues(bool exceptFormula = true)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            foreach (ParameterDefinition param in this)
            {
                // Same as the overload above, but reads each definition's own Value; ResetValue
                // uses the default, so only formula-free parameters seed evaluation.
                if (!string.IsNullOrEmpty(param.Formula) && exceptFormula)
                    continue;
                object r = param.ConvertText(param.Value?.ToString());
                dict.Add(param.Name, r);
            }
            return dict;
        }

        /// <summary>
        /// 公式字典
        /// </summary>
        /// <returns>公式字典</returns>
        public Dictionary<string, string> GetParamFormulas()
        {
            // Maps Name to formula text for every parameter with a non-empty Formula; the text is
            // passed on unnormalized.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (ParameterDefinition param in this)
            {
                if (!string.IsNullOrEmpty(param.Formula))
                    dict.Add(param.Name, param.Formula);
            }
            return dict;
        }
    }

    /// <summary>
    /// 参数值记录集合
    /// key为参数id，value为参数值
    /// </summary>
    public class ParamValueSet : Dictionary<int, object>
    {
        /// <summary>
        /// 获取参数值
        /// </summary>
        /// <param name="def"></param>
        /// <returns></returns>
        public object GetValue(ParameterDefinition def)
        {
            // A stored value goes through ConvertText on read; an absent or null entry falls back
            // to the definition's Value, which is returned without conversion.
            if (!this.TryGetValue(def.Id, out object value))
                return def.Value;

            if (value == null)
                return def.Value;

            return def.ConvertText(value);
        }

        /// <summary>
        ///只能通过实例def中的GetValue方法获取值
        /// </summary>
        /// <param name="def"></param>
        /// <param name="value"></param>
        public void SetValue(ParameterDefinition def, object value)
        {
            // The value is converted before storing, and a later write for the same id replaces
            // the earlier one.
            value = def.ConvertText(value);
            if (!this.TryAdd(def.Id, value))
            {
                this[def.Id] = value;
            }
        }

        public int Length => this.Count;
    }

    /// <summary>
    /// 参数集 字典默认只支持id强类型，若要改值再做转换，转换过程丢失精度
    /// </summary>
    public class LcParameterSet:IConvertDictionary
    {
        /// <summary>
        /// 参数定义
        /// </summary>
        public ParameterSetDefinition Definition { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public ParamValueSet Values { get; set; }

        /// <summary>
        /// 不可修改项
        /// </summary>
        public List<ParameterDefinition> FixProps { get; set; }
        /// <summary>
        /// 快速索引器  [int]注意：采用index比id快10倍
        /// </summary>
        public object this[int index]
        {
            get
            {
                // Index is a position in Definition, not a parameter id; reading returns the
                // stored value or the definition's default.
                var def = this.Definition[index];
                return Values.GetValue(def);
            }
            set
            {
                var def = this.Definition[index];
                // Writes to definitions listed in FixProps are dropped silently.
                if (FixProps != null && FixProps.Contains(def)) return;
                Values.SetValue(def, value);
            }
        }

        /// <summary>
        /// 快速索引器  [name]注意：根据名称找索引比较慢，且用start开头的key和end开头的key可能存在冲突，故存在存取异常，
        /// </summary>
        /// <param name="name"></param>
        public object this[string name]
        {
            get
            {
                // An unknown name reads as null rather than throwing.
                if (this.Definition.Contains(name))
                {
                    var def = this.Definition[name];
                    return Values.GetValue(def);
                }
                return null;
            }
            set
            {
                // Unknown names are ignored on write, and so are definitions listed in FixProps.
                if (!this.Definition.TryGetValue(name, out var def))
                    return;
                var me = this.Definition[name];
                if (FixProps != null && FixProps.Contains(me)) return;
                Values.SetValue(me, value);
            }
        }

        public LcParameterSet(ParameterSetDefinition definition) : this()
        {
            // The definition set is stored, not copied, so every set made through New on the same
            // definitions shares them and sees their changes.
            Definition = definition;
        }

        public LcParameterSet()
        {
            this.Values = new ParamValueSet();
            this.Definition = new ParameterSetDefinition();
            this.FixProps = new List<ParameterDefinition>();
        }

        public T GetValue<T>(int index) => ConvertValue<T>(this[index]);

        public T GetValue<T>(string name) => ConvertValue<T>(this[name]);

        /// <summary>
        /// 显式指定返回类型，避免强转失败！
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        private static T ConvertValue<T>(object value)
        {
            // Null becomes default(T), for example 0 for int; a value already of type T is
            // returned directly, and a Nullable target converts to its underlying type.
            if (value == null)
                return default;
            if (value is T target)
                return target;

            var targetType = typeof(T);
            var underlyingType = Nullable.GetUnderlyingType(targetType);
            if (underlyingType != null)
                targetType = underlyingType;

            // Enums accept a member name, through Enum.Parse (case-sensitive; an unknown name
            // throws), or a numeric value.
            if (targetType.IsEnum)
            {
                if (value is string name)
                    return (T)Enum.Parse(targetType, name);
                return (T)Enum.ToObject(targetType, value);
            }

            // IConvertible values go through Convert.ChangeType with the current culture; a stored
            // double 3.7 read as int becomes 4 and 2.5 becomes 2, because the conversion rounds to
            // even. Anything else falls through to a direct cast, which throws
            // InvalidCastException when the types differ.
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
                return (T)Convert.ChangeType(value, targetType);

            return (T)value;
        }

        public void SetValue(int index, object value)
        {
            this[index] = value;
        }

        public void SetValue(string name, object value)
        {
            // Unlike the name indexer, an unknown name throws KeyNotFoundException here; a fixed
            // parameter is still skipped by the indexer.
            var def = this.Definition[name];
            this[def.Name] = value;
        }

        /// <summary>
        /// 设参数值，需指定显示名，方法解引用获取val类型
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="value"></param>
        public void SetValueByDisPlayName(string displayName, object value)
        {
            // An unknown display name returns silently. The value is converted by the definition's
            // DataType and written to Values directly, so FixProps does not apply here.
            var def = this.Definition.GetItemByDisplayName(displayName);
            if (def == null)
                return;
            switch (def.DataType)
            {
                case StorageType.Double:
                    if (value?.ToString() == string.Empty)
                        this.Values.SetValue(def, 0.0);
                    else
                        this.Values.SetValue(def, Convert.ToDouble(value));
                    break;
                case StorageType.String:
                    this.Values.SetValue(def, Convert.ToString(value));
                    break;
                case StorageType.Int:
                    this.Values.SetValue(def, Convert.ToInt32(value));
                    break;
                case StorageType.Bool:
                    this.Values.SetValue(def, Convert.ToBoolean(value));
                    break;
                case StorageType.ElementId:
                    this.Values.SetValue(def, Convert.ToString(value));
                    break;
                // Other storage types store nothing; the assignment only changes the local
                // parameter.
                default: value = null; break;
            }
        }

        /// <summary>
        /// 设参数值，需指定id，方法解引用获取val类型
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void SetValueById(int id, object value)
        {
            // The id must exist in Definition, since GetItemById returns null otherwise and
            // SetValue then dereferences the definition; FixProps is not consulted.
            var def = this.Definition.GetItemById(id);
            this.Values.SetValue(def, value);
        }

        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public LcParameterSet Clone()
        {
            // The clone shares this Definition instance but gets its own Values and FixProps.
            var paramSet = new LcParameterSet(this.Definition);
            paramSet.Copy(this);
            return paramSet;
        }

        /// <summary>
        /// 拷贝
        /// </summary>
        public void Copy(LcParameterSet set)
        {
            // Values are copied by name under this set's current FixProps, so a fresh clone, whose
            // list is still empty, receives every value. A parameter with no stored value gets its
            // default written in explicitly, because the getter falls back to def.Value; a name
            // missing from this Definition makes SetValue throw.
            foreach (var def in set.Definition)
            {
                this.SetValue(def.Name, set[def.Name]);
            }
            if(set.FixProps != null)
            {
                // The new list holds the same definition instances; a null source list leaves this
                // set's list as it was.
                FixProps = new List<ParameterDefinition>();
                foreach (var p in set.FixProps)
                {
                    FixProps.Add(p);
                }
            }
        }

        /// <summary>
        ///  自定义序列化方案
        /// </summary>
        /// <param name="dict"></param>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Keys are added, not set, so a dict that already holds any of them makes Add throw.
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Definition", Definition);
            dict.Add("Values", Values);
            dict.Add("FixProps", FixProps);
            return dict;
        }

        /// <summary>
        /// 自定义反序列化
        /// </summary>
        /// <param name="props"></param>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Definition is refilled with clones that keep their stored ids, which lets the
            // id-keyed Values below line up with them.
            var def = props.GetObjects<ParameterSetDefinition, ParameterDefinition>("Definition");
            this.Definition?.Clear();
            this.Definition?.Merge(def);

            // Deserialized FixProps are separate objects from those in Definition; the indexers
            // match them through List.Contains, that is, by ParameterDefinition equality.
            var fixProps = props.GetObjects<List<ParameterDefinition>, ParameterDefinition>("FixProps");
            this.FixProps.Clear();
            this.FixProps.AddRange(fixProps);

            // Value keys come back as strings and are parsed as int ids, throwing FormatException
            // if a key is not numeric. Raw values are stored without ConvertText, which is applied
            // when they are read through ParamValueSet.GetValue.
            var values = props.GetDictionary("Values").ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
            this.Values.Clear();
            foreach (var kvp in values)
            {
                this.Values[kvp.Key] = kvp.Value;
            }
        }

    }
    #endregion
}
