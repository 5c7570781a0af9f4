/*
 * Groups parameter definition sets by category name, and merges, removes, deep-copies and
 * serializes them. DocumentParams is a KeyedCollection keyed by each CateParams.RelatedCateName,
 * so a category name appears at most once and this[name] throws when the name is absent. SetVal
 * either adds a clone of a new category or merges its definitions, by parameter id, into the
 * category already stored. CateParams pairs a category name with a ParameterSetDefinition, which
 * keeps its own id index, and every deep copy here goes through ParameterSetDefinition.Clone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// 文档参数集
    /// </summary>
    public class DocumentParams : KeyedCollection<string, CateParams>
    {
        /// <summary>
        /// The key is read when an item is added; changing RelatedCateName on a stored item
        /// afterwards does not update the lookup.
        /// </summary>
        protected override string GetKeyForItem(CateParams item) => item.RelatedCateName;
        /// <summary>
        /// Returns this for chaining.
        /// </summary>
        public DocumentParams SetVal(CateParams def)
        {
            // A new category is stored as a clone, so later changes to def do not reach this
            // collection.
            string name = def.RelatedCateName;
            //判定类别是否存在，若不存在则添加新类型
            if (!this.Contains(name))
            {
                this.Add(def.Clone());
            }
            else
            {
                //添加定义
                //若不存在id，则添加副本，若存在则添加到定义中
                foreach (var item in def.Definition.ToList())
                {
                    // An added definition whose Name already exists under a different id throws
                    // ArgumentException, because the definition set is keyed by name.
                    if (this[name].Definition.GetItemById(item.Id) != null)
                        this[name].Definition.GetItemById(item.Id).Copy(def.Definition.GetItemById(item.Id));
                    else
                        this[name].Definition.Add(item);
                }
            }
            return this;
        }

        /// <summary>
        /// 根据参数定义id，移除全部对应参数
        /// </summary>
        /// <param name="def"></param>
        public void RemoveVal(ParameterDefinition def)
        {
            // The id test only decides whether to call Remove; Remove(def) goes through
            // Collection<T>.Remove, which finds the stored entry by equality with def rather than
            // by id. Every category that holds the id is processed.
            foreach (var item in this)
            {
                //若定义无此id，则跳过
                if (item.Definition.GetItemById(def.Id) == null)
                    continue;
                //否则移除对应定义，减小文档体积
                else
                    item.Definition.Remove(def);
            }
        }
        //由于文档参数不只继承于此处的CateParams，也会自定义参数继承目前参数类型基类，故减少了参数自定义的集成规模，这里只列举关联的参数类型
        public List<string> GetRelatedCates(ParameterDefinition definition)
        {
            // Lists, in collection order, the names of every category whose definition set
            // contains definition.Id; the list is empty when none does.
            return this.ToList().Where(x => { return x.Definition.Select(a => a.Id).ToList().Contains(definition.Id); }).Select(x => x.RelatedCateName).ToList();
        }

        /// <summary>
        /// Deep copy: each CateParams and its definition set are cloned, and the parameter ids are
        /// kept.
        /// </summary>
        public DocumentParams Clone()
        {
            var @params = new DocumentParams();
            foreach (var def in this)
            {
                var clonedDef = def.Clone();
                @params.Add(clonedDef);
            }
            return @params;
        }

        /// <summary>
        /// Replaces the contents with clones of src, so afterwards this and src share no CateParams
        /// instances.
        /// </summary>
        public DocumentParams Copy(DocumentParams src)
        {
            this.Clear();
            foreach (var def in src)
            {
                var clonedDef = def.Clone();
                this.Add(clonedDef);
            }
            return this;
        }

        /// <summary>
        /// Equal only when the counts match and the items match position by position under
        /// CateParams.Equals, so the same categories in another order compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DocumentParams target)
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
                        CateParams targetDef = target[i];
                        CateParams def = this[i];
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
        /// 根据名称返回该类别
        /// </summary>
        /// <param name="cateName"></param>
        /// <returns></returns>
        public CateParams GetItemByCateName(string cateName)
        {
            // Returns null for an unknown name, where this[cateName] would throw
            // KeyNotFoundException; names are compared ordinally and case-sensitively.
            for (int i = 0; i < this.Count; i++)
            {
                CateParams item = this.ToList()[i];
                if (item.RelatedCateName == cateName)
                {
                    return item;
                }
            }
            return null;
        }
    }

    public class CateParams : IConvertDictionary
    {
        public string RelatedCateName { get; set; }
        public ParameterSetDefinition Definition { get; set; }

        /// <summary>
        /// A null set leaves the empty set made by the parameterless constructor, so Definition is
        /// never null after construction; a non-null set is stored as given, not copied.
        /// </summary>
        public CateParams(string relatedCateName, ParameterSetDefinition definitions) : this()
        {
            this.RelatedCateName = relatedCateName;
            if (definitions != null)
            { this.Definition = definitions; }
        }

        /// <summary>
        /// The definition is added to the fresh set as it is; if its Id is 0, the set assigns one
        /// from 1000 upward and writes it onto the instance.
        /// </summary>
        public CateParams(string relatedCateName, ParameterDefinition definition) : this()
        {
            this.RelatedCateName = relatedCateName;
            if (definition != null)
            { this.Definition.Add(definition); }
        }

        public CateParams()
        {
            this.Definition = new ParameterSetDefinition();
        }

        /// <summary>
        /// Deep copy through Copy, which clones the definition set.
        /// </summary>
        public CateParams Clone() => new CateParams().Copy(this);

        public CateParams Copy(CateParams src)
        {
            this.RelatedCateName = src.RelatedCateName;
            this.Definition = src.Definition.Clone();
            return this;
        }

        /// <summary>
        ///  自定义序列化方案
        /// </summary>
        /// <param name="dict"></param>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Keys are added, not set, so a passed dict that already holds "RelatedCateName" or
            // "Definition" makes Add throw ArgumentException.
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("RelatedCateName", RelatedCateName);
            dict.Add("Definition", Definition);
            return dict;
        }

        /// <summary>
        /// 自定义反序列化
        /// </summary>
        /// <param name="props"></param>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.RelatedCateName = props.GetString("RelatedCateName");
            var def = props.GetObjects<ParameterSetDefinition, ParameterDefinition>("Definition");
            // The set is cleared and refilled with clones of the read definitions rather than
            // replaced; stored ids are kept and the id counter is rebuilt from them.
            this.Definition.Clear();
            this.Definition.Merge(def);
        }

    }
}
