/*
 * Wraps one LcDocument and edits the stack of levels in its buildings, along with the drawings
 * bound to those levels. Every level insertion goes through InsertLevelsCore. It renumbers and
 * renames the existing levels of the same kind, places each new level in the building's ordered
 * Levels list, and lets an optional callback bind drawings to the level before it is placed. It
 * then recomputes elevations. Floors and roofs count upward from 1, with roofs numbered after all
 * floors, while basements count downward from -1. The binding methods keep drawing.LcBuilding,
 * building.Drawings and level.DrawingFrames in step, matching drawings by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace AlbeDor.Runtime
{
    public class LcDocumentBuildingHelper
    {
        /// <summary>
        /// The document that every building, level and drawing passed in must belong to; insertions
        /// open their transactions on it.
        /// </summary>
        private readonly LcDocument document;

        public LcDocumentBuildingHelper(LcDocument document)
        {
            this.document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public LcDocument Document => document;

        /// <summary>
        /// 获取楼栋列表
        /// </summary>
        public IReadOnlyList<LcBuilding> GetBuildings()
        {
            // ToList returns a new list, so callers can change the result without touching the
            // document's collection; a null Buildings gives an empty list.
            return document.Buildings?.ToList() ?? new List<LcBuilding>();
        }


        public IReadOnlyList<LcLevel> GetLevels(LcBuilding building)
        {
            if (building == null)
                throw new ArgumentNullException(nameof(building));

            return building.Levels.ToList();
        }

        public IReadOnlyList<LcLevel> InsertLevels(LcBuilding building, LcLevelType levelType, int count, int height, LcLevel referenceLevel = null)
        {
            return InsertLevelsCore(building, levelType, count, height, referenceLevel, null);
        }

        /// <summary>
        /// Shared by InsertLevels and both InsertLevelsAndBindDrawings overloads. beforeInsert
        /// receives each new level and its zero-based position within this call. It runs after the
        /// level's index and name are set, but before the level is placed in building.Levels.
        /// </summary>
        private IReadOnlyList<LcLevel> InsertLevelsCore(LcBuilding building, LcLevelType levelType, int count, int height, LcLevel referenceLevel, Action<LcLevel, int> beforeInsert)
        {
            if (building == null)
                throw new ArgumentNullException(nameof(building));
            if (building.Document != document)
                throw new ArgumentException("building 不属于当前文档", nameof(building));
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "count 不能小于 0");
            if (height < 0)
                throw new ArgumentOutOfRangeException(nameof(height), "height 不能小于 0");
            // The reference level's Index is the anchor for numbering, so it must sit in this
            // building and be of the requested type.
            if (referenceLevel != null && !building.Levels.Contains(referenceLevel))
                throw new ArgumentException("referenceLevel 不属于当前 building", nameof(referenceLevel));
            if (referenceLevel != null && referenceLevel.LevelType != levelType)
                throw new ArgumentException("referenceLevel 的 LevelType 必须和 levelType 一致", nameof(referenceLevel));

            // A transaction is opened only when none is active. If the caller already holds one,
            // this method neither commits nor disposes it.
            Transaction transaction = !document.IsInTransaction ? document.TransactionManager.StartTransaction() : null;
            try
            {
                List<LcLevel> createdLevels = new List<LcLevel>();
                // The snapshot is taken before the loop, so levels created in this call are never
                // shifted by later iterations; only pre-existing levels move, each by one per new
                // level.
                List<LcLevel> sameTypeLevels = building.Levels.Where(x => x.LevelType == levelType).ToList();
                // Roofs are numbered after the floors (a roof's name is R{Index - floorCount}F),
                // so this count rises as each floor is inserted.
                int floorCount = building.Levels.Count(x => x.LevelType == LcLevelType.Floor);
                for (int i = 1; i <= count; i++)
                {
                    // The anchor is 0 for floors and basements without a reference, floorCount for
                    // roofs without a reference, or else the reference level's Index.
                    int curLevelIndex = 0;
                    if (referenceLevel == null)
                    {
                        if (levelType == LcLevelType.RFloor)
                            curLevelIndex = floorCount;
                    }
                    else
                    {
                        curLevelIndex = referenceLevel.Index;
                    }


                    var lvl = document.CreateObject<LcLevel>();
                    lvl.Height = height;
                    lvl.S_Height = height;
                    lvl.LevelType = levelType;

                    if (levelType == LcLevelType.Floor || levelType == LcLevelType.RFloor)
                    {
                        // For example, with floors 1F, 2F and 3F, reference 2F and count 2: the
                        // first pass gives the new level Index 3 and moves 3F to 4F; the second
                        // pass gives Index 4 and moves 4F to 5F.
                        lvl.Index = curLevelIndex + i;
                        foreach (var curLvl in sameTypeLevels.Where(x => x.Index > curLevelIndex))
                        {
                            bool autoCreateName = IsAutoCreateName(curLvl, floorCount);
                            curLvl.Index++;

                            if (autoCreateName)
                            {
                                if (curLvl.LevelType == LcLevelType.RFloor)
                                    curLvl.Name = $"R{curLvl.Index - floorCount}F";
                                else
                                    curLvl.Name = $"{curLvl.Index}F";
                            }
                        }

                        if(levelType == LcLevelType.Floor)
                        {
                            // Every roof moves up with the floors. Its name stays valid because
                            // floorCount also grows by one at the end of this pass.
                            foreach (var roofLvl in building.Levels.Where(x => x.LevelType == LcLevelType.RFloor))
                            {
                                roofLvl.Index++;
                            }
                        }

                        if (lvl.LevelType == LcLevelType.RFloor)
                            lvl.Name = $"R{lvl.Index - floorCount}F";
                        else
                            lvl.Name = $"{lvl.Index}F";

                        beforeInsert?.Invoke(lvl, i - 1);

                        if (referenceLevel == null)
                        {
                            if (levelType == LcLevelType.Floor)
                            {
                                // Without a reference, new floors take the lowest floor indices.
                                // They are placed right after the last basement, or from list
                                // position 0 when there is none, and i keeps them in creation
                                // order.
                                var lastBasement = building.Levels.LastOrDefault(o => o.LevelType == LcLevelType.BFloor);
                                if (lastBasement == null)
                                    building.Levels.Insert(-1 + i, lvl);
                                else
                                    building.Levels.Insert(building.Levels.IndexOf(lastBasement) + i, lvl);
                            }
                            else if (levelType == LcLevelType.RFloor)
                            {
                                var lastFloor = building.Levels.LastOrDefault(o => o.LevelType == LcLevelType.Floor);
                                // With no floors in the list, a roof is appended at the end.
                                if (lastFloor == null)
                                    building.Levels.Add(lvl);
                                else
                                    building.Levels.Insert(building.Levels.IndexOf(lastFloor) + i, lvl);
                            }
                        }
                        else
                        {
                            // Floors and roofs go after the reference, and the offset i keeps them
                            // in creation order.
                            building.Levels.Insert(building.Levels.IndexOf(referenceLevel) + i, lvl);
                        }

                        if(levelType == LcLevelType.Floor)
                            floorCount ++;
                    }
                    else
                    {
                        // Basements grow downward: without a reference the new level takes -i, and
                        // existing basements below the anchor go one deeper and are renamed
                        // B{|Index|}F if their name was generated.
                        lvl.Index = curLevelIndex - i;
                        foreach (var curLvl in sameTypeLevels.Where(x => x.Index < curLevelIndex))
                        {
                            bool autoCreateName = IsAutoCreateName(curLvl);
                            curLvl.Index--;

                            if (autoCreateName)
                            {
                                curLvl.Name = $"B{Math.Abs(curLvl.Index)}F";
                            }
                        }
                        lvl.Name = $"B{Math.Abs(lvl.Index)}F";

                        beforeInsert?.Invoke(lvl, i - 1);

                        if (referenceLevel == null)
                            building.Levels.Insert(sameTypeLevels.Count == 0 ? 0 : building.Levels.IndexOf(sameTypeLevels.Last()) + 1, lvl);
                        else
                            building.Levels.Insert(building.Levels.IndexOf(referenceLevel) - i + 1, lvl);
                    }

                    createdLevels.Add(lvl);
                }

                // With count 0 nothing is created and elevations are left as they are, though an
                // owned transaction is still committed.
                if (createdLevels.Count > 0)
                {
                    ResetLevelElevations(building);
                }

                //最后的提交避免被其他人提前结束事务
                transaction?.Commit();
                return createdLevels;
            }
            catch
            {
                // The owned transaction is disposed without a commit, and the original exception
                // is rethrown unchanged.
                transaction?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Binds drawingsByLevel[k] to the k-th new level, so the list must hold exactly one entry
        /// per level being created.
        /// </summary>
        public IReadOnlyList<LcLevel> InsertLevelsAndBindDrawings(LcBuilding building, LcLevelType levelType, int count, int height, LcLevel referenceLevel, IReadOnlyList<IEnumerable<LcDrawing>> drawingsByLevel)
        {
            if (drawingsByLevel == null)
                throw new ArgumentNullException(nameof(drawingsByLevel));
            if (drawingsByLevel.Count != count)
                throw new ArgumentException("drawingsByLevel 数量必须和 count 一致", nameof(drawingsByLevel));

            return InsertLevelsCore(building, levelType, count, height, referenceLevel, (level, levelIndex) =>
            {
                AttachDrawingsToLevelCore(building, level, drawingsByLevel[levelIndex]);
            });
        }

        public IReadOnlyList<LcLevel> InsertLevelsAndBindDrawings(LcBuilding building, LcLevelType levelType, int count, int height, LcLevel referenceLevel, IEnumerable<LcDrawing> drawings)
        {
            if (drawings == null)
                throw new ArgumentNullException(nameof(drawings));

            // The list is built once so the same drawings are bound to every new level without
            // enumerating the source again.
            List<LcDrawing> drawingList = drawings.ToList();
            return InsertLevelsCore(building, levelType, count, height, referenceLevel, (level, _) =>
            {
                AttachDrawingsToLevelCore(building, level, drawingList);
            });
        }

        /// <summary>
        /// 获取指定层绑定的 Drawing 元素
        /// </summary>
        public IReadOnlyList<LcDrawing> GetLevelDrawings(LcLevel level)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));

            // DrawingFrames holds the bound LcDrawing objects themselves, so this returns a copy
            // of that collection.
            return level.DrawingFrames.ToList();
        }

        public IReadOnlyList<LcDrawingFrame> GetLevelDrawingFrames(LcLevel level)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));

            // Each drawing's DrawingFrame is projected, and drawings without one are dropped, so
            // the result can be shorter than GetLevelDrawings.
            return level.DrawingFrames
                .Select(x => x.DrawingFrame)
                .Where(x => x != null)
                .ToList();
        }

        public IReadOnlyList<LcDrawing> GetBuildingDrawings(LcBuilding building)
        {
            if (building == null)
                throw new ArgumentNullException(nameof(building));

            return building.Drawings?.ToList() ?? new List<LcDrawing>();
        }

        public void BindDrawingsToLevel(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));
            if (drawings == null)
                throw new ArgumentNullException(nameof(drawings));
            if (level.Document != document)
                throw new ArgumentException("level 不属于当前文档", nameof(level));

            // The owning building is found by searching every building's Levels for this exact
            // instance.
            LcBuilding building = document.Buildings.FirstOrDefault(b => b.Levels.Contains(level));
            if (building == null)
                throw new ArgumentException("level 不属于当前文档的任何 building", nameof(level));

            AttachDrawingsToLevelCore(building, level, drawings);
        }

        /// <summary>
        /// Drawings are validated one at a time while binding proceeds, so an invalid item partway
        /// through leaves the drawings before it already bound.
        /// </summary>
        private void AttachDrawingsToLevelCore(LcBuilding building, LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            if (drawings == null)
                throw new ArgumentNullException(nameof(drawings));

            foreach (LcDrawing drawing in drawings)
            {
                if (drawing == null)
                    throw new ArgumentException("drawings 中存在空项", nameof(drawings));
                if (drawing.Document != document)
                    throw new ArgumentException("drawing 不属于当前文档", nameof(drawings));

                // A drawing with no building is claimed for this one; a drawing that already
                // belongs to another building is rejected.
                if (drawing.LcBuilding != null && drawing.LcBuilding != building)
                    throw new ArgumentException("drawing 所属楼栋和 level 所属楼栋不一致", nameof(drawings));

                if (drawing.LcBuilding == null)
                    drawing.LcBuilding = building;

                // Matching by Id makes binding idempotent: repeating a call, or passing
                // duplicates, adds nothing twice.
                if (!building.Drawings.Any(x => x.Id == drawing.Id))
                    building.Drawings.Add(drawing);

                if (!level.DrawingFrames.Any(x => x.Id == drawing.Id))
                    level.DrawingFrames.Add(drawing);
            }
        }

        public void UnbindDrawingsFromLevel(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));
            if (drawings == null)
                throw new ArgumentNullException(nameof(drawings));
            if (level.Document != document)
                throw new ArgumentException("level 不属于当前文档", nameof(level));

            // Null items are skipped here, unlike binding, which throws. Only the level's
            // DrawingFrames change; building.Drawings and drawing.LcBuilding stay as they are.
            foreach (LcDrawing drawing in drawings.Where(x => x != null).ToList())
            {
                if (drawing.Document != document)
                    throw new ArgumentException("drawing 不属于当前文档", nameof(drawings));

                // The instance stored in the level is looked up by Id and removed, so an equal-Id
                // object passed by the caller is enough.
                LcDrawing targetDrawing = level.DrawingFrames.FirstOrDefault(x => x.Id == drawing.Id);
                if (targetDrawing != null)
                    level.DrawingFrames.Remove(targetDrawing);
            }
        }

        /// <summary>
        /// Replaces the level's drawings with exactly the given set; an empty set unbinds
        /// everything from the level.
        /// </summary>
        public void SetLevelDrawings(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));
            if (drawings == null)
                throw new ArgumentNullException(nameof(drawings));
            if (level.Document != document)
                throw new ArgumentException("level 不属于当前文档", nameof(level));

            LcBuilding building = document.Buildings.FirstOrDefault(b => b.Levels.Contains(level));
            if (building == null)
                throw new ArgumentException("level 不属于当前文档的任何 building", nameof(level));

            var drawingList = drawings.ToList();
            // All items are checked before anything changes, so a rejected call leaves the level
            // as it was.
            if (drawingList.Any(x => x == null))
                throw new ArgumentException("drawings 中存在空项", nameof(drawings));

            foreach (LcDrawing drawing in drawingList)
            {
                if (drawing.Document != document)
                    throw new ArgumentException("drawing 不属于当前文档", nameof(drawings));

                if (drawing.LcBuilding != null && drawing.LcBuilding != building)
                    throw new ArgumentException("drawing 所属楼栋和 level 所属楼栋不一致", nameof(drawings));
            }

            HashSet<long> ids = drawingList.Select(x => x.Id).ToHashSet();

            // Frames to drop are collected first so DrawingFrames is not modified while it is
            // being enumerated.
            List<LcDrawing> unbindingFrames = new List<LcDrawing>();
            foreach (var drawingFrame in level.DrawingFrames)
            {
                if (!ids.Contains(drawingFrame.Id))
                    unbindingFrames.Add(drawingFrame);
            }

            foreach (var drawingFrame in unbindingFrames)
            {
                level.DrawingFrames.Remove(drawingFrame);
            }

            // The same claiming and Id-based de-duplication as AttachDrawingsToLevelCore, applied
            // after the validation above has passed.
            foreach (LcDrawing drawing in drawingList)
            {
                if (drawing.LcBuilding == null)
                    drawing.LcBuilding = building;

                if (!building.Drawings.Any(x => x.Id == drawing.Id))
                    building.Drawings.Add(drawing);

                if (!level.DrawingFrames.Any(x => x.Id == drawing.Id))
                    level.DrawingFrames.Add(drawing);
            }
        }

        /// <summary>
        /// The Demo methods forward their arguments unchanged to the matching public method.
        /// </summary>
        public IReadOnlyList<LcBuilding> DemoGetBuildings()
        {
            return GetBuildings();
        }

        public IReadOnlyList<LcLevel> DemoGetLevels(LcBuilding building)
        {
            return GetLevels(building);
        }

        public IReadOnlyList<LcLevel> DemoInsertLevels(
            LcBuilding building,
            LcLevelType levelType,
            int count,
            int height,
            LcLevel referenceLevel = null)
        {
            return InsertLevels(building, levelType, count, height, referenceLevel);
        }

        public IReadOnlyList<LcDrawing> DemoGetLevelDrawings(LcLevel level)
        {
            return GetLevelDrawings(level);
        }

        public IReadOnlyList<LcDrawingFrame> DemoGetLevelDrawingFrames(LcLevel level)
        {
            return GetLevelDrawingFrames(level);
        }

        public IReadOnlyList<LcDrawing> DemoGetBuildingDrawings(LcBuilding building)
        {
            return GetBuildingDrawings(building);
        }

        public void DemoBindDrawingsToLevel(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            BindDrawingsToLevel(level, drawings);
        }

        public void DemoUnbindDrawingsFromLevel(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            UnbindDrawingsFromLevel(level, drawings);
        }

        public void DemoSetLevelDrawings(LcLevel level, IEnumerable<LcDrawing> drawings)
        {
            SetLevelDrawings(level, drawings);
        }

        /// <summary>
        /// Floors and roofs are stacked in Index order starting at 0, each taking the sum of the
        /// heights below it. For example, heights 3000 and 3500 give elevations 0 and 3000. Height
        /// and S_Height are summed separately into Elevation and S_Elevation.
        /// </summary>
        private static void ResetLevelElevations(LcBuilding building)
        {
            double elevation = 0;
            double sElevation = 0;
            foreach (var lvl in building.Levels.Where(x => x.LevelType == LcLevelType.Floor || x.LevelType == LcLevelType.RFloor).OrderBy(x => x.Index))
            {
                lvl.Elevation = elevation;
                lvl.S_Elevation = sElevation;
                elevation += lvl.Height;
                sElevation += lvl.S_Height;
            }

            double baseElevation = 0.0;
            double sBaseElevation = 0.0;
            // Basements go downward from -1: B1F gets -h1, and B2F gets -(h1 + h2), so each
            // elevation marks that basement's own bottom.
            foreach (var lvl in building.Levels.Where(x => x.LevelType == LcLevelType.BFloor).OrderByDescending(x => x.Index))
            {
                baseElevation -= lvl.Height;
                sBaseElevation -= lvl.S_Height;
                lvl.Elevation = baseElevation;
                lvl.S_Elevation = sBaseElevation;
            }
        }

        /// <summary>
        /// Returns true when the level's current name equals the name generated from its current
        /// Index. floorCount is needed only for roofs; for example, a roof with Index 5 and
        /// floorCount 3 matches "R2F".
        /// </summary>
        private static bool IsAutoCreateName(LcLevel level, int floorCount = 0)
        {
            if (level == null)
                throw new ArgumentNullException(nameof(level));

            string currentName;
            if (level.LevelType == LcLevelType.RFloor)
                currentName = $"R{level.Index - floorCount}F";
            else if (level.LevelType == LcLevelType.Floor)
                currentName = $"{level.Index}F";
            else
                currentName = $"B{Math.Abs(level.Index)}F";
  
            return level.Name == currentName;
        }
    }
}
