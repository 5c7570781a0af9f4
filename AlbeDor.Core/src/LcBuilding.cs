/*
 * Models a building that holds levels, references to drawings, view-definition ids and named extra
 * blocks, and saves these to and loads them from a property dictionary. Loading takes two steps.
 * FromDictionary creates placeholder drawings that hold only an id, along with levels that keep
 * their own drawing ids. ReadObjectRefs then swaps each placeholder for the loaded drawing and
 * lets each level resolve its own references. BuildingCollection makes every change wait on its
 * lock manager and rejects an inserted building whose Id or Name is already present. Drawing
 * frames are blocks, collected by their Id.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    //建筑物
    public class LcBuilding : LcObject
    {
        #region PropertyDefine
        public string Name { get; set; }
        public string Guid { get; set; }
        #endregion
        /// <summary>
        /// Rebuilt on every read: each stored id is looked up in the document's blocks, and ids
        /// that are missing or not an LcViewDef are dropped. The result can be shorter than
        /// ViewDefineIds and is a new list each time.
        /// </summary>
        public List<LcViewDef> ViewDefs
        {
            get
            {
                var viewDefs = ViewDefineIds.Select(
                        vId =>
                        {
                            if (!Document.Blocks.Contains(vId)) return null;
                            return Document.Blocks[vId] as LcViewDef;
                        }).Where(v => v != null);
                return viewDefs.Cast<LcViewDef>().ToList();
            }
        }
        public List<long> ViewDefineIds = new List<long>();
        //额外的BLOCK语境，新增的BLOCK需要读取这里的图元定义和界面上的参数父子关系 
        public LcBlockCollection ExSpaces { get; set; } = new LcBlockCollection();

        /// <summary>
        /// Get or create by name: returns the first extra block with that name, otherwise creates
        /// one, initialises it with this building's document and adds it. Later calls with the same
        /// name return that same block.
        /// </summary>
        public LcBlock GetExSpace(string name)
        {
            var exSpace = ExSpaces.FirstOrDefault(b => b.Name == name);
            if (exSpace == null)
            {
                exSpace = new LcBlock();
                exSpace.Name = name;
                exSpace.Initilize(this.Document);
                ExSpaces.Add(exSpace);
            }

            return exSpace;
        }

        public LcBuilding()
        {
            ExSpaces.Host = this;
            ExSpaces.Name = "ExSpaces";

            Levels.Host = this;
            Levels.Name = "Levels";
            // The getter returns this building's current Document each time it is called, not a
            // value captured here.
            Levels.DocumentGetter = () => { return this.Document; };

            // Every new building gets a fresh Guid; FromDictionary overwrites it when the data
            // carries one.
            Guid = System.Guid.NewGuid().ToString();
        }
        public LcLevelCollection Levels { get; } = new LcLevelCollection();

        /// <summary>
        /// Levels is get-only, so the contents are replaced in place and the collection keeps its
        /// host and getter. Each level added goes through LcLevelCollection's insert, which throws
        /// on a repeated Id or Name.
        /// </summary>
        public void SetLevels(LcLevelCollection lvls)
        {
            Levels.Clear();
            foreach (var lvl in lvls)
            {
                Levels.Add(lvl);
            }
        }

        public List<LcDrawing> Drawings { get; set; } = new List<LcDrawing>();
        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            base.ReadObjectRefs(objs);

            foreach (var l in Levels)
            {
                // Each level gets this building's document before it resolves its own
                // drawing-frame references.
                l.Document = this.Document;
                l.ReadObjectRefs(objs);
            }

            var logs = new List<LcDrawing>();
            foreach (var item in Drawings)
            {
                // Drawings from FromDictionary hold only an Id. Here each one is replaced by the
                // object in objs with the same Id. Ids with no match, or whose match is not an
                // LcDrawing, are dropped from the list.
                var dwg = objs.FirstOrDefault(d => d.Id == item.Id) as LcDrawing;

                if (dwg != null)
                {
                    // The back-link is set only when the drawing has no building yet. A drawing
                    // already linked elsewhere keeps that link but is still listed here.
                    if (dwg.LcBuilding == null)
                    {
                        dwg.LcBuilding = this;
                    }
                    logs.Add(dwg);
                }
            }
            Drawings = logs;
        }

        /// <summary>
        /// Levels is stored as the collection object, drawings as a list of ids with null entries
        /// skipped, and ViewDefineIds only when non-empty. FromDictionary therefore treats those
        /// keys as optional.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add("Guid", Guid);
            dict.Add("Name", Name);
            //level的图框暂时通过bulding的图框来序列化
            dict.Add("Levels", this.Levels);

            if (Drawings != null)
            {
                dict.Add("Drawings", Drawings.Where(P => P != null).Select(P => P.Id).ToList());
            }

            if (ViewDefineIds?.Count > 0)
            {
                dict.Add("ViewDefineIds", ViewDefineIds);
            }

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Id is read from the data even after the base load, so the loaded building keeps its
            // stored identity.
            this.Id = props.GetLong("Id");
            if (props.ContainsKey("Guid"))
            {
                this.Guid = props.GetString("Guid");
            }
            else
            {
                // Data without a Guid gets a fresh one on each load.
                Guid = System.Guid.NewGuid().ToString();
            }
            this.Name = props.GetString("Name");

            if (props.ContainsKey("Levels"))
            {
                var lvls = props.GetList<Dictionary<string, PropertyObject>>("Levels");
                if (lvls != null && lvls.Count > 0)
                {
                    foreach (var lvl in lvls)
                    {
                        var newObj = new LcLevel();
                        newObj.Document = this.Document;
                        newObj.FromDictionary(lvl);

                        // Levels are appended, so any levels already present stay, and a repeated
                        // Id or Name throws.
                        this.AddLevel(newObj);
                    }
                }
            }

            if (props.ContainsKey("Drawings"))
            {
                var ids = props.GetLongArray<List<long>>("Drawings");
                foreach (var id in ids)
                {
                    // A placeholder holding only the id; ReadObjectRefs later replaces it with the
                    // loaded instance.
                    var dwg = new LcDrawing() { Id = id };
                    if(dwg != null)this.Drawings.Add(dwg);
                }
            }

            if (props.ContainsKey("ViewDefineIds"))
            {
                // Replaces the list; the ids are resolved to blocks only when ViewDefs is read.
                ViewDefineIds = props.GetLongArray<List<long>>("ViewDefineIds");
            }
        }

        #region Action
        /// <summary>
        /// Returns this building so calls can be chained, e.g. b.AddLevel(l1).AddLevel(l2).
        /// </summary>
        public LcBuilding AddLevel(LcLevel level)
        {
            Levels.Add(level);
            return this;
        }
        #endregion

        #region Clone
        public new LcBuilding Clone()
        {
            return (LcBuilding)CloneCore();
        }

        protected override LcObject CloneCore()
        {
            // Only Name and levels are copied: Guid, Drawings, ViewDefineIds and ExSpaces are not,
            // and the copy gets a new Guid and, in a document, a new Id.
            var newObj = new LcBuilding();
            newObj.Name = this.Name;
            newObj.Initilize(Document);
            foreach (var lvl in Levels)
            {
                // Each level is cloned, so the copy shares no LcLevel instance with this building.
                newObj.AddLevel(lvl.Clone());
            }
            return newObj;
        }
        #endregion
    }

    public class BuildingCollection : LcList<LcBuilding>, ICollectionWithLock
    {
        public WaitForUnLockDelegate WaitForUnlock => LockManager.WaitForUnlock;

        public CollectionLockManager LockManager { get; } = new CollectionLockManager();

        /// <summary>
        /// Every change to the list runs inside the lock manager's wait.
        /// </summary>
        protected override void InsertItem(int index, LcBuilding item)
        {
            WaitForUnlock(() =>
            {
                // Only insertion checks for a repeated Id or Name; SetItem does not run this
                // check.
                if (this.Any(i => i.Id == item.Id || i.Name == item.Name))
                {
                    throw new ArgumentException("Building集合中重复添加相同的ID或者Name");
                }
                base.InsertItem(index, item);
            });
        }

        protected override void RemoveItem(int index)
        {
            WaitForUnlock(() =>
            {
                base.RemoveItem(index);
            });
        }

        protected override void SetItem(int index, LcBuilding item)
        {
            WaitForUnlock(() =>
            {
                base.SetItem(index, item);
            });
        }

        protected override void ClearItems()
        {
            WaitForUnlock(() =>
            {
                base.ClearItems();
            });
        }

        public BuildingCollection Clone()
        {
            return (BuildingCollection)CloneCollectionCore();
        }

        /// <summary>
        /// Deep copy: each building is cloned through LcBuilding.Clone before being added.
        /// </summary>
        protected override LcList<LcBuilding> CloneCollectionCore()
        {
            var newList = new BuildingCollection();
            foreach (var item in Items)
            {
                newList.Add(item.Clone());
            }

            return newList;
        }
    }


    //图幅
    public class LcDrawingFrame : LcBlock
    {
        public LcDrawingFrame() : base()
        {
        }
    }

    //图幅集合
    public class LcDrawingFrameCollection : System.Collections.ObjectModel.KeyedCollection<long, LcDrawingFrame>
    {
        /// <summary>
        /// Frames are keyed by their Id, so adding a second frame with the same Id throws.
        /// </summary>
        protected override long GetKeyForItem(LcDrawingFrame item)
        {
            return item.Id;
        }
    }

}
