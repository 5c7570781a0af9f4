/*
 * Keeps a document's elements in step with a tree of model objects. Buildings become ModelBuilding
 * sites under the first area of ModelSpace, and levels become ModelLevel groups inside them. Each
 * element becomes one or more ModelObjects, recorded in EleModelMap under the element's id. Init
 * builds the tree from the document's buildings and modelspace elements, and later Insert, Remove
 * and Change calls keep it current. A modelspace element is handed to the first ElementProcessor
 * that accepts it, and is filed under a model frame (a drawing or detail view whose box touches
 * it) or in freeEles. Added, deleted and changed ModelNodes are queued in AffectNodes.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlbeDor.Core{
    /// <summary>
    /// DocModelData is the container for a series of ModelDatas.
    /// </summary>
    public sealed class DocModelData
    {
        #region properties

        /// <summary>
        /// Root of the model tree. FindModelBuilding and the FindModelLvls* lookups read only the
        /// first entry of its Areas.
        /// </summary>
        public ModelSpace ModelSpace { get; set; }

        /// <summary>
        /// Parent for models of elements that lie in no frame. CreateFreeEleModel adds to it only
        /// when IsMainDoc is true.
        /// </summary>
        public ModelGroup FreeGroup { get; set; }

        /// <summary>
        /// affect nodes
        /// </summary>
        internal List<(ModelNode node, DirtyType dirtyType)> AffectNodes = new List<(ModelNode node, DirtyType dirtyType)>();

        /// <summary>
        /// detail 2D drawings collection
        /// </summary>
        public HashSet<LcDrawing> drawings = new HashSet<LcDrawing>();
        public HashSet<LcBasePoint> basePoints = new HashSet<LcBasePoint>();

        /// <summary>
        /// standard modelspace free elements
        /// </summary>
        public HashSet<LcElement> freeEles = new HashSet<LcElement>();

        /// <summary>
        /// detail 2D views in modelspace
        /// </summary>
        public ConcurrentDictionary<LcViewRef, HashSet<LcElement>> DetailEles = new ConcurrentDictionary<LcViewRef, HashSet<LcElement>>();

        /// <summary>
        /// element to datamodels
        /// </summary>
        public ConcurrentDictionary<long, List<ModelObject>> EleModelMap = new ConcurrentDictionary<long, List<ModelObject>>(); // elementid,modelobject

        /// <summary>
        /// The order matters, because GetEleProcessor returns the first processor that accepts an
        /// element. The list stays empty until Init fills it, so until then no element gets a
        /// processor and InsertElement, RemoveElement and ChangeElement return early.
        /// </summary>
        List<ElementProcessor> elementProcessors = new List<ElementProcessor>();

        /// <summary>
        /// Maps a container element id to the ids of LcContainerRef elements that point at it.
        /// PushNoRepeat keeps each ref id once. GetContainerAllRefModel resolves these ids through
        /// EleModelMap.
        /// </summary>
        internal Dictionary<long, ListEx<long>> RefContainerMap = new Dictionary<long, ListEx<long>>();

        /// <summary>
        /// Gets a value indicating whether this document is the main document.
        /// </summary>
        public bool IsMainDoc;

        /// <summary>
        /// Gets or sets the document associated with this data model.
        /// </summary>
        public LcDocument Document;

        #endregion

        #region methods

        /// <summary>
        /// Initializes a new instance of the <see cref="DocModelData"/> class.
        /// </summary>
        public DocModelData(LcDocument doc, ModelSpace modelSpace, ModelGroup freeGroup, bool isMainDoc)
        {
            // The constructor only stores its arguments and builds no models. Init must run
            // afterwards to set up the processors and the tree.
            IsMainDoc = isMainDoc;
            ModelSpace = modelSpace;
            FreeGroup = freeGroup;
            Document = doc;
        }

        /// <summary>
        /// The Record* methods only append to AffectNodes and never merge entries. A node can
        /// therefore appear several times, with its dirty types in the order they happened.
        /// </summary>
        internal void RecordAddNode(ModelNode node)
        {
            AffectNodes.Add((node, DirtyType.Add));
        }

        internal void RecordRemoveNode(ModelNode node)
        {
            AffectNodes.Add((node, DirtyType.Delete));
        }

        internal void RecordChangeNode(ModelNode node)
        {
            AffectNodes.Add((node, DirtyType.Change));
        }

        /// <summary>
        /// Scans the processors in order and returns null when none accepts the element. Every
        /// caller checks for null and skips the element in that case.
        /// </summary>
        public ElementProcessor GetEleProcessor(LcElement ele)
        {
            return elementProcessors.FirstOrDefault(p => p.NeedProcess(ele));
        }

        internal void Init()
        {
            // GetEleProcessor stops at the first processor whose NeedProcess accepts an element. A
            // processor listed after another that also accepts the element is never reached for
            // it.
            elementProcessors = new List<ElementProcessor>()
            {
            new DrawingProcessor(){DocData = this},
            new BasePointProcessor(){DocData = this},
            new DetailViewFrameProcessor(){DocData = this},
            new DetailViewProcessor(){DocData = this},

            //公共处理器需要放在最后
            new ElementCommonProcessor(){DocData = this},
            };

            // All buildings, with their levels and ex-spaces, are modelled before the modelspace
            // elements are routed to frames and processors.
            foreach (var bdg in Document.Buildings)
            {
                InsertBuilding(bdg);
            }
            foreach (var ele in Document.ModelSpace.Elements)
            {
                InsertElement(Document.ModelSpace, ele);
            }
        }

        /// <summary>
        /// LcBuildings with the same Name share one ModelBuilding, and each one is appended to its
        /// Buildings list. FindModelBuilding throws on an empty name or when ModelSpace has no
        /// area. An exception raised while adding the new site is wrapped with the original as its
        /// inner exception.
        /// </summary>
        internal void InsertBuilding(LcBuilding building)
        {
            var bldg = FindModelBuilding(building.Name);
            if (bldg == null)
            {
                bldg = new ModelBuilding()
                {
                    Name = building.Name,
                    DocObj = building
                };
                try
                {
                    ModelSpace.Areas.FirstOrDefault().AddSites(bldg);
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to add new ModelBuilding to area.", ex);
                }
            }
            bldg.Buildings.Add(building);

            // Ex-spaces are modelled first, then levels. The levels step also drops ModelLevels
            // whose LcLevels have all left the building.
            InsertBuildingExSpace(bldg, building);
            InsertBuildingLevels(bldg, building);
        }
        /// <summary>
        /// Returns quietly when no ModelBuilding carries this name. Otherwise it removes the models
        /// of each level of the building. The ModelBuilding and its Buildings entry are left as
        /// they are; ClearBuilding is the method that detaches an LcBuilding.
        /// </summary>
        internal void RemoveBuilding(LcBuilding building)
        {
            var bldg = FindModelBuilding(building.Name);
            if (bldg == null)
            {
                return;
            }
            foreach (var lvl in building.Levels)
            {
                RemoveLevel(lvl);
            }
        }

        /// <summary>
        /// Each ModelBuilding has one non-level group named "ExSpaces", with one child group per
        /// ex-space name. A space's elements are modelled only when its group is first created.
        /// Calling this again adds groups only for new space names, which is how InsertBlock picks
        /// up spaces added later.
        /// </summary>
        private void InsertBuildingExSpace(ModelBuilding mb, LcBuilding building)
        {
            string groupName = "ExSpaces";
            var exspaces = mb.Groups.FirstOrDefault(g => !(g is ModelLevel) && g.Name == groupName);
            if (exspaces == null)
            {
                exspaces = new ModelGroup() { Name = groupName };
                mb.AddGroups(exspaces);
            }
            foreach (var space in building.ExSpaces)
            {
                var mspace = exspaces.Groups.Where(g => g.Name == space.Name).FirstOrDefault();
                if (mspace == null)
                {
                    mspace = new ModelGroup() { Name = space.Name, DocObj=space };
                    exspaces.AddGroups(mspace);

                    foreach (var space3d in space.Elements)
                    {
                        CreateEleModel(mspace, space3d, null);
                    }
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the levels under the collection's lock, so the inserts below run on
        /// a stable list.
        /// </summary>
        private void InsertBuildingLevels(ModelBuilding mb, LcBuilding building)
        {
            #region RemoveDiff levels releated in mb
            List<LcLevel> levels = null;
            using (building.Levels.Lock())
            {
                levels = building.Levels.ToList();
            }
            // A ModelLevel is dropped only when none of the LcLevels it wraps belongs to the
            // building any more. A group that still holds at least one current level is kept.
            var diffs = mb.Levels.Where(l => l.Levels.All(ml => !building.Levels.Contains(ml)));
            foreach (var diff in diffs)
            {
                foreach (var lvl in diff.Levels)
                {
                    ClearLevelEleMaps(lvl);
                }
                mb.RemoveGroups(diff);
            }
            #endregion

            foreach (var level in levels)
            {
                InsertLevel(level);
            }
        }

        /// <summary>
        /// Matching order is: a live ModelLevel that already wraps this level, then a live one with
        /// the same name, then a new one. Two LcBuildings named "A" that each have a level "L1"
        /// therefore share one ModelLevel "L1", whose Levels holds both.
        /// </summary>
        public void InsertLevel(LcLevel level)
        {
            var bldg = FindModelBuilding(level);
            if (bldg == null)
            {
                return;
            }
            var mlevel = bldg.Levels.FirstOrDefault(ml => !ml.Erased && ml.Levels.Contains(level));
            if (mlevel==null)
            {
                mlevel = bldg.Levels.FirstOrDefault(ml => !ml.Erased && ml.Name == level.Name);
            }
            if (mlevel == null)
            {
                mlevel = new ModelLevel() { Name = level.Name, DocObj=level};
                bldg.AddGroups(mlevel);
            }
            else if (mlevel.Name != level.Name)
            {
                // A level that was matched by containment and then renamed carries its new name
                // onto the shared ModelLevel.
                mlevel.Name = level.Name;
            }

            // Level content is modelled only when the level is first attached. A repeated
            // InsertLevel for a level that is already attached changes at most the name.
            if (!mlevel.Levels.Contains(level))
            {
                mlevel.AddLcLevel(level);

                if (level.LevelSpace != null)
                {
                    foreach (var ele in level.LevelSpace.Elements)
                    {
                        InsertElement(level.LevelSpace, ele);
                    }
                }
                //level.DrawingFrames保存的是复合视图集合，视图拥有的图元信息都在frame里统一管理，并且view上是有视图信息偏移的
                //每个图层的视图都会有变换偏移关系
                //所以图元管理的引用相当于复合视图，但是视图偏移变换信息是需要额外实现的
                
                foreach (var drawing in level.DrawingFrames.ToArray())
                {
                    // Null entries in DrawingFrames are skipped. Each remaining drawing's elements
                    // go to their processors for this level.
                    if (drawing != null)
                    {
                        InsertLevelDrawing(level, drawing);
                    }
                }
            }
        }
        /// <summary>
        /// The ToArray snapshot is needed because RemoveGroups changes bldg.Levels. Each removed
        /// ModelLevel has the maps cleared for every LcLevel it wraps, including other levels that
        /// were merged into it by name.
        /// </summary>
        public void RemoveLevel(LcLevel level)
        {
            var bldg = FindModelBuilding(level);
            if (bldg == null)
            {
                return;
            }
            foreach (var mlvl in bldg.Levels.Where(l => l.Levels.Contains(level)).ToArray())
            {
                bldg.RemoveGroups(mlvl);
                foreach (var lvl in mlvl.Levels)
                {
                    ClearLevelEleMaps(lvl);
                }
            }
        }

        /// <summary>
        /// A rename updates the ModelLevel name. Since "Name" does not match the pattern below, it
        /// also falls into the else branch and rebinds every drawing.
        /// </summary>
        public void ChangeLevel(LcLevel level, string propName, object oldVal, object newVal)
        {
            var mlevel = FindModelLevel(level);
            if (propName == nameof(LcLevel.Name) && mlevel != null)
            {
                mlevel.Name = level.Name;
            }

            var pattern = @"^DrawingFrames:(Remove|Insert|Set)\[(\d+)\]\)?$";
            // For example, "DrawingFrames:Insert[3]" gives operation "Insert" and number 3. The
            // pattern also accepts an optional trailing ")".
            Match match = Regex.Match(propName, pattern);
            if (match.Success)
            {
                string operation = match.Groups[1].Value;
                int number = int.Parse(match.Groups[2].Value);

                if (operation == "Insert")
                {
                    var drawing = newVal as LcDrawing;
                    InsertLevelDrawing(level, drawing);
                }
                else if (operation == "Remove")
                {
                    var drawing = oldVal as LcDrawing;
                    RemoveLevelDrawing(level, drawing);
                }
                else if (operation == "Set")
                {
                    ReBindingLevelDrawing(level, oldVal as LcDrawing, newVal as LcDrawing);
                }
            } else
            {
                // Any other property change rebuilds every frame of the level.
                // ReBindingLevelDrawing with the same drawing twice removes and then re-inserts
                // that drawing's models.
                foreach (var drawing in level.DrawingFrames)
                {
                    ReBindingLevelDrawing(level, drawing, drawing);
                }
            }

        }

        /// <summary>
        /// With no ModelingFilter the element is always modelled, and the filter is checked against
        /// the first LcLevel of the group. A rejected element still gets an empty EleModelMap
        /// entry, so the ContainsKey check in ChangeElement lets it through later.
        /// </summary>
        public void CreateLvlEleModel(LcElement ele, ModelLevel lvl, Vector2 baseLocation, DrawingTransform drawingTrans)
        {
            if (ele.ModelingFilter?.Filter(lvl.Levels.FirstOrDefault()) ?? true)
            {
                CreateEleModel(lvl, ele, (mo) =>
                {
                    ApplyElementBasePoint(ele, mo, baseLocation, drawingTrans);
                });
            }
            else
            {
                EleModelMap.GetOrAdd(ele.Id, new List<ModelObject>());
            }
        }
        /// <summary>
        /// Applies only to the main document. An element that already has models is not modelled
        /// again: each existing model is marked Change and the ModelNodes reached by its Traverse
        /// are queued as changes.
        /// </summary>
        public void CreateFreeEleModel(LcElement ele)
        {
            if (!IsMainDoc)
            {
                return;
            }
            freeEles.Add(ele);
            var map = EleModelMap;
            if (map.ContainsKey(ele.Id))
            {
                if (map[ele.Id]?.Count > 0)
                {
                    map[ele.Id]
                        .ForEach(m =>
                        {
                            m.DirtyType = DirtyType.Change;
                            m.Traverse(sm =>
                            {
                                if (sm is ModelNode node)
                                    RecordChangeNode(node);
                            }, true);
                        });
                    return;// exist , then return
                }
            }
            if (IsMainDoc)
            {
                CreateEleModel(FreeGroup, ele, null);
            }
        }

        /// <summary>
        /// Each pass detaches the last LcBuilding, which shrinks Buildings, so the loop ends once
        /// the list is empty. Only then is the ModelBuilding marked Delete.
        /// </summary>
        public void ClearBuilding(ModelBuilding mb)
        {
            while (mb.Buildings.Count > 0)
            {
                ClearBuilding(mb, mb.Buildings.Last());
            }
            mb.DirtyType = DirtyType.Delete;
        }

        /// <summary>
        /// Removes only the per-level drawing models through the processors. Level-space elements
        /// are not touched here.
        /// </summary>
        internal void ClearBuilding(ModelBuilding mb, LcBuilding building)
        {
            foreach (var lvl in building.Levels)
            {
                foreach (var drawingFrame in lvl.DrawingFrames)
                {
                    RemoveLevelDrawing(lvl, drawingFrame);
                }
            }
            mb.Buildings.Remove(building);
        }

        /// <summary>
        /// For example, refs 7 and 9 to container 3 give {3: [7, 9]}. Adding ref 7 again leaves the
        /// list unchanged.
        /// </summary>
        public void AddRefContainerMap(LcContainerRef containerRef)
        {
            long containerId = containerRef.Container.Id;
            long refId=containerRef.Id;
            if (!RefContainerMap.ContainsKey(containerId))
            {
                RefContainerMap[containerId] = new ListEx<long>();
            }
            var set = RefContainerMap[containerId];
            set.PushNoRepeat(refId);
        }
        /// <summary>
        /// Does nothing for a ref with no container. When the last ref is removed, an empty list
        /// stays under the container id.
        /// </summary>
        public void RemoveRefContainerMap(LcContainerRef containerRef)
        {
            if (containerRef.Container == null)
            {
                return;
            }
            long containerId = containerRef.Container.Id;
            long refId = containerRef.Id;
            if (RefContainerMap.ContainsKey(containerId))
            {
                RefContainerMap[containerId].Remove(refId);
            }
        }
        /// <summary>
        /// Unlike RemoveRefContainerMap, this drops the container's whole entry.
        /// </summary>
        public void RemoveContainerMap(ElementSpace container)
        {
            long containerId = container.Id;
            if (RefContainerMap.ContainsKey(containerId))
            {
                RefContainerMap[containerId].Clear();
                RefContainerMap.Remove(containerId);
            }
        }

        /// <summary>
        /// For a mapped container, returns every model of every ref to it. The indexer throws
        /// KeyNotFoundException if a ref id has no EleModelMap entry, and Cast throws if any model
        /// is not a ModelGroup.
        /// </summary>
        public ModelGroup[] GetContainerAllRefModel(long containerId)
        {
            var docData = this;
            var doc = Document;
            if (RefContainerMap.ContainsKey(containerId))
            {
                return RefContainerMap[containerId].SelectMany(r => docData.EleModelMap[r]).Cast<ModelGroup>().ToArray();
            }
            //exworld
            var bldg = doc.Buildings.FirstOrDefault(b => b.ExSpaces.Contains(containerId));
            if (bldg != null)
            {
                var exworld = bldg.ExSpaces[containerId];
                return new[] { FindModelBuilding(bldg.Name).Groups.FirstOrDefault(g=>g.Name == "ExSpaces")?.
                    Groups.FirstOrDefault(g => g.Name == exworld.Name) };
            }
            return null;
        }

        /// <summary>
        /// Handles three element kinds: 3D elements become ModelNode leaves, block refs become
        /// ModelBlockRef, and groups become ModelLcGroup, with their contents added recursively as
        /// children. Any other kind yields null and nothing is mapped. Each model is mapped, then
        /// passed to trans, then attached to the parent. Only ModelNodes are queued as Add; block
        /// refs and groups are not, though the 3D elements inside them are.
        /// </summary>
        public ModelObject CreateEleModel(ModelGroup parent, LcElement ele, Action<ModelObject> trans = null)
        {
            if (ele is IElement3d ele3d)
            {
                ModelNode model = new ModelNode()
                {
                    Element3d = ele3d
                };
                AddEleMap(ele, model);
                trans?.Invoke(model);
                parent.Add(model);
                RecordAddNode(model);
                return model;
            }
            else if (ele is LcBlockRef lcblkRef)
            {
                //Group存放的是属于该构件组的所有图元（模型对象），比如空间
                var block = lcblkRef.Block;
                // A block ref whose block is missing gets no model and no map entry.
                if (block == null)
                {
                    return null;
                }
                ModelBlockRef blkSpace;
                blkSpace = new ModelBlockRef(lcblkRef);
                // Only the position is set here. ApplyElementBasePoint, when used as trans, resets
                // the transform and also copies the block base point into Origin.
                blkSpace.Transform.Position.Copy(lcblkRef.InsertPoint);
                Vector2 scale;
                double angle;
                // The 2D matrix is reduced to X/Y scale and a rotation about Z. The Z scale is
                // left unchanged.
                lcblkRef.Matrix.GetScaleAndAngle(out scale, out angle);
                blkSpace.Transform.Euler.Z = angle;
                blkSpace.Transform.Scales.X = scale.X;
                blkSpace.Transform.Scales.Y = scale.Y;
                AddEleMap(ele, blkSpace);

                trans?.Invoke(blkSpace);
                parent.Add(blkSpace);

                foreach (var ele1 in block.Elements)
                {
                    CreateEleModel(blkSpace, ele1, null);
                }
                return blkSpace;
            }
            else if (ele is LcGroup lcgroup)
            {
                ModelLcGroup group = new ModelLcGroup(lcgroup);
                AddEleMap(ele, group);
                trans?.Invoke(group);
                parent.Add(group);
                foreach (var member in lcgroup.GetElementsWithLock<List<LcElement>>(true))
                {
                    CreateEleModel(group, member, null);
                }
                return group;
            }
            return null;
        }

        /// <summary>
        /// One element id can map to several models, for example one per ModelLevel when a drawing
        /// is shared by two levels. In that case the list under its id holds two ModelObjects. Refs
        /// to containers are also registered in RefContainerMap.
        /// </summary>
        public void AddEleMap(LcElement ele, ModelObject model)
        {
            if (ele is LcContainerRef containRef)
            {
                AddRefContainerMap(containRef);
            }
            EleModelMap.AddOrUpdate(ele.Id,e=>new List<ModelObject>() { model },(e,l) => {
                l.Add(model); return l; });
        }

        public void Clear()
        {

        }

        /// <summary>
        /// With no level filter, every model of the element is removed, and a container ref is also
        /// unlinked from RefContainerMap.
        /// </summary>
        public void ClearEleMap(LcElement ele,long id, bool removeEleKey = false)
        {
            ClearLevelEleMap(null,ele, id, removeEleKey);
        }

        /// <summary>
        /// With a level given, only models whose nearest ModelLevel wraps that level are removed,
        /// and the RefContainerMap link is kept. If removeEleKey is true, the entry is taken out of
        /// the map before filtering.
        /// </summary>
        public void ClearLevelEleMap(LcLevel level, LcElement ele, long id, bool removeEleKey = false)
        {
            if (ele is LcContainerRef containRef&& level==null)
            {
                RemoveRefContainerMap(containRef);
            }
            var map = EleModelMap;
            if (removeEleKey ? map.TryRemove(id, out var list) : map.TryGetValue(id, out list))
            {
                // The loop runs backwards so that RemoveAt does not shift entries that have not
                // been visited yet.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var mo = list[i];
                    if (level != null)
                    {
                        var belongLevel = mo.GetLevel();
                        if (belongLevel?.Levels?.Contains(level) != true)
                        {
                            continue;
                        }
                    }
                    // Passing false stops RemoveModelObject from also editing the list being
                    // looped over; RemoveAt below takes the entry out instead.
                    RemoveModelObject(mo, false);
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Marks the object erased and queues nodes as Delete. It takes the object out of its
        /// element's list in EleModelMap, then repeats this with default arguments for every child,
        /// so descendants also leave their own lists. The object is not detached from its parent
        /// here.
        /// </summary>
        public void RemoveModelObject(ModelObject mobj, bool removeEleModelMap = true, bool recursion = true)
        {
            mobj.MarkErase();
            if (mobj is ModelNode node)
            {
                RecordRemoveNode(node);
            }
            if (mobj.DocObj is LcElement ele && removeEleModelMap)
            {
                if (EleModelMap.TryGetValue(ele.Id, out var list))
                {
                    list.Remove(mobj);
                }
            }
            if (recursion && (mobj.Children?.Any() ?? false))
            {
                foreach (var m in mobj.Children)
                {
                    RemoveModelObject(m);
                }
            }
        }
        /// <summary>
        /// Either drawing may be null. Passing the same drawing twice rebuilds its models for the
        /// level.
        /// </summary>
        public void ReBindingLevelDrawing(LcLevel lvl, LcDrawing oldDrawing, LcDrawing newDrawing)
        {
            if (oldDrawing != null)
            {
                RemoveLevelDrawing(lvl, oldDrawing);
            }
            if (newDrawing != null)
            {
                InsertLevelDrawing(lvl, newDrawing);
            }
        }

        /// <summary>
        /// A drawing matches when its box contains or intersects the element's box. An element
        /// without a bounding box never matches.
        /// </summary>
        public bool IsInDrawing(LcElement ele, LcDrawing drawing)
        {
            var box1 = ele.BoundingBox;
            var box2 = drawing.BoundingBox;
            return box1 != null && (box2.ContainsBox(box1) || box2.IntersectsBox(box1));
        }

        /// <summary>
        /// Same test as IsInDrawing, against the detail view's box.
        /// </summary>
        public bool IsInView(LcElement ele, LcViewRef viewRef)
        {
            var box1 = ele.BoundingBox;
            var box2 = viewRef.BoundingBox;

            return box1 != null && (box2.ContainsBox(box1) || box2.IntersectsBox(box1));
        }

        /// <summary>
        /// Elements that no processor accepts are ignored. A modelspace element is filed under the
        /// frame its box touches (or in freeEles) before the processor places it. Elements of any
        /// other set go to the processor's container path.
        /// </summary>
        public void InsertElement(IElementSet parent, LcElement ele)
        {
            var processor = GetEleProcessor(ele);
            if (processor == null)
            {
                return;
            }
            if (parent == Document.ModelSpace)
            {
                var modelFrame = FindMatchModelFrame(ele);
                EnterModelFrame(modelFrame, ele, processor);
                processor.InsertToModelSpace(ele);
            }
            else
            {
                processor.InsertToContainer(ele, parent);
            }
        }

        /// <summary>
        /// Uses the frame the element was recorded in, not a new bounding-box match, so it leaves
        /// the same frame it entered even if it has since moved.
        /// </summary>
        internal void RemoveElement(IElementSet parent, LcElement ele)
        {
            var processor = GetEleProcessor(ele);
            if (processor == null)
            {
                return;
            }
            if (IsTopElement(parent, ele))
            {
                var modelFrame = FindModelFrame(ele);
                LeaveModelFrame(modelFrame, ele, processor);
                processor.RemoveFromModelSpace(ele);
            }
            else
            {
                processor.RemoveFromContainer(ele, parent);
            }
        }

        /// <summary>
        /// Elements without a parent are ignored, as are 3D elements with no EleModelMap entry. A
        /// top-level element is compared against its recorded frame and its box-matched frame. For
        /// example, if it moved out of drawing A into empty space, it leaves A (its id is removed
        /// from A.Elements) and enters freeEles.
        /// </summary>
        internal void ChangeElement(LcElement ele)
        {
            if (ele.Parent == null)
            {
                return;
            }
            if (ele is IElement3d && !EleModelMap.ContainsKey(ele.Id))
            {
                return;
            }
            var processor = GetEleProcessor(ele);
            if (processor == null)
            {
                return;
            }
            var parent = ele.Parent as IElementSet;
            if (IsTopElement(parent, ele))
            {
                var modelFrame = FindModelFrame(ele);
                var newmodelFrame = FindMatchModelFrame(ele);
                if (modelFrame == newmodelFrame)
                {
                    ChangeInModelFrame(modelFrame, ele, processor);
                }
                else
                {
                    LeaveModelFrame(modelFrame, ele, processor);
                    EnterModelFrame(newmodelFrame, ele, processor);
                }
                processor.ChangeInModelSpace(ele);
            }
            else
            {
                processor.ChangeInContainer(ele, parent);
            }
        }
        /// <summary>
        /// Drawing.Elements maps ids to elements. Each element is handed to its processor for this
        /// level, and elements no processor accepts are skipped.
        /// </summary>
        internal void InsertLevelDrawing(LcLevel level, LcDrawing drawing)
        {

            if (drawing == null)
            {
                return;
            }
            foreach (var item in drawing.Elements)
            {
                var ele = item.Value;
                var proc = GetEleProcessor(ele);
                proc?.OnInsertLevelModelFrame(level, drawing, ele);
            }
        }
        /// <summary>
        /// After the per-level drawing models are removed, level-space elements lose all their
        /// models and their ref links. This is because ClearEleMap passes no level filter.
        /// </summary>
        internal void ClearLevelEleMaps(LcLevel level)
        {
            foreach (var drawing in level.DrawingFrames)
            {
                RemoveLevelDrawing(level, drawing);
            }
            if (level.LevelSpace != null)
            {
                var lspace = level.LevelSpace;
                foreach (var ele in lspace.Elements)
                {
                    ClearEleMap(ele, ele.Id);
                }
            }
        }
        internal void RemoveLevelDrawing(LcLevel level, LcDrawing drawing)
        {
            if (drawing == null)
            {
                return;
            }
            foreach (var item in drawing.Elements)
            {
                var ele = item.Value;
                var proc = GetEleProcessor(ele);
                proc?.OnRemoveLevelModelFrame(level, drawing, ele);
            }
        }

        /// <summary>
        /// For every model of every element in the drawing, the drawing transform is taken from the
        /// first LcLevel of the model's ModelLevel that has one keyed by this drawing's id. The
        /// element is then re-placed; without such a level the transform is null.
        /// </summary>
        public void ApplyDrawingBasePoint(LcDrawing drawing)
        {
            var basePoint = drawing.BaseLocation;
            foreach (var kv in drawing.Elements)
            {
                var ele = kv.Value;
                if (EleModelMap.TryGetValue(ele.Id, out var models))
                {
                    foreach (var m in models)
                    {
                        var lvl = m.GetLevel()?.Levels?.
                            FirstOrDefault(l => l.DrawingTransform.Contains(drawing.Id));
                        DrawingTransform transform = null;
                        if (lvl != null)
                        {
                            transform = lvl.DrawingTransform[drawing.Id];
                        }
                        ApplyElementBasePoint(ele, m, basePoint, transform);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the transform from identity, so earlier placement is discarded. For example, a
        /// block ref inserted at (100, 50) with base (20, 10) ends at position (80, 40).
        /// </summary>
        public void ApplyElementBasePoint(LcElement ele, ModelObject model, Vector2 basePoint, DrawingTransform drawingTrans)
        {
            model.Transform.Identity();
            if (ele is LcBlockRef blkref)
            {
                model.Transform.Origin.Copy(blkref.Block.BasePoint);
                model.Transform.Position.Copy(blkref.InsertPoint);
                Vector2 scale;
                double angle;
                blkref.Matrix.GetScaleAndAngle(out scale, out angle);
                model.Transform.Euler.Z = angle;
                model.Transform.Scales.X = scale.X;
                model.Transform.Scales.Y = scale.Y;
            }
            model.Transform.Position.Sub(basePoint.X, basePoint.Y, 0);
            if(drawingTrans!=null)
            {
                model.Transform.Update();
                // Premultiplying applies the drawing's rotation after the element's own transform,
                // and the offset after that. With rotation 0 and offset (5, 5, 0), the point (80,
                // 40) moves to (85, 45).
                model.Transform.Matrix = model.Transform.Matrix.Premultiply(new Matrix4().MakeRotationZ(drawingTrans.Rotation));
                model.Transform.Matrix = model.Transform.Matrix.Premultiply(new Matrix4().MakeTranslation(drawingTrans.Offset.X, drawingTrans.Offset.Y, drawingTrans.Offset.Z));
            }
            // Marks the model changed after its transform is rebuilt.
            model.DirtyType = DirtyType.Change;
        }

        internal void InsertBlock(LcBlock block, LcBlockCollection blocks)
        {
            // Only a block collection other than the document's own, namely a building's ExSpaces,
            // triggers work. The building's ex-spaces are re-scanned so new spaces get groups.
            if (Document.Blocks != blocks)
            {
                var bldg = Document.Buildings.FirstOrDefault(b => b.ExSpaces == blocks);
                var mbldg = FindModelBuilding(bldg.Name);
                InsertBuildingExSpace(mbldg, bldg);
            }
        }

        internal void RemoveBlock(LcBlock block, LcBlockCollection blocks)
        {
        }

        /// <summary>
        /// Membership lookup, not geometry. Drawings are searched before detail views, and null
        /// means the element is free or not filed anywhere.
        /// </summary>
        public LcBlockRef FindModelFrame(LcElement ele)
        {
            foreach (var frame in drawings)
            {
                if (frame.Elements.ContainsKey(ele.Id))
                {
                    return frame;
                }
            }
            foreach (var kv in DetailEles)
            {
                if (kv.Value.Contains(ele))
                {
                    return kv.Key;
                }
            }
            return null;
        }

        public LcDrawing FindDrawingOf(LcElement ele)
        {
            return null;
        }

        /// <summary>
        /// Walks up the parent chain and returns the nearest enclosing ModelLevel, or null at the
        /// root.
        /// </summary>
        public ModelLevel FindModelLevel(ModelObject obj)
        {
            while (obj != null)
            {
                if (obj is ModelLevel)
                {
                    return obj as ModelLevel;
                }
                obj = obj.Parent;
            }
            return null;
        }

        public ModelLevel FindModelLevel(LcLevel level)
        {
            var bldg = FindModelBuilding(level);
            return bldg?.Levels.FirstOrDefault(l => l.Levels.Contains(level));
        }
        /// <summary>
        /// Holds the buildings lock and each building's levels lock while searching. Returns the
        /// ModelBuilding of the first LcBuilding whose own levels, or whose ModelBuilding's merged
        /// levels, include this level. FindModelBuilding(string) throws if that building's name is
        /// empty.
        /// </summary>
        public ModelBuilding FindModelBuilding(LcLevel level)
        {
            using (Document.Buildings.Lock())
            {
                foreach (var bldg in Document.Buildings)
                {
                    using (bldg.Levels.Lock())
                    {
                        var mbldg = FindModelBuilding(bldg.Name);
                        if (mbldg.Levels.SelectMany(l => l.Levels).Contains(level) || bldg.Levels.Contains(level))
                        {
                            return mbldg;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null frame or any other frame type.
        /// </summary>
        public HashSet<LcViewRef> FindModelFrameAllChildDetailViews(LcBlockRef modelFrame)
        {
            switch (modelFrame)
            {
                case LcDrawing drawing:
                    return FindAllChildDetailViews(drawing);
                case LcViewRef detailView:
                    return FindAllChildDetailViews(detailView, null);
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// Direct children are detail views whose frame element is filed in the drawing's Elements.
        /// The ToArray snapshot lets the recursion add nested views to res while looping.
        /// </summary>
        public HashSet<LcViewRef> FindAllChildDetailViews(LcDrawing drawing)
        {
            var res = new HashSet<LcViewRef>();
            foreach (var kv in DetailEles)
            {
                var ddef = kv.Key.ViewDef as LcPlaneDetailViewDef;
                if (drawing.Elements.ContainsKey(ddef.Frame.Id))
                {
                    res.Add(kv.Key);
                }
            }
            foreach (var dview in res.ToArray())
            {
                FindAllChildDetailViews(dview, res);
            }
            return res;
        }
        /// <summary>
        /// Except(res) skips views already found, so each view is visited once even if frames nest
        /// in a loop. When the parent view has no entry, res is returned unchanged, which may be
        /// null.
        /// </summary>
        public HashSet<LcViewRef> FindAllChildDetailViews(LcViewRef parentDetailView, HashSet<LcViewRef> res)
        {
            if (DetailEles.TryGetValue(parentDetailView, out var eles))
            {
                res = res ?? new HashSet<LcViewRef>();
                foreach (var dview in DetailEles.Keys.Except(res))
                {
                    var ddef = dview.ViewDef as LcPlaneDetailViewDef;
                    if (eles.Contains(ddef.Frame))
                    {
                        res.Add(dview);
                        FindAllChildDetailViews(dview, res);
                    }
                }
                return res;
            }
            return res;
        }
        /// <summary>
        /// Searches only the first area's sites and returns the first ModelBuilding with this name,
        /// or null.
        /// </summary>
        public ModelBuilding FindModelBuilding(string buildingName)
        {
            if (string.IsNullOrEmpty(buildingName))
            {
                throw new ArgumentException("Building name cannot be null or empty.", "Name");
            }

            var area = ModelSpace.Areas.FirstOrDefault();
            if (area == null)
            {
                throw new InvalidOperationException("Area not found in ModelSpace.");
            }

            return area.Sites.OfType<ModelBuilding>().
                FirstOrDefault(mb => mb.Name == buildingName);
        }

        /// <summary>
        /// Yields at most one ModelLevel per live building: the first live ModelLevel that wraps
        /// any of the given levels.
        /// </summary>
        internal ListEx<ModelLevel> FindModelLvlsOfLcLevel(IEnumerable<LcLevel> lvls)
        {
            var res = new ListEx<ModelLevel>();
            var area = ModelSpace.Areas.FirstOrDefault();
            foreach (var bldg in area.Sites)
            {
                if (bldg is ModelBuilding mbldg && !mbldg.Erased)
                {
                    var mlvl = mbldg.Levels.Where(l=>!l.Erased).FirstOrDefault(ml => ml.Levels.Any(l => lvls.Any(sl => sl == l)));
                    if (mlvl != null)
                    {
                        res.Push(mlvl);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Returns the live ModelLevels of the first live building that has any level framing this
        /// drawing. It returns null rather than an empty list when none is found.
        /// </summary>
        internal ListEx<ModelLevel> FindModelLvlsOfDrawing(LcDrawing drawing)
        {
            var area = ModelSpace.Areas.FirstOrDefault();
            foreach (var bldg in area.Sites)
            {
                if (bldg is ModelBuilding mbldg && !mbldg.Erased)
                {
                    var res = mbldg.Levels.Where(ml => !ml.Erased && ml.Levels.Any(l => l.DrawingFrames.Contains(drawing))).ToListEx();
                    if (res.Count > 0)
                    {
                        return res;
                    }
                }
            }
            return null;
        }

        internal ListEx<ModelLevel> FindModelLvlsOfEle(LcElement ele)
        {
            var frame=FindModelFrame(ele);
            return FindModelLvlsOfModelFrame(frame);
        }
        /// <summary>
        /// A detail view resolves to the drawing it ultimately sits in. A free view, a null frame
        /// or any other type gives null.
        /// </summary>
        internal ListEx<ModelLevel> FindModelLvlsOfModelFrame(LcBlockRef modelFrame)
        {
            switch (modelFrame)
            {
                case LcDrawing drawingFrame:
                    return FindModelLvlsOfDrawing(drawingFrame);
                case LcViewRef detailview:
                    var dfrm = FindDrawingOfDetailview(detailview);
                    if (dfrm != null)
                    {
                        return FindModelLvlsOfDrawing(dfrm);
                    }
                    break;
            }
            return null;
        }
        
        public List<LcViewRef> FindDetailViewsOfDetailViewFrame(DetailViewFrame frame)
        {
            return DetailEles.Keys.Where(d => (d.ViewDef as LcPlaneDetailViewDef).Frame == frame).ToList();
        }
        /// <summary>
        /// A detail view's frame is itself a filed element, so this returns the drawing or view
        /// that encloses the view.
        /// </summary>
        internal LcBlockRef FindDetailViewModelFrame(LcViewRef detailView)
        {
            var viewFrame = (detailView.ViewDef as LcPlaneDetailViewDef).Frame;
            return FindModelFrame(viewFrame);
        }
        /// <summary>
        /// Climbs outward through nested views. For example, if V2's frame lies in V1 and V1's
        /// frame lies in drawing D, the chain is V2, V1, D. FindModelFrame returns only drawings or
        /// detail views, so the as-cast keeps the chain going until a drawing or null is reached.
        /// </summary>
        internal LcDrawing FindDrawingOfDetailview(LcViewRef detailView)
        {
            for (var frame = FindDetailViewModelFrame(detailView);
                frame != null;
                frame = FindDetailViewModelFrame(frame as LcViewRef)
                )
            {
                if (frame is LcDrawing drawing)
                {
                    return drawing;
                }
            }
            return null;
        }

        internal List<LcLevel> FindLevelsOfDetailView(LcViewRef detailView)
        {
            return FindLevelsOfDrawing(FindDrawingOfDetailview(detailView));
        }
        /// <summary>
        /// A drawing can frame several levels, so every level in every building that lists it is
        /// returned.
        /// </summary>
        internal static List<LcLevel> FindLevelsOfDrawing(LcDrawing drawing)
        {
            var res = new List<LcLevel>();
            foreach (var bldg in drawing.Document.Buildings)
            {
                foreach (var lvl in bldg.Levels)
                {
                    if (lvl.DrawingFrames.Contains(drawing))
                    {
                        res.Add(lvl);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Keeps only the ModelNode models of the component's element, and returns an empty list
        /// when it has none.
        /// </summary>
        public List<ModelNode> FindModelNodesOf(IComponentInstance comIns)
        {
            var ele = comIns as LcElement;
            var findRes = new List<ModelNode>();
            var map = EleModelMap;
            if (map.ContainsKey(ele.Id))
            {
                var modelObjs = map[ele.Id];
                if (modelObjs != null)
                    //遍历EleModel映射的每一个对象，只处理node的
                    for (int j = 0; j < modelObjs.Count; j++)
                    {
                        if (modelObjs[j] is ModelNode node)
                        {
                            findRes.Add(node);
                        }
                    }
            }
            return findRes;
        }

        /// <summary>
        /// Returns the live list stored in the map, so later edits to it are seen by the caller and
        /// the other way round.
        /// </summary>
        public List<ModelObject> FindEleMap(LcElement ele)
        {
            if(EleModelMap.TryGetValue(ele.Id, out var mds))
            {
                return mds;
            }
            return null;
        }

        /// <summary>
        /// Removes the element from freeEles, the drawing's Elements or the view's set. The
        /// processor is told in every case, including a null frame; processor is not null-checked
        /// here.
        /// </summary>
        public void LeaveModelFrame(LcBlockRef modelFrame, LcElement ele, ElementProcessor processor)
        {
            if (modelFrame == null)
            {
                freeEles.Remove(ele);
            }
            else
            {
                switch (modelFrame)
                {
                    case LcDrawing drawing:
                        if (drawing.Elements.ContainsKey(ele.Id))
                        {
                            drawing.Elements.Remove(ele.Id);
                        }
                        break;
                    case LcViewRef detailView:
                        if (DetailEles.TryGetValue(detailView, out var eles))
                        {
                            eles.Remove(ele);
                        }
                        break;
                    default:
                        break;
                }
            }
            processor.OnLeaveModelFrame(modelFrame, ele);
        }
        internal void EnterModelFrame(LcBlockRef modelFrame, LcElement ele, ElementProcessor processor)
        {
            if (modelFrame == null)
            {
                freeEles.Add(ele);
            }
            else
            {
                switch (modelFrame)
                {
                    case LcDrawing drawing:
                        if (!drawing.Elements.ContainsKey(ele.Id))
                        {
                            drawing.Elements.Add(ele.Id, ele);
                        }
                        break;
                    case LcViewRef detailView:
                        // A view seen for the first time gets a new set. Both AddOrUpdate
                        // factories return that same set, so the element is added to the set that
                        // is stored.
                        if (!DetailEles.TryGetValue(detailView, out var eles))
                        {
                            eles = new HashSet<LcElement>();
                            DetailEles.AddOrUpdate(detailView, v => eles, (v, es) => eles);
                        }
                        eles.Add(ele);
                        break;
                    default:
                        break;
                }
            }
            processor?.OnEnterModelFrame(modelFrame, ele);
        }
        internal void ChangeInModelFrame(LcBlockRef modelFrame, LcElement ele, ElementProcessor processor)
        {
            processor?.OnChangeInModelFrame(modelFrame, ele);
        }

        /// <summary>
        /// Picks the first touching drawing in HashSet enumeration order, so when drawings overlap
        /// the choice is not tied to any defined order.
        /// </summary>
        public LcDrawing FindMatchDrawing(LcElement ele)
        {
            return drawings.FirstOrDefault(d => IsInDrawing(ele, d));
        }
        public LcViewRef FindMatchDetailView(LcElement ele)
        {
            return DetailEles.Keys.FirstOrDefault(d => IsInView(ele, d));
        }
        
        /// <summary>
        /// Drawings take priority over detail views, and null means the element touches neither.
        /// </summary>
        public LcBlockRef FindMatchModelFrame(LcElement ele)
        {
            LcBlockRef drawing = FindMatchDrawing(ele);
            drawing ??= FindMatchDetailView(ele);
            return drawing;
        }

        /// <summary>
        /// An element counts as top-level exactly when its parent set is the document's modelspace.
        /// </summary>
        public bool IsTopElement(IElementSet parent, LcElement ele)
        {
            return parent == Document.ModelSpace;
        }

        /// <summary>
        /// A null frame gives a free model. FindModelLvlsOfModelFrame(null) then returns null, so
        /// nothing more is created. A drawing supplies its base location; a view supplies its
        /// insert point and the drawing reached by climbing outward, which keys the per-level
        /// transform.
        /// </summary>
        public void CreateModelInModelFrame(LcBlockRef modelFrame, LcElement ele)
        {
            if (modelFrame == null)
            {
                CreateFreeEleModel(ele);
            }
            Vector2 baseLocation = null;
            LcDrawing hostDrawing = null;
            if (modelFrame is LcDrawing drawing)
            {
                baseLocation = drawing.BaseLocation;
                hostDrawing = drawing;
            }
            else if (modelFrame is LcViewRef detailView)
            {
                baseLocation = detailView.InsertPoint;
                hostDrawing = FindDrawingOfDetailview(detailView);
            }
            var mlvls = FindModelLvlsOfModelFrame(modelFrame);
            if (mlvls != null)
            {
                foreach (var mlvl in mlvls)
                {
                    var lvl = mlvl.Levels.FirstOrDefault(l => l.DrawingTransform.Contains(hostDrawing.Id));
                    DrawingTransform drawingTrans = null;
                    if (lvl != null)
                    {
                        drawingTrans = lvl.DrawingTransform[hostDrawing.Id];
                    }
                    CreateLvlEleModel(ele, mlvl, baseLocation, drawingTrans);
                }
            }
        }

        /// <summary>
        /// Same placement as CreateModelInModelFrame, but only for the ModelLevels that wrap the
        /// given level.
        /// </summary>
        public void CreateLevelModelInModelFrame(LcLevel level,LcBlockRef modelFrame, LcElement ele)
        {
            Vector2 baseLocation = null;
            LcDrawing hostDrawing = null;
            if (modelFrame is LcDrawing drawing)
            {
                baseLocation = drawing.BaseLocation;
                hostDrawing = drawing;
            }
            else if (modelFrame is LcViewRef detailView)
            {
                baseLocation = detailView.InsertPoint;
                hostDrawing = FindDrawingOfDetailview(detailView);
            }
            var mlvls = FindModelLvlsOfLcLevel(new[] { level });
            if (mlvls != null)
            {
                foreach (var mlvl in mlvls)
                {
                    var lvl = mlvl.Levels.FirstOrDefault(l => l.DrawingTransform.Contains(hostDrawing.Id));
                    DrawingTransform drawingTrans = null;
                    if (lvl != null)
                    {
                        drawingTrans = lvl.DrawingTransform[hostDrawing.Id];
                    }
                    CreateLvlEleModel(ele, mlvl, baseLocation, drawingTrans);
                }
            }
        }
        #endregion
    }
}
