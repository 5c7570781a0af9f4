/*
 * Keeps a document's line types in two dictionaries, one keyed by Id and one by name ignoring
 * case, and each add or remove touches both. Initilize seeds ByLayer, ByBlock, 连续, Continuous and
 * DASH. AddLineType and LoadLineTypeDef throw on duplicates, while AddLoadLineType replaces a
 * same-named entry. Lookups by name or Id return null when nothing matches, and enumeration walks
 * the Id map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    public class LcLineTypeCollection : LcObject, IEnumerable<LcLineType>
    {
        #region 属性
        private Dictionary<long, LcLineType> linetypeRefById = new Dictionary<long, LcLineType>();
        /// <summary>
        /// Because the comparer ignores case, Continuous and continuous count as one name.
        /// </summary>
        private Dictionary<string, LcLineType> linetypeRefByName = new Dictionary<string, LcLineType>(StringComparer.OrdinalIgnoreCase);
        #endregion

        public LcLineType this[string name]
        {
            get
            {
                // A null name returns null here instead of reaching the dictionary, which throws
                // on a null key.
                if (name == null)
                    return null;

                this.linetypeRefByName.TryGetValue(name, out var value);
                return value;
            }
        }

        public LcLineType this[long id] // 内部用, 外部可以用LcObject node.GetObject<LcLayer>(layerId)
        {
            get
            {
                this.linetypeRefById.TryGetValue(id, out var value);
                return value;
            }
        }

        #region 初始化
        public override void Initilize(LcDocument document)  // 放草图里面，添加一个马上就起作用了。
        {
            base.Initilize(document);

            // 添加ByLayer线型, 默认要添加的，后面不允许删除
            this.AddLineType(new LcLineType(new LcLineTypeCommonDefinition("ByLayer", "", 0, null)));
            this.AddLineType(new LcLineType(new LcLineTypeCommonDefinition("ByBlock", "", 0, null)));
            this.AddLineType(new LcLineType(new LcLineTypeCommonDefinition("连续", "Soild Line", 0, null))); // 默认
            this.AddLineType(new LcLineType(new LcLineTypeCommonDefinition("Continuous", "Continuous", 0, null)));

            // DASH
            // 格式很固定，不要改。为了兼容scale _type需要匹配A开头的行，不需要空行的干扰（dxf文件同样如此，好像连不动的"- "也不能有空格）
            // 可以添加空格commit，但是要确保scale能识别到.25,0.1。若只用逗号分割LcLineTypeCommonDefinition又会出错！
            string firstLine = "*DASH,__ __ __ __ __ __ __ __ __ __ __ __ __ __ __ __ __ __";// ☆只有第一個一定要字母開頭          
            string secondLine1 = "A,.25,-.1";//[A,.5,-.25,1,-.25] ☆
            // The two-line constructor takes the header and the pattern text; the A line gives a
            // .25 dash followed by a .1 gap.
            LcLineType lineType1 = new LcLineType(new LcLineTypeCommonDefinition(firstLine, secondLine1));
            this.AddLineType(lineType1);
        }

        public long AddLineType(LcLineType lineType)
        {
            // The entry is initialized against this collection's document before its Id is read as
            // a key.
            lineType.Initilize(this.Document);

            // Add throws on a duplicate Id or name. Neither map keeps the entry when either one
            // rejects it, so the two maps stay in step.
            this.linetypeRefByName.Add(lineType.Name, lineType);
            try
            {
                this.linetypeRefById.Add(lineType.Id, lineType);
            }
            catch
            {
                this.linetypeRefByName.Remove(lineType.Name);
                throw;
            }
            return lineType.Id;
        }

        public long AddLoadLineType(LcLineType lineType)
        {
            // An existing entry with the same name, in any letter case, is removed from both maps
            // first, so the new one replaces it.
            if (IsHave(lineType))
                this.Remove(lineType.Name);
            // This path skips Initilize, and TryAdd keeps any entry already under that key instead
            // of throwing.
            this.linetypeRefById.TryAdd(lineType.Id, lineType);
            this.linetypeRefByName.TryAdd(lineType.Name, lineType);
            return lineType.Id;
        }

        public long LoadLineTypeDef(LcLineTypeCommonDefinition lineTypeDef)
        {
            var lineType = new LcLineType(lineTypeDef);
            // Goes through AddLineType, so a name or Id already present throws.
            return AddLineType(lineType);
        }

        public string[] GetAllLineTypeNames()
        {
            // Names come back in the casing of the entry that was added.
            return this.linetypeRefByName.Keys.ToArray();
        }
        #endregion

        #region 实用工具

        public List<LcLineType> ToList()
        {
            return linetypeRefById.Values.ToList();
        }
        public LcLineType Remove(LcLineType lineType) // 删除直线无影响。会变直线
        {
            // Each removal does nothing for a key that is not present, and the same object is
            // returned.
            this.linetypeRefById.Remove(lineType.Id);
            this.linetypeRefByName.Remove(lineType.Name);
            return lineType;
        }

        public LcLineType Remove(long id)
        {
            var lineType = this[id];
            this.Remove(lineType);

            return lineType;
        }

        public LcLineType Remove(string name) // 慎重，慎重。
        {
            // The name lookup ignores case, so removing dash also removes DASH.
            LcLineType lineType = this[name];
            this.Remove(lineType);
            return lineType;
        }

        public bool IsHave(LcLineType lineType)
        {
            // Only the name is checked, ignoring case; the pattern is not compared.
            if (linetypeRefByName.TryGetValue(lineType.Name, out LcLineType value))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsSame(LcLineType lineType)
        {
            linetypeRefByName.TryGetValue(lineType.Name, out LcLineType curLineType);
            // Patterns match when the descriptor strings are equal one by one in order, so .25 and
            // 0.25 count as different.
            if (curLineType.Definition.Descriptors.SequenceEqual(lineType.Definition.Descriptors))
            {
                return true;
            }
            return false;
        }

        public void Clear()
        {
            // This also drops the built-in entries added by Initilize.
            this.linetypeRefById.Clear();
            this.linetypeRefByName.Clear();
        }
        #endregion

        #region 迭代器
        public IEnumerator<LcLineType> GetEnumerator()
        {
            return this.linetypeRefById.Values.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.linetypeRefById.Values.GetEnumerator();
        }
        #endregion

    }
}
