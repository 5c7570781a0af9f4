/*
 * LcDrawing is a block reference to a drawing frame that tracks a set of elements, an optional
 * link to a building and four view settings (cutting height, view scale, bottom and top
 * projection). Setters route through SetProps into SetProp, which raises before/after change
 * notifications and pushes cutting height and view scale down to component instances.
 * FromDictionary stores only the building's Id, and ReadObjectRefs later swaps that for the
 * matching loaded object. The insert and remove hooks keep the building's drawing list and its
 * levels in step, and delDrawings lets a removed drawing rejoin the building when it is inserted
 * again.
 */
using AlbeDor.Core.Elements.Basic;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;


namespace AlbeDor.Core.Elements
{
    public class LcDrawing : LcBlockRef
    {
        #region property_num
        /// <summary>
        /// Property ids dispatched by SetProp and GetProp; the base class sees every id first, so
        /// an id the base also handles never reaches these cases.
        /// </summary>
        public const int PN_CuttingHeight = 10908;
        public const int PN_ViewScale = 10909;
        public const int PN_BottomProj = 10910;
        public const int PN_TopProj = 10911;
        #endregion
        public event MetrolPointChange MetrolChanged;

        public LcDrawingFrame DrawingFrame { get { return Block as LcDrawingFrame; } }
        /// <summary>
        /// Uses the building base point when one is set, otherwise the lower-left corner of the
        /// bounding box.
        /// </summary>
        public Vector2 BaseLocation => buildingBasePoint?.Point ?? BoundingBox.Min;
        public MetroBasePointCollection MetrolBasePoints { get; set; } = new MetroBasePointCollection();
        LcBasePoint buildingBasePoint;
        public LcBasePoint BuildingBasePoint
        {
            get { return buildingBasePoint; }
            set
            {
                buildingBasePoint = value;
                // Any assignment, including the null set in ResetContent, marks the element as
                // changed.
                DirtyType = DirtyType.Change;
            }
        }
        /// <summary>
        /// Keyed by element id; ReadObjectRefs rebuilds this map from the keys alone, so values may
        /// be placeholders until it runs.
        /// </summary>
        public Dictionary<long, LcElement> Elements { get; set; }
        public LcBuilding LcBuilding { get; set; }
        private double cuttingHeight = 1200;
        public double CuttingHeight
        {
            get => cuttingHeight;
            set
            {
                // The field is not written here; SetProp stores the value, propagates it and
                // raises the notifications.
                this.SetProps((PN_CuttingHeight, value));
            }
        }
        private int viewScale = 100;
        public int ViewScale
        {
            get => viewScale;
            set
            {
                this.SetProps((PN_ViewScale, value));
            }
        }
        private double bottomProj = 50;
        public double BottomProj
        {
            get => bottomProj;
            set
            {
                this.SetProps((PN_BottomProj, value));
            }
        }
        private double topProj = 1800;
        public double TopProj
        {
            get => topProj;
            set
            {
                this.SetProps((PN_TopProj, value));
            }
        }
        public void ResetContent()
        {
            Elements = new Dictionary<long, LcElement>();
            BuildingBasePoint = null;
        }
        public LcDrawing()
        {
            this.Type = BuiltinElementType.Drawing;
            Elements = new Dictionary<long, LcElement>();
            // Goes through SetProp, so notifications fire even though the field already holds
            // 1200; with Elements still empty, the propagation step changes nothing.
            CuttingHeight = 1200;
        }
        public LcDrawing(LcDrawingFrame block) : this()
        {
            this.Block = block;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            switch (propId)
            {
                case PN_CuttingHeight:
                    {
                        // The old value is captured before assignment so the after-notification
                        // can report it; propVal must be a boxed double, because unboxing a boxed
                        // int with this cast throws.
                        OnPropertyChangedBefore(nameof(CuttingHeight), cuttingHeight, propVal);
                        var oldValue = cuttingHeight;
                        cuttingHeight = (double)propVal;
                        // Instances are updated before the after-notification, so listeners
                        // already see the new height on the components.
                        ResetInstanceCuttingHei(cuttingHeight);
                        OnPropertyChangedAfter(nameof(CuttingHeight), oldValue, cuttingHeight);
                        return true;
                    }
                case PN_ViewScale:
                    {
                        OnPropertyChangedBefore(nameof(ViewScale), viewScale, propVal);
                        var oldValue = viewScale;
                        // propVal must be a boxed int here.
                        viewScale = (int)propVal;
                        ResetInstanceViewScale(viewScale);
                        OnPropertyChangedAfter(nameof(ViewScale), oldValue, viewScale);
                        return true;
                    }
                case PN_TopProj:
                    {
                        OnPropertyChangedBefore(nameof(TopProj), topProj, propVal);
                        var oldValue = topProj;
                        topProj = (double)propVal;
                        OnPropertyChangedAfter(nameof(TopProj), oldValue, topProj);
                        return true;
                    }
                case PN_BottomProj:
                    {
                        OnPropertyChangedBefore(nameof(BottomProj), bottomProj, propVal);
                        var oldValue = bottomProj;
                        bottomProj = (double)propVal;
                        OnPropertyChangedAfter(nameof(BottomProj), oldValue, bottomProj);
                        return true;
                    }
            }
            return false;
        }
        private void ResetInstanceCuttingHei(double cuttingHei)
        {
            // Only element values that implement IComponentInstance are touched, and only those
            // whose height differs are assigned, so unchanged instances get no redundant set.
            var items = Elements.Select(x => x.Value).OfType<IComponentInstance>().ToList();
            foreach (var item in items)
            {
                if (item.CuttingHeight != cuttingHei)
                {
                    item.CuttingHeight = cuttingHei;
                }
            }
        }
        private void ResetInstanceViewScale(int scale)
        {
            var items = Elements.Select(x => x.Value).OfType<IComponentInstance>().ToList();
            foreach (var item in items)
            {
                if (item.ViewScale != scale)
                {
                    item.ViewScale = scale;
                }
            }
        }
        protected override object GetProp(int propId)
        {
            // A non-null result from the base class always wins; the drawing's own ids are
            // answered only when the base returns null, and unknown ids yield null.
            var baseVal = base.GetProp(propId);
            if (baseVal == null)
            {
                switch (propId)
                {
                    case PN_CuttingHeight:
                        return CuttingHeight;
                    case PN_ViewScale:
                        return ViewScale;
                    case PN_BottomProj:
                        return BottomProj;
                    case PN_TopProj:
                        return TopProj;
                }

            }
            return baseVal;
        }
        /// <summary>
        /// Each stored id is looked up by a linear scan of objs, and ids with no match are dropped.
        /// For example, keys {5, 9} with only object 5 loaded leave Elements holding just {5:
        /// object 5}.
        /// </summary>
        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            var allElements = new Dictionary<long, LcElement>();
            foreach (var id in Elements.Keys)
            {
                var element = objs.FirstOrDefault(e => e.Id == id) as LcElement;
                if (element != null)
                {
                    allElements.Add(element.Id, element);
                }
            }
            Elements = allElements;
            if (this.LcBuilding != null)
            {
                // Replaces the Id-only stub with the loaded building of the same Id, or null if
                // none matches or the match is not an LcBuilding.
                this.LcBuilding = objs.FirstOrDefault(d => d.Id == this.LcBuilding.Id) as LcBuilding;
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (BuildingBasePoint != null)
            {
                // Dictionary.Add throws if the base class already wrote one of these keys.
                dict.Add("BuildingBasePoint", BuildingBasePoint);
            }
            if (LcBuilding != null)
            {
                dict.Add("LcBuilding", LcBuilding.Id);
            }
            dict.Add("CuttingHeight", CuttingHeight);
            dict.Add("ViewScale", ViewScale);
            dict.Add("BottomProj", BottomProj);
            dict.Add("TopProj", TopProj);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("LcBuilding"))
            {
                // Only the Id is known at this point; ReadObjectRefs resolves it to the real
                // building.
                this.LcBuilding = new LcBuilding { Id = props.GetLong("LcBuilding") };
            }
            if (props.ContainsKey("BuildingBasePoint"))
            {
                // Prefers the first base point inside the block and falls back to the serialized
                // entry only when the block has none; Block must be set whenever this key is
                // present.
                BuildingBasePoint = (LcBasePoint)Block.Elements.FirstOrDefault(o => o is LcBasePoint);
                if (BuildingBasePoint == null)
                {
                    BuildingBasePoint = props.GetElement<LcBasePoint>("BuildingBasePoint", Document);
                }
            }
            if (props.ContainsKey("CuttingHeight"))
            {
                // Assigned through the property so SetProp runs, raising notifications and
                // propagating to whatever component instances Elements holds at this time.
                this.CuttingHeight = props.GetDouble("CuttingHeight");
            }
            if (props.ContainsKey("ViewScale"))
            {
                this.ViewScale = props.GetInt("ViewScale");
            }
            if (props.ContainsKey("BottomProj"))
            {
                this.BottomProj = props.GetDouble("BottomProj");
            }
            if (props.ContainsKey("TopProj"))
            {
                this.TopProj = props.GetDouble("TopProj");
            }
        }
        public override Box2 GetBoundingBox()
        {
            // Unions the boxes of the container's elements, skipping text and transforming each
            // box by this drawing's matrix; with no contributing elements the result stays
            // Box2.Empty.
            var boundingBox = Box2.Empty;

            foreach (var item in this.Container.Elements)
            {
                if (item is LcText) continue;
                boundingBox.Union(item.GetBoundingBox(this.Matrix));
            }

            return boundingBox;
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The caller's matrix is composed with this drawing's own matrix, so child boxes are
            // placed in the caller's space.
            var new_m = matrix * this.Matrix;

            var boundingBox = Box2.Empty;
            foreach (var item in this.Container.Elements)
            {
                if (item is LcText) continue;
                boundingBox.Union(item.GetBoundingBox(new_m));
            }

            return boundingBox;
        }
        public bool IsInDrawing(LcElement ele)
        {
            var box = ele.BoundingBox;
            var boundBox = BoundingBox;
            // True when the element's box lies wholly inside the drawing's box or overlaps it.
            return boundBox.ContainsBox(box) || boundBox.IntersectsBox(box);
        }
        /// <summary>
        /// Holds this drawing's own Id as a string while it is removed from the building, so the
        /// list has at most one entry.
        /// </summary>
        List<string> delDrawings = new List<string>();
        public override void OnInsertAfter(ILcCollection parent)
        {
            base.OnInsertAfter(parent);
            if (LcBuilding == null) return;
            var uid = Id.ToString();
            // A first insertion does not touch the building's list; only a drawing that was
            // removed earlier is added back.
            if (delDrawings.Contains(uid))
            {
                LcBuilding.Drawings.Add(this);
                delDrawings.Remove(uid);
            }
        }
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            if (LcBuilding == null) return;
            // The Id is recorded before the levels are cleaned so that a later reinsertion
            // restores the drawing to the building list.
            LcBuilding.Drawings.Remove(this);
            var uid = Id.ToString();
            if (!delDrawings.Contains(uid))
            {
                delDrawings.Add(uid);
            }
            // Every level drops the drawing from its frames and from its transform entry keyed by
            // this Id.
            foreach (var level in LcBuilding.Levels)
            {
                level.DrawingFrames.Remove(this);
                if (level.DrawingTransform.Contains(Id))
                {
                    level.DrawingTransform.Remove(Id);
                }
            }
        }
        public void ResetMetrol(string name)
        {
            // The offset runs from BaseLocation to the named measuring point, with z set to 0; for
            // a point at (300, 200) and a base at (100, 50) it is (200, 150, 0).
            var componentInsert = (MetrolBasePoints[name].Point - this.BaseLocation).ToVector3(0);
            // Subscribers receive the offset and the ids of the drawings attached to that base
            // point.
            MetrolChanged?.Invoke(componentInsert, MetrolBasePoints[name].HaveDrawings.Select(d => d.Id).ToList());
        }
    }
}
