/*
 * Represents a view that refers to a drawing only by its id. DrawingId changes go through SetProps
 * and SetProp, which raise change notifications. The Drawing getter resolves the id against the
 * drawings of all buildings in the document and caches the result. Only the id is serialized.
 * GetReleatedDrawing links the drawing to its building and level, then looks in the linked
 * documents for a drawing frame on a level with the same Index.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class LcSViewProxyDef : LcViewDef
    {
        /// <summary>
        /// Property id for DrawingId in SetProps, SetProp and GetProp.
        /// </summary>
        private const int PN_DrawingId = 10401;

        /// <summary>
        /// -1 means no drawing; the getter searches only for ids greater than zero.
        /// </summary>
        long drawingId = -1;

        LcDrawing drawing;
        public LcDrawing Drawing
        {
            get
            {
                // Searches again when nothing is cached or the cached drawing's id differs from
                // DrawingId. If the id isn't found, the previously cached value, possibly null, is
                // returned.
                if(drawing == null || drawing.Id != DrawingId)
                {
                    if(DrawingId > 0)
                    {
                        var id = DrawingId;
                        var drawings = Document.Buildings.SelectMany(x => x.Drawings).ToList();
                        var drawingIds = drawings.Select(x=>x.Id).ToList();
                        if(drawingIds.Contains(id))
                        {
                            drawing = drawings.FirstOrDefault(x => x.Id == id);
                        }
                        
                    }
                }
                return drawing;
            }
            set
            {
                drawing = value;
                // Assigning null stores -1. The private setter routes through SetProps, so change
                // events fire.
                DrawingId = value?.Id ?? -1;
            }
        }

        public long DrawingId { get => drawingId;
            private set
            {
                SetProps((PN_DrawingId, value));
            }
        }

        public double SectionElevation { get => Drawing.CuttingHeight; }

        /// <summary>
        /// Handles PN_DrawingId only when the base class didn't, and raises before and after
        /// notifications with the old and new id around the assignment.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_DrawingId)
                {
                    OnPropertyChangedBefore(nameof(DrawingId), DrawingId, propVal);
                    var preVal = DrawingId;
                    this.drawingId = (long)propVal;
                    OnPropertyChangedAfter(nameof(DrawingId), preVal, propVal);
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
            var v = base.GetProp(propId);
            // Falls back to the field only when the base returns null for this id.
            if (v == null && propId == PN_DrawingId)
                return drawingId;
            return v;
        }

        public LcSViewProxyDef() : base()
        {
            ViewTypeName = "结构视图代理";
        }

        
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // DrawingId is optional in stored data; when the key is absent, the current id is
            // kept, -1 for a new instance.
            if(props.ContainsKey("DrawingId"))
                DrawingId = props.GetLong("DrawingId");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Guards against a base implementation that returns null.
            dict = (base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>());
            dict.Add("DrawingId", DrawingId);
            return dict;
        }

        public override Box2 GetBoundingBox()
        {
            // Starts from an empty box and widens it by each element's bounding box.
            var bbox = new Box2(null, null);
            foreach (var ele in Elements)
            {
                bbox.Union(ele.BoundingBox);
            }
            return bbox;
        }

        /// <summary>
        /// Sets Drawing.LcBuilding to the first building that lists this drawing and finds the
        /// level whose drawing frames hold drawingId. It copies the drawing's ViewScale onto this
        /// view. It then returns the first drawing frame from a linked building whose level has the
        /// same Index and non-empty frames, or null.
        /// </summary>
        public LcDrawing GetReleatedDrawing()
        {
            foreach (var building in Document.Buildings)
            {
                if (building.Drawings.Select(x => x.Id).ToList().Contains(Drawing.Id))
                {
                    Drawing.LcBuilding = building;
                    break;
                }
            }
            var lcBuilding = Drawing.LcBuilding;
            if (lcBuilding == null)
                return null;
            var level = lcBuilding.Levels.FirstOrDefault(x => x.DrawingFrames.Any(d => d.Id == drawingId));
            ViewScale = drawing.ViewScale;
            if (level != null)
            {
                // Grouping by FilePath and taking the first entry keeps one linked document per
                // path, so a document linked twice is searched once.
                foreach (var docFile in Drawing.Document.LinkDocs.GroupBy(x => x.FilePath).Select(x => x.FirstOrDefault()).ToList())
                {
                    foreach (var b in docFile.Buildings.Where(x => x.Levels.Where(y => y.Index.Equals(level.Index) && y.DrawingFrames?.Count > 0).Count() > 0).ToList())
                    {
                        // Returns inside the first matching building, so later buildings and
                        // linked documents are not examined.
                        return b.Levels.Where(y => y.Index.Equals(level.Index) && y.DrawingFrames?.Count > 0).ToList().Cast<LcLevel>().
                             Select(x => x.DrawingFrames).SelectMany(x => x).Cast<LcDrawing>().ToList().FirstOrDefault();
                    }
                }
            }
            return null;
        }
    }
}
