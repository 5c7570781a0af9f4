/*
 * Builds a door and window schedule table for a building and keeps it serializable.
 * GetAllDoorWindowStats walks each level's drawing frames, collects door and window elements
 * through GetAllDoorWindowEles, and tallies per-code counts by level. GetMergedLevel and
 * CheckLevelMerged group consecutive levels whose tallies are identical. The constructor takes the
 * resulting codes and level groups, and GenerateDoorWindowData lays out two header rows, one row
 * per code grouped by type, one quantity column per level group, a total and reference columns.
 * InsertCode adds further code rows to an existing table, and ToDictionary and FromDictionary save
 * and restore the building id, codes and level groups.
 */
using AlbeDor.Compatibility;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 门窗表
    /// </summary>
    public class LcDoorWindowTable : LcTable
    {
        /// <summary>
        /// 所在建筑
        /// </summary>
        public LcBuilding Building { get; set; }

        /// <summary>
        /// Codes shown as rows; GenerateDoorWindowData looks each code up here by its code string,
        /// and InsertCode appends to it.
        /// </summary>
        public DoorWindowCodeCollection DoorWindowCodes { get; set; }
        /// <summary>
        /// 合并楼层（生成的表格列），不能改动，可替换，因为要绑定到不同楼层的构件改变时的表格
        /// </summary>
        public List<List<string>> MergedLevels { get; set; }
        public LcDoorWindowTable()
        {
            Type = BuiltinElementType.DoorWindowTable;
            Layer = "0";
        }


        public LcDoorWindowTable(Vector2 location, LcBuilding building, DoorWindowCodeCollection doorWindowCodes, List<List<string>> mergedLevels, LcDocument document) : this()
        {
            Building = building;
            // Combines a translation to location with a uniform scale of 100 on the existing
            // matrix, so the small cell sizes used by GenerateDoorWindowData (for example 12 by
            // 20) are scaled by 100 in the drawing.
            Matrix = Matrix3.GetTranslate(location) * Matrix3.GetScale(100, 100) * Matrix;
            DoorWindowCodes = doorWindowCodes;
            MergedLevels = mergedLevels;
            // Building, codes and merged levels must be set first, because GenerateDoorWindowData
            // reads all three; with a null building the table is left empty.
            GenerateDoorWindowData(document);
        }
        /// <summary>
        /// Rebuilds the table straight from the building: it recomputes DoorWindowCodes with
        /// GetAllDoorWindowStats and uses one quantity column per level with no level merging, so
        /// each count is a plain number.
        /// </summary>
        void GenerateDoorWindowData1()
        {
            if (Building == null) return;

            DoorWindowCodes = GetAllDoorWindowStats(Building, out Dictionary<string, Dictionary<string, int>> statsByType, out Dictionary<string, List<string>> allTypes, out List<string> allLevels);
            var cellHeight = 2000;
            var cellWidth = 1000;
            TableTextHeight = 800;
            var num_row = 2 + DoorWindowCodes.Count;
            // Three leading columns, one per level, a total, three atlas columns and a remark;
            // with 4 levels that is 3+4+1+3+1 = 12 columns.
            var num_col = 3 + allLevels.Count + 1 + 3 + 1;
            CreateTable("门窗表", num_row, num_col, cellWidth, cellHeight, null);
            TitleHeight = 2000;
            TitleTextHeight = 1500;
            IsTitleBorderHide = true;
            List<string> topNames = new List<string> { "类型", "设计编号", "洞口尺寸(mm)" };
            List<string> bottomNames = new List<string> { "", "", "" };
            foreach (var level in allLevels)
            {
                topNames.Add("数量");
                bottomNames.Add(level);
            }
            topNames.AddRange(new[] { "", "图集选用", "", "", "备注" });
            bottomNames.AddRange(new[] { "合计", "图集名称", "页次", "选用型号", "" });
            for (int c = 0; c < num_col; c++)
            {
                Cells[0, c].SetString(topNames[c]);
                Cells[1, c].SetString(bottomNames[c]);
            }
            var r = 2;
            foreach (var kvp in allTypes)
            {
                for (int j = 0; j < kvp.Value.Count; j++)
                {
                    Cells[j + r, 0].SetString(kvp.Key);
                    var code = kvp.Value[j];
                    Cells[j + r, 1].SetString(code);
                    var size = DoorWindowCodes[code].Size;
                    Cells[j + r, 2].SetString(size);
                    var total = 0;
                    for (int k = 0; k < allLevels.Count; k++)
                    {
                        if (DoorWindowCodes[code].AllStats.ContainsKey(allLevels[k]))
                        {
                            Cells[j + r, k + 3].SetString(DoorWindowCodes[code].AllStats[allLevels[k]].ToString());
                            total += DoorWindowCodes[code].AllStats[allLevels[k]];
                        }
                    }
                    Cells[j + r, allLevels.Count + 3].SetString(total.ToString());
                }
                r += kvp.Value.Count;
            }
            MergeCell(0, 0, 1, 0);
            MergeCell(0, 1, 1, 1);
            MergeCell(0, 2, 1, 2);
            MergeCell(0, 3, 0, 3 + allLevels.Count);
            MergeCell(0, 3 + allLevels.Count + 1, 0, 3 + allLevels.Count + 1 + 2);
            MergeCell(0, 3 + allLevels.Count + 1 + 3, 1, 3 + allLevels.Count + 1 + 3);
            r = 2;
            foreach (var kvp in allTypes)
            {
                MergeCell(r, 0, r + kvp.Value.Count - 1, 0);
                r += kvp.Value.Count;
            }
            SetColWidth(1, 3000);
            SetColWidth(2, 5000);
        }
        /// <summary>
        /// Lays out the table from the caller-supplied DoorWindowCodes and MergedLevels; codes are
        /// first grouped by Type so that each type's codes sit in consecutive rows and can share
        /// one merged type cell.
        /// </summary>
        void GenerateDoorWindowData(LcDocument document)
        {
            if (Building == null) return;

            // Row order follows this grouping by type, not the plain order of DoorWindowCodes.
            Dictionary<string, List<DoorWindowCode>> statsByType = new Dictionary<string, List<DoorWindowCode>>();
            foreach (DoorWindowCode code in DoorWindowCodes)
            {
                if (!statsByType.ContainsKey(code.Type))
                {
                    statsByType[code.Type] = new List<DoorWindowCode> { code };
                }
                else
                {
                    statsByType[code.Type].Add(code);
                }
            }
            
            var cellHeight = 20;
            var cellWidth = 12;
            TableTextHeight = 8;
            var num_row = 2 + DoorWindowCodes.Count;
            // Two header rows plus one row per code; columns are three fixed ones, one per level
            // group, a total, three atlas columns and a remark, so 2 groups give 3+2+1+3+1 = 10.
            var num_col = 3 + MergedLevels.Count + 1 + 3 + 1;
            CreateTable("门窗表", num_row, num_col, cellWidth, cellHeight, DoorWindowCodes, document);
            TitleHeight = 20;
            TitleTextHeight = 15;
            IsTitleBorderHide = true;
            List<string> topNames = new List<string> { "类型", "设计编号", "洞口尺寸(mm)" };
            List<string> bottomNames = new List<string> { "", "", "" };
            // Each level group becomes one quantity column whose lower header is either the single
            // level name or a compact label for the whole group.
            foreach (var names in MergedLevels)
            {
                topNames.Add("数量");
                if (names.Count == 1)
                {
                    bottomNames.Add(names[0]);
                }
                else
                {
                    // Positions of the group's levels within the building's level list, used to
                    // detect runs of adjacent floors.
                    List<int> indexes = new List<int>();
                    var levelNames = Building.Levels.Select(level => level.Name).ToList();
                    for (int i = 0; i < levelNames.Count; i++)
                    {
                        if (names.Contains(levelNames[i]))
                            indexes.Add(i);
                    }
                    var sb = new StringBuilder();
                    var continueCount = 0;
                    // Builds ranges of adjacent levels: with levels L1 to L5 and a group
                    // L1,L2,L3,L5 the positions are 0,1,2,4, giving "L1-L3,L5". Labels are taken
                    // from names by position, so names is expected in the same order as the
                    // building's levels.
                    for (int i = 0; i < indexes.Count; i++)
                    {
                        if (continueCount == 0)
                        {
                            sb.Append(names[i]);
                            continueCount++;
                        }
                        else
                        {
                            // A gap in positions closes the current run: a single level is simply
                            // followed by a comma, while a longer run first gets '-' and its last
                            // name.
                            if (indexes[i] - indexes[i - 1] != 1)
                            {
                                if (continueCount == 1)
                                {
                                    sb.Append(',').Append(names[i]);
                                    continueCount = 1;
                                }
                                else
                                {
                                    sb.Append('-').Append(names[i - 1]).Append(',').Append(names[i]);
                                    continueCount = 1;
                                }
                            }
                            else
                            {
                                continueCount++;
                            }
                        }
                    }
                    // A run still open at the end is closed with the group's last name, so a group
                    // L1,L2 becomes "L1-L2".
                    if (continueCount > 1)
                        sb.Append('-').Append(names.Last());
                    bottomNames.Add(sb.ToString());
                }
            }
            // The empty top cell right after the quantities belongs to the total column and is
            // covered by the quantity header merge below.
            topNames.AddRange(new[] { "", "图集选用", "", "", "备注" });
            bottomNames.AddRange(new[] { "合计", "图集名称", "页次", "选用型号", "" });
            for (int c = 0; c < num_col; c++)
            {
                Cells[0, c].SetString(topNames[c]);
                Cells[1, c].SetString(bottomNames[c]);
            }
            var r = 2;
            // r is the first row of the current type group; each code's row receives type, code,
            // size, then per-group quantities and the total.
            foreach (var kvp in statsByType)
            {
                for (int j = 0; j < kvp.Value.Count; j++)
                {
                    Cells[j + r, 0].SetString(kvp.Key);
                    var code = kvp.Value[j].Code;
                    Cells[j + r, 1].SetString(code);
                    var size = DoorWindowCodes[code].Size;
                    Cells[j + r, 2].SetString(size);
                    var total = 0;
                    for (int k = 0; k < MergedLevels.Count; k++)
                    {
                        // Only the first level of a group is looked up: levels grouped by
                        // GetMergedLevel have identical counts, so that count stands for every
                        // level of the group. A code absent from that level leaves the cell empty
                        // and adds nothing to the total.
                        if (DoorWindowCodes[code].AllStats.ContainsKey(MergedLevels[k][0]))
                        {
                            if (MergedLevels[k].Count == 1)
                            {
                                Cells[j + r, k + 3].SetString(DoorWindowCodes[code].AllStats[MergedLevels[k][0]].ToString());
                                total += DoorWindowCodes[code].AllStats[MergedLevels[k][0]];
                            }
                            else
                            {
                                // Count on one level times the number of levels, shown for example
                                // as "3×4=12" and added to the total.
                                var levelCount = DoorWindowCodes[code].AllStats[MergedLevels[k][0]] * MergedLevels[k].Count;
                                Cells[j + r, k + 3].SetString(DoorWindowCodes[code].AllStats[MergedLevels[k][0]].ToString() + "×" + MergedLevels[k].Count.ToString() + "=" + levelCount.ToString());
                                total += levelCount;
                            }

                        }
                    }
                    Cells[j + r, MergedLevels.Count + 3].SetString(total.ToString());
                }
                r += kvp.Value.Count;
            }
            // Header merges: the first three columns and the remark span both header rows, "数量"
            // spans the quantity and total columns, and "图集选用" spans the three atlas columns.
            MergeCell(0, 0, 1, 0);
            MergeCell(0, 1, 1, 1);
            MergeCell(0, 2, 1, 2);
            MergeCell(0, 3, 0, 3 + MergedLevels.Count);
            MergeCell(0, 3 + MergedLevels.Count + 1, 0, 3 + MergedLevels.Count + 1 + 2);
            MergeCell(0, 3 + MergedLevels.Count + 1 + 3, 1, 3 + MergedLevels.Count + 1 + 3);
            r = 2;
            // Merges the type cell down over each type's consecutive rows; a type with a single
            // code merges just one cell.
            foreach (var kvp in statsByType)
            {
                MergeCell(r, 0, r + kvp.Value.Count - 1, 0);
                r += kvp.Value.Count;
            }
            SetColWidth(1, 30);
            SetColWidth(2, 50);
            // Widens quantity columns of merged groups to fit the longer "a×n=b" text.
            for (int i = 0; i < MergedLevels.Count; i++)
            {
                if (MergedLevels[i].Count > 1)
                    SetColWidth(3 + i, 40);
            }
        }
        /// <summary>
        /// Creates rows, columns and a rows by columns cell grid; every cell is registered in
        /// Cells, in its row and in its column, and rows extend downward in negative y below the
        /// title.
        /// </summary>
        public void CreateTable(string title, int rows, int columns, double rowHeight, double columnWidth, DoorWindowCodeCollection doorWindowCodes, LcDocument document)
        {
            // The title spans the full table width, is one row high and sits at the origin.
            Title.SetSize(columnWidth * columns, rowHeight);
            Title.SetString(title);
            Title.SetLocation(new Vector2());
            Title.SetTextHeight(500);
            var widthA = columns * columnWidth;
            var heightB = rows * rowHeight;
            var customStyle = document.ComponentCustomStyles;
            var list = doorWindowCodes.ToList();

            for (int i = 0; i < rows; i++)
            {
                LcTableRow row = null;
                row = new LcTableRow(rowHeight);
                // Row i sits one row height below row i-1, starting one row below the title.
                row.Location = new Vector2(0, -((i + 1) * rowHeight));
                row.Parent = this;
                row.Width = widthA;
                Rows.Add(row);
            }

            for (int i = 0; i < columns; i++)
            {
                var column = new LcTableColumn(columnWidth);
                column.Location = new Vector2((i + 1) * columnWidth, 0);
                column.Parent = this;
                column.Height = heightB;
                Columns.Add(column);
            }

            Cells = new LcTableCell[rows, columns];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    LcTableCell cell = new LcTableCell();
                    Cells[i, j] = cell;
                    Rows[i].Add(cell);
                    Columns[j].Add(cell);
                    cell.Parent = this;
                    cell.SetTextHeight(TableTextHeight);
                    // A cell sits at its column index times the width and minus its row index
                    // times the height, so cell [2,3] with width 20 and height 12 is at (60, -24).
                    cell.SetLocation(new Vector2(j * columnWidth, -i * rowHeight));
                }

            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // The building is stored by its id; Building must be non-null when saving. Each code is
            // stored as its JSON text.
            dict.Add(nameof(Building), Building.Id);
            dict.Add(nameof(DoorWindowCodes), DoorWindowCodes);
            dict.Add(nameof(MergedLevels), MergedLevels);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            var buildId = props.GetLong(nameof(Building));
            // Resolves the building among the document's buildings by id; an unknown id leaves
            // Building null, and the table is not regenerated here.
            Building = Document.Buildings.FirstOrDefault(b => b.Id == buildId);
            DoorWindowCodes = props.GetObjects<DoorWindowCodeCollection, DoorWindowCode>(nameof(DoorWindowCodes), (PropertyObject p) => System.Text.Json.JsonSerializer.Deserialize<DoorWindowCode>(p.ToString()));
            // Each level group is read back as a list of PropertyObject values turned into
            // strings.
            MergedLevels = props.GetList(nameof(MergedLevels), p => (p.Value as List<PropertyObject>).Select(n => n.ToString()).ToList());
        }


        /// <summary>
        /// Adds one row per code starting at index, each later code one position further, fills it
        /// the way GenerateDoorWindowData fills code rows, and appends the code to DoorWindowCodes
        /// so later lookups by code find it. The new type cells are not merged with any existing
        /// type group.
        /// </summary>
        public void InsertCode(int index, DoorWindowCodeCollection doorWindowCodes, bool isBefore)
        {
            var i = 0;
            foreach (var code in doorWindowCodes)
            {
                // The cast relies on CreateRow below producing LcDoorWindowTableRow instances.
                LcDoorWindowTableRow row = InsertRow(index + i, isBefore, false) as LcDoorWindowTableRow;
                row.Data = code;
                row.Cells[0].SetString(code.Type);
                row.Cells[1].SetString(code.Code);
                row.Cells[2].SetString(code.Size);
                var total = 0;
                for (int k = 0; k < MergedLevels.Count; k++)
                {
                    if (code.AllStats.ContainsKey(MergedLevels[k][0]))
                    {
                        if (MergedLevels[k].Count == 1)
                        {
                            row.Cells[k + 3].SetString(code.AllStats[MergedLevels[k][0]].ToString());
                            total += code.AllStats[MergedLevels[k][0]];
                        }
                        else
                        {
                            var levelCount = code.AllStats[MergedLevels[k][0]] * MergedLevels[k].Count;
                            row.Cells[k + 3].SetString(code.AllStats[MergedLevels[k][0]].ToString() + "×" + MergedLevels[k].Count.ToString() + "=" + levelCount.ToString());
                            total += levelCount;
                        }

                    }
                }
                row.Cells[MergedLevels.Count + 3].SetString(total.ToString());
                DoorWindowCodes.Add(code);
                i++;
            }
        }

        /// <summary>
        /// Rows the base class creates through this method are door and window rows, which carry a
        /// DoorWindowCode in Data.
        /// </summary>
        protected override LcTableRow CreateRow(double height)
        {
            return new LcDoorWindowTableRow(height);

        }

        /// <summary>
        /// 获取所有门窗
        /// </summary>
        public static List<LcElement> GetAllDoorWindowEles(List<LcElement> src, List<LcElement> result = null)
        {
            // result is one accumulator passed down the recursion; a caller can pass its own list
            // to append to.
            if (result == null)
            {
                result = new List<LcElement>();
            }

            foreach (LcElement ele in src)
            {
                // An element implementing IWindDoorDim is taken as is and not searched further.
                if (ele is IWindDoorDim)
                {
                    result.Add(ele);
                }
                else if (ele is LcContainerRef cRef)
                {
                    // Block references are searched through their block's elements, other
                    // container references through their container, and groups through their
                    // members, depth first.
                    if (cRef is LcBlockRef bRef)
                    {
                        GetAllDoorWindowEles(bRef.Block.Elements.ToList(), result);
                    }
                    else
                    {
                        GetAllDoorWindowEles(cRef.Container.Elements.ToList(), result);
                    }
                }
                else if (ele is LcGroup group)
                {
                    GetAllDoorWindowEles(group.Elements.ToList(), result);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取建筑分类统计
        /// </summary>
        public static DoorWindowCodeCollection GetAllDoorWindowStats(LcBuilding building, out Dictionary<string, Dictionary<string, int>> allStatsByLevel,
            out Dictionary<string, List<string>> allTypes,out List<string> allLevelNames)
        {
            // allStatsByLevel maps level name to code counts, allStats maps code to level counts,
            // allCodes keeps width, height and id of the first element seen with each code, and
            // allTypes lists the distinct codes of each type.
            DoorWindowCodeCollection result = new DoorWindowCodeCollection();
            allStatsByLevel = new Dictionary<string, Dictionary<string, int>>();
            allTypes = new Dictionary<string, List<string>>();
            allLevelNames = new List<string>();
            Dictionary<string, Dictionary<string, int>> allStats = new Dictionary<string, Dictionary<string, int>>();
            Dictionary<string, (double Width, double Height, long Id)> allCodes = new Dictionary<string, (double Width, double Height, long Id)>();
            foreach (var level in building.Levels)
            {
                var levelName = level.Name;
                // Names are recorded before any skip, so allLevelNames lists every level while
                // allStatsByLevel only gets levels that hold doors or windows.
                allLevelNames.Add(levelName);
                // A level with null or empty DrawingFrames is skipped here.
                if (level.DrawingFrames == null || level.DrawingFrames.Count == 0)
                {
                    continue;
                }
                var elems = level.DrawingFrames.SelectMany(d => d.Elements.Values).ToList();
                var doorWindows = GetAllDoorWindowEles(elems
                    , null);
                if (doorWindows.Count == 0)
                {
                    continue;
                }
                foreach (var item in doorWindows)
                {
                    // Every item is an IWindDoorDim, since GetAllDoorWindowEles only adds elements
                    // of that kind.
                    var doorWindow = item as IWindDoorDim;

                    var itemCode = doorWindow.Code;
                    // Later elements with the same code keep the first element's dimensions and
                    // id.
                    if (!allCodes.ContainsKey(itemCode))
                    {
                        allCodes[itemCode] = (doorWindow.InstanceWidth, doorWindow.InstanceHeight, doorWindow.InstanceId);
                    }

                    var doorWindowType = doorWindow.InstanceType;
                    if (!allTypes.ContainsKey(doorWindowType))
                    {
                        allTypes[doorWindowType] = new List<string>() { itemCode };
                    }
                    else if (!allTypes[doorWindowType].Contains(itemCode))
                    {
                        allTypes[doorWindowType].Add(itemCode);
                    }
                    // Both tallies count the same element, once keyed code then level and once
                    // level then code; two C1 on L1 give allStats[C1][L1] = 2 and
                    // allStatsByLevel[L1][C1] = 2.
                    if (allStats.ContainsKey(itemCode))
                    {
                        if (allStats[itemCode].ContainsKey(levelName))
                        {
                            allStats[itemCode][levelName]++;
                        }
                        else
                        {
                            allStats[itemCode].Add(levelName, 1);
                        }
                    }
                    else
                    {
                        allStats[itemCode] = new Dictionary<string, int>();
                        allStats[itemCode].Add(levelName, 1);
                    }
                    if (allStatsByLevel.ContainsKey(levelName))
                    {
                        if (allStatsByLevel[levelName].ContainsKey(itemCode))
                            allStatsByLevel[levelName][itemCode]++;
                        else
                            allStatsByLevel[levelName].Add(itemCode, 1);
                    }
                    else
                    {
                        allStatsByLevel[levelName] = new Dictionary<string, int>();
                        allStatsByLevel[levelName].Add(itemCode, 1);
                    }
                }
            }

            // ToList copies the entries so the dictionary can be reassigned while looping.
            foreach (var kvp in allTypes.ToList())
            {

                // Codes sort alphabetically, then stably by length, so C10, C2, C1 becomes C1, C2,
                // C10.
                allTypes[kvp.Key] = kvp.Value.Order().OrderBy(s => s.Length).ToList();
            }

            // Result order follows allTypes type by type, with codes in their sorted order.
            foreach (var kvp in allTypes)
            {
                foreach (var code in kvp.Value)
                {
                    // AllStats is the per-level count dictionary built above for this code.
                    DoorWindowCode data = new DoorWindowCode
                    {
                        Code= code,
                        Width = allCodes[code].Width,
                        Height = allCodes[code].Height,
                        CodeId=allCodes[code].Id,
                        Type = kvp.Key,
                        AllStats = allStats[code]
                    };
                    result.Add(data);
                }
            }
            return result;
        }


        /// <summary>
        /// 获取合并楼层
        /// </summary>
        /// <param name="allStatsByLevel"></param>
        /// <returns></returns>
        public static List<List<string>> GetMergedLevel(Dictionary<string, Dictionary<string, int>> allStatsByLevel)
        {
            // Appends a level to the last group when its counts equal those of that group's first
            // level, otherwise starts a new group; L1 {C1:2}, L2 {C1:2}, L3 {C1:1}, L4 {C1:2} give
            // [[L1,L2],[L3],[L4]], so only adjacent levels merge. Empty input gives an empty list.
            List<List<string>> result = new List<List<string>>();
            foreach (var kvp in allStatsByLevel)
            {
                if (result.Count == 0)
                {
                    result.Add(new List<string>() { kvp.Key });
                }
                else
                {
                    var last = result.Last().First();
                    if (CheckLevelMerged(allStatsByLevel[last], kvp.Value))
                    {
                        result.Last().Add(kvp.Key);
                    }
                    else
                    {
                        result.Add(new List<string>() { kvp.Key });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 检测两个楼层是否可以合并
        /// </summary>
        /// <param name="levelA"></param>
        /// <param name="levelB"></param>
        /// <returns></returns>
        public static bool CheckLevelMerged(Dictionary<string, int> levelA, Dictionary<string, int> levelB)
        {
            // True only when both hold exactly the same codes with the same counts; two empty
            // dictionaries count as equal.
            if (levelA.Count != levelB.Count) { return false; }
            foreach (var kvp in levelA)
            {
                if (!levelB.ContainsKey(kvp.Key)) { return false; }
                if (kvp.Value != levelB[kvp.Key]) { return false; }
            }
            return true;
        }
    }
}
