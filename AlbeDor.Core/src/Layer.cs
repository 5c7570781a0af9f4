/*
 * Holds the settings of one drawing layer and a keyed collection of layers. Four setters (Color,
 * LineWeight, LineTypeName and Transparency) bracket the assignment with the owning document's
 * OnLayerChangeBefore and OnLayerChangeAfetr calls; the other properties are plain. Layers
 * round-trip through a PropertyObject dictionary, which Clone also uses. LayerCollection keys
 * layers by Id and guards its changes and name lookups with one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    public class LcLayer : LcObject
    {
        /// <summary>
        /// Has no public setter; FromDictionary is the only code shown that sets it.
        /// </summary>
        public bool HasOverrides { get; private set; } = false;
        #region IsReconciled
        public bool IsReconciled
        {
            get; set;
        } = false;
        #endregion

        #region IsHidden
        public bool IsHidden
        {
            get; set;
        } = false;
        #endregion

        #region Description
        public string Description
        {
            get; set;
        }
        #endregion


        #region PlotStyle
        /// <summary>
        /// PlotStyleId and PlotStyleName change together through SetPlotStyle or FromDictionary,
        /// and neither raises layer-change calls.
        /// </summary>
        public int PlotStyleId
        {
            get; private set;
        }
        public string PlotStyleName
        {
            get; private set;
        }
        #endregion

        #region LineWeight
        private LineWeight lineWeight;
        public LineWeight LineWeight
        {
            get { return lineWeight; }
            set
            {
                // Before runs while the old value is still in place, and After runs once the new
                // one is stored. With no Document, the value is stored without either call.
                this.Document?.OnLayerChangeBefore(this);
                lineWeight = value;
                this.Document?.OnLayerChangeAfetr(this);
            }
        }
        #endregion

        #region IsPlottable
        public bool IsPlottable
        {
            get; set;
        } = true;
        #endregion



        #region IsDefpoints
        /// <summary>
        /// Uses current-culture, case-insensitive rules, so "DEFPOINTS" also counts. Name must be
        /// set before this is read.
        /// </summary>
        public bool IsDefpoints { get { return this.Name.Equals("Defpoints", StringComparison.CurrentCultureIgnoreCase); } }
        #endregion

        #region MaterialId
        public int MaterialId
        {
            get; set;
        }
        #endregion

        #region LineType
        /// <summary>
        /// The setter does not notify; SetLineType writes this together with the notifying
        /// LineTypeName.
        /// </summary>
        public long LineTypeId
        {
            get; private set;
        }

        private string lineTypeName;
        public string LineTypeName
        {
            get
            {
                return lineTypeName;
            }
            private set
            {
                this.Document?.OnLayerChangeBefore(this);
                lineTypeName = value;
                this.Document?.OnLayerChangeAfetr(this);
            }
        }

        #endregion

        #region Transparency

        private int transparency = 0;
        public int Transparency
        {
            get { return transparency; }
            set
            {
                this.Document?.OnLayerChangeBefore(this);
                transparency = value;
                this.Document?.OnLayerChangeAfetr(this);
            }
        }
        #endregion

        #region ViewportVisibilityDefault
        public bool ViewportVisibilityDefault
        {
            get; set;
        } = true;
        #endregion

        #region Color
        uint color;
        public uint Color
        {
            get
            {
                return color;
            }
            set
            {
                this.Document?.OnLayerChangeBefore(this);
                color = value;
                this.Document?.OnLayerChangeAfetr(this);
            }
        }
        #endregion

        #region IsLocked
        public bool IsLocked
        {
            get; set;
        } = false;
        #endregion

        #region IsOff
        /// <summary>
        /// 是否关闭
        /// </summary>
        public bool IsOff
        {
            get; set;
        } = false;
        #endregion

        #region IsFrozen
        /// <summary>
        /// 是否冻结
        /// </summary>
        public bool IsFrozen
        {
            get; set;
        } = false;
        #endregion

        #region IsUsed
        /// <summary>
        /// 是否已使用
        /// </summary>
        public bool IsUsed
        {
            // Defaults to true and is changed only by FromDictionary.
            get; private set;
        } = true;
        #endregion

        #region IsStatus
        /// <summary>
        /// 是否是当前图层
        /// </summary>
        public bool IsStatus
        {
            // Marks the current layer; SetCurLayerState leaves it set on one layer of the document
            // at a time.
            get; private set;
        } = false;
        #endregion

        #region Name
        public string Name
        {
            get; set;
        }
        #endregion

        #region IO


        /// <summary>
        /// Adds every layer property under its own name to the dictionary the base returns.
        /// Dictionary.Add throws on an existing key, so these names must not clash with keys the
        /// base writes.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("IsStatus", IsStatus);
            dict.Add("Name", Name);
            dict.Add("Description", Description);
            dict.Add("Color", Color);
			dict.Add("HasOverrides", HasOverrides);
			dict.Add("IsFrozen", IsFrozen);
			dict.Add("IsHidden", IsHidden);
			dict.Add("IsLocked", IsLocked);
			dict.Add("IsOff", IsOff);
			dict.Add("IsPlottable", IsPlottable);
			dict.Add("IsReconciled", IsReconciled);
			dict.Add("IsUsed", IsUsed);
			dict.Add("LineTypeId", LineTypeId);
			dict.Add("LineTypeName", LineTypeName);
			// Stored as its Int32 value and cast back from GetInt on load, so both sides rely on
			// the same enum numbers.
			dict.Add("LineWeight", (Int32)LineWeight);
			dict.Add("MaterialId", MaterialId);
			dict.Add("PlotStyleName", PlotStyleName);
			dict.Add("PlotStyleId", PlotStyleId);
			dict.Add("Transparency", Transparency);
			dict.Add("ViewportVisibilityDefault", ViewportVisibilityDefault);
            return dict;
        }
        /// <summary>
        /// Reads the keys ToDictionary writes. Color, LineTypeName, LineWeight and Transparency go
        /// through their notifying setters, so loading into a layer that already has a Document
        /// raises a layer-change pair for each of them.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            IsStatus = props.GetBool("IsStatus");
            Name = props.GetString("Name");
            Description = props.GetString("Description");
            Color = props.GetUInt("Color");
			HasOverrides = props.GetBool("HasOverrides");
			IsFrozen = props.GetBool("IsFrozen");
			IsHidden = props.GetBool("IsHidden");
			IsLocked = props.GetBool("IsLocked");
			IsOff = props.GetBool("IsOff");
			IsPlottable = props.GetBool("IsPlottable");
			IsReconciled = props.GetBool("IsReconciled");
			IsUsed = props.GetBool("IsUsed");
			LineTypeId = props.GetLong("LineTypeId");
			LineTypeName = props.GetString("LineTypeName");
			LineWeight = (LineWeight)props.GetInt("LineWeight");
			MaterialId = props.GetInt("MaterialId");
			PlotStyleName = props.GetString("PlotStyleName");
			PlotStyleId = props.GetInt("PlotStyleId");
			Transparency = props.GetInt("Transparency");
			ViewportVisibilityDefault = props.GetBool("ViewportVisibilityDefault");
        }
        #endregion
        /// <summary>
        /// Clears IsStatus on every layer in the document's Layers, then sets it on curLcLayer. For
        /// layers A, B and C with B current, passing C leaves only C flagged. curLcLayer is flagged
        /// even if it is not in that collection.
        /// </summary>
        public static void SetCurLayerState(LcDocument lcDocument,LcLayer curLcLayer)
        {
            foreach (LcLayer layer in lcDocument.Layers)
            {
                layer.IsStatus = false;
            }
            curLcLayer.IsStatus = true;
        }

        /// <summary>
        /// Id is written first, so the notifications raised by the LineTypeName setter already see
        /// the new Id.
        /// </summary>
        public void SetLineType(LcLineType lineType)
        {
            this.LineTypeId = lineType.Id;
            this.LineTypeName = lineType.Name;
        }
        public void SetPlotStyle(int styleId,string styleName)
        {
            this.PlotStyleId = styleId;
            this.PlotStyleName = styleName;
        }

        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Copies through a ToDictionary/FromDictionary round trip, so only serialized properties
        /// carry over. Initilize then ties the copy to this layer's Document.
        /// </summary>
        public override LcObject Clone()
        {
            var newObj = new LcLayer();
            newObj.FromDictionary(this.ToDictionary());
            newObj.Initilize(this.Document);
            return newObj;
        }
    }

    /// <summary>
    /// Keyed by layer Id, so adding a second layer with an existing Id makes KeyedCollection throw
    /// ArgumentException. Monitor locks are re-entrant, so Add inside GetOrAddByName can re-enter
    /// InsertItem's lock without deadlock.
    /// </summary>
    public class LayerCollection : KeyedCollection<long, LcLayer>
    {
        private object syncRoot = new object();

        protected override long GetKeyForItem(LcLayer item)
        {
            lock (syncRoot)
            {
                return item.Id;
            }
        }
        protected override void RemoveItem(int index)
        {
            lock (syncRoot)
            {
                base.RemoveItem(index);
            }
        }
        protected override void InsertItem(int index, LcLayer item)
        {
            lock (syncRoot)
            {
                base.InsertItem(index, item);
            }
        }
        protected override void SetItem(int index, LcLayer item)
        {
            lock (syncRoot)
            {
                base.SetItem(index, item);
            }
        }
        protected override void ClearItems()
        {
            lock (syncRoot)
            {
                base.ClearItems();
            }
        }


        /// <summary>
        /// Linear scan with ordinal, case-sensitive == on Name, unlike IsDefpoints. Returns null
        /// when no layer matches.
        /// </summary>
        public LcLayer GetByName(string layer)
        {
            lock (syncRoot)
            {
                return this.FirstOrDefault(x => x?.Name == layer);
            }
        }

        /// <summary>
        /// Lookup and insertion share one lock, so two concurrent GetOrAddByName calls for the same
        /// missing name add one layer, not two. addFunc runs under that lock and only when no match
        /// exists. Its result is added as-is, so it must carry an unused Id.
        /// </summary>
        public LcLayer GetOrAddByName(string layerName, Func<string, LcLayer> addFunc)
        {
            lock (syncRoot)
            {
                var layer = this.FirstOrDefault(x => x?.Name == layerName);
                if (layer == null)
                {
                    layer = addFunc(layerName);
                    this.Add(layer);
                }
                return layer;
            }
        }

    }

}
