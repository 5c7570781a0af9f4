/*
 * Models a building level. Its elevations, heights and type are stored behind integer property
 * ids, and it also holds the drawings placed on it, an offset and rotation per drawing, and a
 * block for its content that is created on demand. Loading takes two steps: FromDictionary keeps
 * only drawing ids, and ReadObjectRefs turns them into a DrawingCollection. DrawingCollection and
 * DrawingTransCollection are linked through their host level. A transform can be inserted only for
 * a drawing on the level, and removing or replacing a drawing drops its transform.
 * LcLevelCollection locks its changes, rejects a repeated Id or Name on insert and reports inserts
 * and removals to the level's document.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    //楼层
    public class LcLevel : LcObject, IEquatable<LcLevel>
    {
        #region PropertyDefine
        string name;
        /// <summary>
        /// 名称
        /// </summary>
        const int PN_Name = 10101;
        public string Name
        {
            get { return name; }
            set
            {
                // The setter hands the id and value to SetProps. The field itself is written only
                // in SetProp, where the write is wrapped in before and after change notifications.
                // The other value properties below follow the same pattern.
                SetProps((PN_Name, value));
            }
        }

        double elevation;
        /// <summary>
        /// 层顶标高
        /// </summary>
        const int PN_Elevation = 10102;
        public double Elevation
        {
            get { return elevation; }
            set
            {
                SetProps((PN_Elevation, value));
            }
        }

        double s_Elevation;
        /// <summary>
        /// 结构层顶标高
        /// </summary>
        const int PN_S_Elevation = 10103;
        public double S_Elevation
        {
            get { return s_Elevation; }
            set
            {
                SetProps((PN_S_Elevation, value));
            }
        }

        double height;
        /// <summary>
        /// 层高
        /// </summary>
        const int PN_Height = 10104;
        public double Height
        {
            get { return height; }
            set
            {
                SetProps((PN_Height, value));
            }
        }

        double s_height;
        /// <summary>
        /// 结构层高
        /// </summary>
        const int PN_S_Height = 10105;
        public double S_Height
        {
            get { return s_height; }
            set
            {
                SetProps((PN_S_Height, value));
            }
        }

        LcLevelType levelType;
        /// <summary>
        /// 楼层类型
        /// </summary>
        const int PN_LevelType = 10106;
        public LcLevelType LevelType
        {
            get { return levelType; }
            set
            {
                SetProps((PN_LevelType, value));
            }
        }


        /// <summary>
        /// 楼层序号
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 图幅组集合
        /// </summary>
        public DrawingCollection DrawingFrames
        {
            get { return _drawingFrames; }
            // Each assignment binds the new collection to this level as host, with a getter that
            // returns the level's current Document. DrawingCollection relies on that host link to
            // drop transforms when a drawing leaves.
            private set
            {
                _drawingFrames = value;
                _drawingFrames.Host = this;
                _drawingFrames.DocumentGetter = () => { return Document; };
                _drawingFrames.Name = "DrawingFrames";
            }
        }
        #endregion

        #region BindRef
        /// <summary>
        /// Only the block's Id is kept; LevelSpace looks it up on every read.
        /// </summary>
        long _levelSpaceId;
        public LcBlock LevelSpace
        {
            get
            {
                // Null when there is no document or the block with that Id is no longer in its
                // blocks.
                if (Document?.Blocks?.Contains(_levelSpaceId) == true)
                {
                    return Document.Blocks[_levelSpaceId];
                }

                return null;
            }
        }
        #endregion

        #region Action
        /// <summary>
        /// Creates a block, adds it to the document's blocks and stores its Id. The block name is
        /// the owning building's name, an underscore and this level's name, e.g. building "B1" and
        /// level "F2" give "B1_F2". A document must be set and must contain a building whose Levels
        /// includes this exact instance, since Equals below matches by reference.
        /// </summary>
        public void InitLevelSpace()
        {
            var block = new LcBlock();
            block.Initilize(Document);

            block.Name = this.Document.Buildings.FirstOrDefault(b => b.Levels.Contains(this)).Name + "_" + this.Name;

            this.Document.Blocks.Add(block);
            _levelSpaceId = block.Id;
        }
        #endregion

        /// <summary>
        /// Creates the block only when LevelSpace resolves to null, so repeated calls return the
        /// same block while it stays in the document.
        /// </summary>
        public LcBlock GetOrCreateLevelSpace()
        {
            if (this.LevelSpace == null)
            {
                this.InitLevelSpace();
            }

            return this.LevelSpace;
        }

        private DrawingCollection _drawingFrames;
        private LcList<long> _drawingFrameIds;

        #region SerializeProperty
        /// <summary>
        /// Drawing ids read by FromDictionary and kept until ReadObjectRefs resolves them;
        /// ReadObjectRefs reads this list, so it must be set first.
        /// </summary>
        List<long> drawingframeIds;
        private DrawingTransCollection _drawingTransform;

        public DrawingTransCollection DrawingTransform
        {
            get => _drawingTransform;

            set
            {
                // Assigning the instance already held does nothing.
                if (_drawingTransform == value) return;
                // The old collection is detached only if this level owns it. The getter is rebound
                // on the transform collection.
                if (_drawingTransform?.Host == this)
                {
                    _drawingTransform.Host = null;
                    _drawingTransform.DocumentGetter = null;
                }
                _drawingTransform = value;
                _drawingTransform.Host = this;
                _drawingTransform.DocumentGetter = () => { return Document; };
                _drawingTransform.Name = "DrawingTransform";
            }
        }
        #endregion

        public LcLevel()
        {
            // DrawingFrames is created before DrawingTransform.
            DrawingFrames = new DrawingCollection();
            DrawingTransform = new DrawingTransCollection();
        }

        /// <summary>
        /// Ids the base class handles are tried first. Returns true when one of this class's ids is
        /// handled and false for any other id. Each case keeps the old value, raises the before
        /// notification, writes with a direct cast, then raises the after notification. A value of
        /// the wrong type throws InvalidCastException at the cast, after the before notification
        /// has already fired.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            switch (propId)
            {
                case PN_Name:
                    {
                        var old = name;

                        OnPropertyChangedBefore("Name", name, propVal);
                        name = (string)propVal;
                        OnPropertyChangedAfter("Name", old, propVal);
                        break;
                    }
                case PN_Elevation:
                    {
                        var old = elevation;

                        OnPropertyChangedBefore("Elevation", old, propVal);
                        elevation = (double)propVal;
                        OnPropertyChangedAfter("Elevation", old, propVal);
                        break;
                    }
                case PN_S_Elevation:
                    {
                        var old = s_Elevation;

                        OnPropertyChangedBefore("S_Elevation", old, propVal);
                        s_Elevation = (double)propVal;
                        OnPropertyChangedAfter("S_Elevation", old, propVal);
                        break;
                    }
                case PN_Height:
                    {
                        var old = height;

                        OnPropertyChangedBefore("Height", old, propVal);
                        height = (double)propVal;
                        OnPropertyChangedAfter("Height", old, propVal);
                        break;
                    }
                case PN_S_Height:
                    {
                        var old = s_height;

                        OnPropertyChangedBefore("S_Height", old, propVal);
                        s_height = (double)propVal;
                        OnPropertyChangedAfter("S_Height", old, propVal);
                        break;
                    }
                case PN_LevelType:
                    {
                        var old = levelType;

                        OnPropertyChangedBefore("LevelType", old, propVal);
                        levelType = (LcLevelType)propVal;
                        OnPropertyChangedAfter("LevelType", old, propVal);
                        break;
                    }
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The local fields are read only when the base returns null, so an id the base also
        /// answers is served by the base. Values come back boxed, and unknown ids give null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);

            if (val == null)
            {
                switch (propId)
                {
                    case PN_Name:
                        val = name;
                        break;
                    case PN_Elevation:
                        val = elevation;
                        break;
                    case PN_S_Elevation:
                        val = s_Elevation;
                        break;
                    case PN_Height:
                        val = height;
                        break;
                    case PN_S_Height:
                        val = s_height;
                        break;
                    case PN_LevelType:
                        val = levelType;
                        break;
                    default:
                        val = null;
                        break;
                }
            }

            return val;
        }

        #region Serialize
        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            base.ReadObjectRefs(objs);

            // Keeps objects that are LcDrawing and whose Id is among the stored ids, in the order
            // they appear in objs, not the stored order. Ids with no matching object are dropped.
            var dwgs = objs.Where(d => d is LcDrawing && drawingframeIds.Contains(d.Id)).Cast<LcDrawing>();
            var group = new DrawingCollection();
            group.AddRange(dwgs);
            // Goes through the private setter, so the new collection is bound to this level as
            // host.
            this.DrawingFrames = group;
        }

        /// <summary>
        /// Drawings are saved as an id array and LevelType as its integer value. The level-space id
        /// is saved only while the block still resolves, and DrawingTransform only when it is
        /// non-empty.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add("Name", this.Name);
            dict.Add("Elevation", this.Elevation);
            dict.Add("S_Elevation", this.S_Elevation);
            dict.Add("Height", this.Height);
            dict.Add("S_Height", this.S_Height);
            dict.Add("LevelType", (int)this.LevelType);
            dict.Add("Index", this.Index);
            dict.Add("DrawingFrames", DrawingFrames.Select(d => d.Id).ToArray());
            if (LevelSpace != null)
            {
                dict.Add("LevelSpace", _levelSpaceId);
            }

            if (DrawingTransform.Count > 0)
            {
                dict.Add("DrawingTransform", DrawingTransform);
            }
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Values go through the property setters, so each one passes through SetProp and
            // raises its change notifications.
            this.Name = props.GetString("Name");
            this.Elevation = props.GetDouble("Elevation");
            this.S_Elevation = props.GetDouble("S_Elevation");
            this.Height = props.GetDouble("Height");
            this.S_Height = props.GetDouble("S_Height");
            this.LevelType = (LcLevelType)props.GetInt("LevelType");
            this.Index = props.GetInt("Index");
            if (props.ContainsKey("LevelSpace"))
            {
                _levelSpaceId = props.GetLong("LevelSpace");
            }

            // Ids come from "DrawingFrames", or, when that key is absent, from a single
            // "DrawingFrame" id, e.g. 42 becomes the list [42]. With neither key, drawingframeIds
            // keeps its previous value.
            if (props.ContainsKey("DrawingFrames"))
            {
                this.drawingframeIds = props.GetLongArray<List<long>>("DrawingFrames");
            }
            else if (props.ContainsKey("DrawingFrame"))
            {
                this.drawingframeIds = new List<long>() { props.GetLong("DrawingFrame") };
            }

            if (props.ContainsKey("DrawingTransform"))
            {
                // The new collection has no host while it is filled, so InsertItem skips its check
                // that the drawing is on the level. That check could not pass here anyway, because
                // DrawingFrames are resolved only later in ReadObjectRefs.
                var opts = new DrawingTransCollection();
                foreach (var item in (props["DrawingTransform"].Value as List<PropertyObject>))
                {
                    var pcf = new DrawingTransform();
                    pcf.FromDictionary(item.Value as Dictionary<string, PropertyObject>);
                    opts.Add(pcf);
                }
                DrawingTransform = opts;
            }
        }
        #endregion

        #region Clone
        public new LcLevel Clone()
        {
            return (LcLevel)CloneCore();
        }
        /// <summary>
        /// Copies the value properties and a deep clone of the drawing frames. The level space and
        /// DrawingTransform are not copied, so the clone starts with the empty transform collection
        /// its constructor made.
        /// </summary>
        protected override LcObject CloneCore()
        {
            var newObj = new LcLevel
            {
                Name = Name,
                Elevation = Elevation,
                Height = Height,
                S_Height = S_Height,
                S_Elevation = S_Elevation,
                LevelType = LevelType,
                Index = Index,
            };
            newObj.Initilize(Document);

            newObj.DrawingFrames = this.DrawingFrames.Clone() as DrawingCollection;
            return newObj;
        }
        #endregion

        /// <summary>
        /// Each transform whose drawing id is listed is replaced by a new one with a copy of offset
        /// and the old rotation; listed ids without a transform are ignored. For example, with
        /// transforms for drawings 1 and 2 and drawingIds [2], drawing 1 is unchanged and drawing 2
        /// gets the new offset. Replacements are gathered first because the collection is being
        /// enumerated.
        /// </summary>
        public void Action_MetrolPointChange(Vector3 offset, List<long> drawingIds)
        {
            var trans = new List<DrawingTransform>();
            foreach (var item in DrawingTransform)
            {
                if (drawingIds.Contains(item.DrawingId))
                {
                    var newItem = new DrawingTransform();
                    newItem.DrawingId = item.DrawingId;
                    newItem.Offset = offset.Clone();
                    newItem.Rotation = item.Rotation;
                    trans.Add(newItem);
                }
            }

            foreach (var item in trans)
            {
                // Removing first keeps the key unique. The re-added item goes through InsertItem,
                // which checks that the drawing is on this level.
                DrawingTransform.Remove(DrawingTransform[item.DrawingId]);
                DrawingTransform.Add(item);
            }
        }

        /// <summary>
        /// Flattens the drawing frames of the levels returned by GetValidLcLevels, level by level
        /// in that order.
        /// </summary>
        public static List<LcDrawing> GetValidLcDrawings(string name, LcDocument document)
        {
            List<LcDrawing> lcDrawings = new List<LcDrawing>();

            foreach (var item in GetValidLcLevels(name, document))
            {
                foreach (var d in item.DrawingFrames)
                {
                    lcDrawings.Add(d);
                }
            }

            return lcDrawings;
        }

        /// <summary>
        /// 获取标段或者楼层下的,存在图纸的楼层
        /// </summary>
        /// <param name="name"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static List<LcLevel> GetValidLcLevels(string name, LcDocument doc)
        {
            List<LcLevel> lcLevels = new List<LcLevel>();

            void GetValidLcLevel(string f)
            {
                // Picks the building with the longest name that is a prefix of f, so with buildings
                // "A" and "AB", "AB1" resolves to "AB".
                var building = doc.Buildings.Where(x => f.StartsWith(x.Name)).OrderByDescending(x => x.Name.Length).FirstOrDefault();
                if (building == null) return;
                foreach (var item in building.Levels)
                {
                    // Only levels with at least one drawing frame are kept; a null collection
                    // counts as empty.
                    if (item.DrawingFrames?.Count > 0) lcLevels.Add(item);
                }
            }

            // A null name walks every building; each name resolves to its longest matching prefix.
            if (name == null)
            {
                foreach (var item in doc.Buildings)
                {
                    GetValidLcLevel(item.Name);
                }
            }
            else
            {
                GetValidLcLevel(name);
            }

            return lcLevels;
        }

        #region IEquatable
        /// <summary>
        /// Equality is by reference only, so two levels with identical data are not equal.
        /// </summary>
        public bool Equals(LcLevel other)
        {
            if ((Object)this == (Object)other) return true;

            return false;
        }
        #endregion
    }
    //图幅集合
    public sealed class DrawingCollection : LcList<LcDrawing>, ICollectionWithLock
    {
        public WaitForUnLockDelegate WaitForUnlock => LockManager.WaitForUnlock;

        public CollectionLockManager LockManager { get; } = new CollectionLockManager();

        /// <summary>
        /// Every change to the list runs inside the lock manager's wait.
        /// </summary>
        protected override void InsertItem(int index, LcDrawing item)
        {
            WaitForUnlock(() =>
            {
                base.InsertItem(index, item);
            });
        }

        protected override void ClearItems()
        {
            WaitForUnlock(() =>
            {
                base.ClearItems();
            });
            base.ClearItems();
        }

        /// <summary>
        /// The item is read before removal, because afterwards that index holds the next drawing.
        /// If the host is a level and no equal drawing remains in the list, the level's transform
        /// for that drawing id is removed as well.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            WaitForUnlock(() =>
            {
                var item = Items[index];
                base.RemoveItem(index);
                if (Host is LcLevel lcLevel && Contains(item) == false)
                {
                    lcLevel.DrawingTransform.Remove(item.Id);
                }
            });
        }

        /// <summary>
        /// The same transform cleanup as RemoveItem, applied to the drawing being replaced.
        /// </summary>
        protected override void SetItem(int index, LcDrawing item)
        {
            WaitForUnlock(() =>
            {
                var oldItem = Items[index];
                base.SetItem(index, item);
                if (Host is LcLevel lcLevel && Contains(oldItem) == false)
                {
                    lcLevel.DrawingTransform.Remove(oldItem.Id);
                }
            });
        }

        /// <summary>
        /// Deep copy: each drawing is cloned. The new list has no host until it is assigned, for
        /// example through the DrawingFrames setter in LcLevel.CloneCore.
        /// </summary>
        public override LcList<LcDrawing> Clone()
        {
            var newList = new DrawingCollection();
            foreach (var item in this) newList.Add(item.Clone() as LcDrawing);
            return newList;
        }
    }

    /// <summary>
    /// The placement of one drawing on a level, identified by DrawingId.
    /// </summary>
    public sealed class DrawingTransform : IConvertDictionary
    {
        public long DrawingId { get; set; }

        public Vector3 Offset { get; set; }

        public double Rotation { get; set; }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.DrawingId = props.GetLong("DrawingId");
            this.Offset = props.GetVector3("Offset");
            this.Rotation = props.GetDouble("Rotation");
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Writes into the given dictionary or a new one. Dictionary.Add throws if any of these
            // keys is already present.
            dict = dict ?? (new Dictionary<string, PropertyObject>());
            dict.Add("DrawingId", new PropertyObject(PropertyObjectType.Long, DrawingId));
            dict.Add("Offset", Offset);
            dict.Add("Rotation", new PropertyObject(PropertyObjectType.Double, Rotation));
            return dict;
        }
    }

    public sealed class DrawingTransCollection : LcKeyedCollection<long, DrawingTransform>
    {
        public LcLevel Level => Host as LcLevel;
        /// <summary>
        /// Keyed by DrawingId; lookups such as DrawingTransform[item.DrawingId] in
        /// Action_MetrolPointChange go through this key.
        /// </summary>
        protected override long GetKeyForItem(DrawingTransform item)
        {
            return item.DrawingId;
        }

        //没有Dwg，不进行偏移
        protected override void InsertItem(int index, DrawingTransform item)
        {
            // With no host level, any transform is accepted. With a host, the drawing must be
            // among the level's DrawingFrames, otherwise ArgumentException is thrown. Only
            // insertion runs this check.
            if (Level == null || Level.DrawingFrames.Any(d => d.Id == item.DrawingId))
            {
                base.InsertItem(index, item);
            }
            else
            {
                throw new ArgumentException("设置图框偏移失败，当前楼层该图框不存在");
            }
        }
    }

    /// <summary>
    /// 楼层集合
    /// </summary>
    public class LcLevelCollection : LcList<LcLevel>, ICollectionWithLock
    {
        public WaitForUnLockDelegate WaitForUnlock => LockManager.WaitForUnlock;

        public CollectionLockManager LockManager { get; } = new CollectionLockManager();

        /// <summary>
        /// Under the lock, rejects a repeated Id or Name, then sends the same event args to the
        /// item's document before and after the insert. A level without a document is inserted with
        /// no notifications.
        /// </summary>
        protected override void InsertItem(int index, LcLevel item)
        {
            WaitForUnlock(() =>
            {
                if (this.Any(i => i.Id == item.Id || i.Name == item.Name))
                {
                    throw new ArgumentException("Level集合中重复添加相同的ID或者Name");
                }

                var arg = new ObjectChangedEventArgs()
                {
                    Collection = this,
                    Target = item,
                    Type = ObjectChangeType.Insert,
                    Index = index,
                };
                if (item.Document != null) item.Document.OnObjectChangedBefore(arg);

                base.InsertItem(index, item);

                if (item.Document != null) item.Document.OnObjectChangedAfter(arg);
            });
        }

        protected override void RemoveItem(int index)
        {
            WaitForUnlock(() =>
            {
                // The level is captured before removal so the after-notification can still name
                // it.
                LcLevel item = base[index];
                var arg = new ObjectChangedEventArgs()
                {
                    Collection = this,
                    Target = item,
                    Type = ObjectChangeType.Remove,
                    Index = index,
                };
                if (item.Document != null) item.Document.OnObjectChangedBefore(arg);

                base.RemoveItem(index);

                if (item.Document != null) item.Document.OnObjectChangedAfter(arg);
            });
        }

        /// <summary>
        /// SetItem and ClearItems only lock; they raise no change events, and SetItem runs no
        /// duplicate check.
        /// </summary>
        protected override void SetItem(int index, LcLevel item)
        {
            WaitForUnlock(() =>
            {
                base.SetItem(index, item);
            });
        }

        protected override void ClearItems()
        {
            WaitForUnlock?.Invoke(() =>
            {
                base.ClearItems();
            });
        }
    }
}
