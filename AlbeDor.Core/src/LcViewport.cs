/*
 * Holds a named view of the drawing (a world-space centre, a zoom scale, a pixel size and display
 * options) and keeps viewports in a collection keyed by object Id. ToDictionary and FromDictionary
 * round-trip only Name, Center and Scale on top of the base LcObject fields. Width, Height and the
 * display options are carried over by Copy and Clone but are not serialized.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class LcViewport : LcObject
    {
        #region 属性

        /// <summary>
        /// 视口名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 视口中心点（世界坐标）
        /// </summary>
        public Vector2 Center { get; set; } = new Vector2(0, 0);

        /// <summary>
        /// 缩放比例（1.0 = 1:1）
        /// </summary>
        public double Scale { get; set; } = 1.0;

        /// <summary>
        /// 是否在原点显示 UCS 图标
        /// </summary>
        public bool UCSIconAtOrigin { get; set; } = true;

        /// <summary>
        /// 圆弧平滑度（采样点数）
        /// </summary>
        public int ArcSmoothness { get; set; } = 200;

        /// <summary>
        /// 视口高度（像素）
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 视口宽度（像素）
        /// </summary>
        public double Width { get; set; }
        #endregion
        #region 序列化
        /// <summary>
        /// 对象属性序列化到字典
        /// </summary>
        /// <param name="dict"></param>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base call returns the dictionary to fill. Dictionary.Add throws on a key that is
            // already present, so each of these keys may be written only once.
            dict = base.ToDictionary(dict);
            dict.Add("Name", Name);
            dict.Add("Center", Center);
            dict.Add("Scale", Scale);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Name = props.GetString("Name");
            Center = props.GetVector2("Center");
            Scale = props.GetDouble("Scale");
        }

        public LcViewport Clone()
        {
            // Copy fills a fresh viewport from this one, then this viewport's Document is passed
            // to Initilize on the copy.
            var obj = new LcViewport().Copy(this);
            obj.Initilize(Document);
            return obj;
        }

        public LcViewport Copy(LcViewport src)
        {
            Name = src.Name;
            // Center is updated by calling Copy on this viewport's own Center with the source's
            // Center, rather than by assigning the source's Center here.
            Center.Copy(src.Center);
            Scale = src.Scale;
            Width = src.Width;
            Height = src.Height;
            return this;
        }
        #endregion
    }
    /// <summary>
    /// 视口集合（支持索引访问和键值查找）
    /// </summary>
    public class ViewportCollection : System.Collections.ObjectModel.KeyedCollection<string, LcViewport>
    {
        /// <summary>
        /// Items are keyed by the string form of their Id, so adding two viewports with the same Id
        /// throws ArgumentException, and key lookups need that string form.
        /// </summary>
        protected override string GetKeyForItem(LcViewport item) => item.Id.ToString();

        // 可选：支持名称查找
        public LcViewport GetByName(string name)
        {
            // A linear scan with case-sensitive string equality returns the first viewport whose
            // Name matches, or null when none matches, including on an empty collection.
            foreach (LcViewport viewport in this)
            {
                if (viewport.Name == name)
                    return viewport;
            }
            return null;
        }
    }
}
