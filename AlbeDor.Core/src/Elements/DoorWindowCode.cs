/*
 * Stores one door or window code with its width, height and a string-keyed count table, plus a
 * collection of such codes that is indexed by the Code string and can also be searched by CodeId.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class DoorWindowCode
    {
        public long CodeId { get; set; }                 // 编码ID（系统自动生成）
        public string Code { get; set; }        // 门窗编号
        public double Width { get; set; }                // 宽度
        public double Height { get; set; }               // 高度
        /// <summary>
        /// The two numbers are joined with a multiplication sign, so Width 900 and Height 2100 give
        /// "900×2100". The numbers are formatted by double.ToString in the current culture.
        /// </summary>
        public string Size { get { return Width.ToString() + "×" + Height.ToString(); } } // 尺寸组合
        public Dictionary<string, int> AllStats { get; set; } = new Dictionary<string, int>(); // 统计数据
        public string Type { get; set; }        // 门窗类型
    }
    public class DoorWindowCodeCollection : KeyedCollection<string, DoorWindowCode>
    {
        protected override string GetKeyForItem(DoorWindowCode item)
        {
            // Code is the lookup key, so adding a second item with the same Code throws
            // ArgumentException.
            return item.Code;
        }
        public DoorWindowCode this[long codeId]
        {
            get
            {
                // Each lookup by CodeId is a linear scan. If no item has that id, First throws
                // InvalidOperationException. If several items share the id, the earliest one wins.
                return this.First(x => x.CodeId == codeId);
            }
        }
    }
}
