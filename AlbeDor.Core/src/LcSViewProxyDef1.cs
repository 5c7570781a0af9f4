/*
 * Defines a view proxy built on the group view definition, so it also keeps ViewScale, and links
 * it to an LcDrawing by DrawingId. On read, the drawing is found by gathering the drawings of
 * every building in the document and matching the id; it stays cached until the id changes. The
 * section elevation and the bounding box are both taken from that drawing. DrawingId goes through
 * SetProps and the overridden SetProp and GetProp, and the dictionary round trip adds its key
 * after the base keys.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using AlbeDor.MathLib;
    using System.Linq;
    using System.Text.Json.Serialization;
    using System.Collections.Generic;
    using AlbeDor.Core;
    using System;

    public class LcSViewProxyDef1 : LcGroupViewDef
    {
        LcDrawing drawing;
        private long drawingId = -1;
        /// <summary>
        /// 10401 stays clear of the 10402 id that the base class uses for ViewScale, and the base
        /// SetProp is asked first.
        /// </summary>
        private const int PN_DrawingId = 10401;
        public LcDrawing Drawing
        {
            get
            {
                // A search runs only for ids above zero, and only when nothing is cached or the
                // cached drawing's Id differs; if no drawing has the id, the field is left as it
                // was.
                if ((drawing == null || drawing?.Id != DrawingId) && DrawingId > 0)
                {
                    var targetId = DrawingId;
                    var drawings = Document.Buildings.SelectMany(x => x.Drawings).ToList();
                    var drawingIds = drawings.Select(x => x.Id).ToList();
                    if (drawingIds.Contains(targetId))
                    {
                        drawing = drawings.FirstOrDefault(x => x.Id == targetId);
                    }
                }
                return drawing;
            }
            set
            {
                drawing = value;
                // Null sets the id to -1, which stops the getter from searching.
                DrawingId = value?.Id ?? -1;
            }
        }
        /// <summary>
        /// 视图层定义内容的id
        /// </summary>
        public long DrawingId
        {
            get => drawingId;
            private set
            {
                SetProps((PN_DrawingId, value));
            }
        }

        /// <summary>
        /// 关联平面图的剖切高度
        /// </summary>
        public double SectionElevation
        {
            // Needs a resolvable drawing; if Drawing is null, this read throws
            // NullReferenceException.
            get => Drawing.CuttingHeight;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_DrawingId)
                {
                    OnPropertyChangedBefore(nameof(DrawingId), DrawingId, propVal);
                    var _old = DrawingId;
                    this.drawingId = (long)propVal;
                    OnPropertyChangedAfter(nameof(DrawingId), _old, propVal);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val == null && propId == PN_DrawingId)
            {
                return drawingId;
            }
            return val;
        }

        /// <summary>
        /// 从字典初始化当前对象（由具体对象实现）
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            if (props.ContainsKey(nameof(DrawingId)))
            {
                // Loading goes through the private setter, so change notifications fire.
                DrawingId = props.GetLong(nameof(DrawingId));
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(DrawingId), DrawingId);

            return dict;
        }

        /// <summary>
        /// 返回关联平面图的包围盒
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            // As with SectionElevation, Drawing must not be null; the proxy's box comes entirely
            // from the drawing.
            return Drawing.BoundingBox;
        }
    }
}
