/*
 * Keeps one lazily created SolutionManager that holds the open Projects and relates them to
 * documents. A document belongs to a project when its FilePath starts with the project's
 * RootFoderPath plus a backslash. Buildings are matched by Guid and levels by Name. GetLinkModel
 * loads each existing model file registered for a building into a LinkModel. ReadBuildingsFromJson
 * copies a project's DocBuildings and their levels into a document, and BuildingIsChange reports
 * whether the document differs from that record by comparing JSON text. Both of these read
 * ActiveSolution.Projects rather than the instance's own list, so Projects must be filled on the
 * shared instance.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class SolutionManager
    {
        private static SolutionManager activeSolution;

        /// <summary>
        /// Creates the shared instance on first read; later reads return the same object, so
        /// anything set through it, such as Projects, is seen by every caller.
        /// </summary>
        public static SolutionManager ActiveSolution
        {
            get
            {
                if (activeSolution == null)
                {
                    activeSolution = new SolutionManager();
                }
                return activeSolution;
            }
        }

        /// <summary>
        /// Starts as an empty SolutionObject with its own new Id.
        /// </summary>
        public SolutionObject SlnObject { get; set; } = new SolutionObject();
        public string SlnFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Every lookup below walks this list in order, so when two projects could match, the first
        /// one wins.
        /// </summary>
        public List<Project> Projects { get; set; } = new List<Project>();        
        
        /// <summary>
        /// 获取链接模型
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public LinkModel[] GetLinkModel(LcDocument doc, LcBuilding building)
        {
            // Collects a LinkModel for each existing model file of the building with the given
            // Guid, but only in a project whose folder holds doc and only when doc's own file is
            // listed among that building's models; otherwise the result is an empty array.
            List<LinkModel> list = new List<LinkModel>();
            foreach (var prj in Projects)
            {
                // The trailing backslash stops a sibling folder with a longer name from matching;
                // for example, root D:\Work\Tower does not claim D:\Work\Tower2\a.file.
                if (doc.FilePath.StartsWith(prj.RootFoderPath + @"\"))
                {
                    foreach (var bg in prj.Buildings)
                    {
                        if (bg.Guid == building.Guid)
                        {
                            string fileRelativePath = prj.GetRelativePathExt(doc.FilePath);
                            var curM = bg.Models.FirstOrDefault(o => o.Path == fileRelativePath);
                            // When doc is not listed in this building's models, break leaves the
                            // loop over this project's buildings, so the rest of the project is
                            // skipped and the search goes on with the next project.
                            if (curM == null) { break; }
                            foreach (var m in bg.Models)
                            {
                                var filePath = Path.Combine(prj.RootFoderPath, m.Path);
                                // A listed model whose file is missing is skipped and adds no
                                // entry.
                                if (File.Exists(filePath))
                                {
                                    // GetFullPath normalizes the combined path, so an entry such
                                    // as ..\b\m resolves before the exact, case-sensitive
                                    // comparison with doc.FilePath.
                                    var file = Path.GetFullPath(filePath);
                                    LinkModel lmodel = new LinkModel();
                                    // The caller's own document is reused instead of being loaded
                                    // a second time.
                                    if (file == doc.FilePath)
                                    {
                                        lmodel.Building = building;
                                        lmodel.Document = doc;
                                    }
                                    else
                                    {
                                        var mdocument = LoadManager.Load(file, false, true);
                                        // Building stays null when the loaded document has no
                                        // building with this Guid.
                                        lmodel.Building = mdocument.Buildings.FirstOrDefault(o => o.Guid == bg.Guid);
                                        lmodel.Document = mdocument;
                                    }
                                    // When the entry is doc itself, this also overwrites MajorName
                                    // on the caller's document.
                                    lmodel.Document.MajorName = m.Major;
                                    // Each link gets a newly constructed Transform3d as its
                                    // placement.
                                    lmodel.Location = new Transform3d();
                                    list.Add(lmodel);
                                }
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// 获取所有链接模型
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public LinkModel[] GetLinkModel(Project project)
        {
            // Unlike the overload above, this loads every existing model file of every building,
            // including a file that may already be open, and does no folder or document matching.
            // Missing files are skipped, and Building is null wherever the loaded document lacks
            // the Guid.
            List<LinkModel> list = new List<LinkModel>();
            foreach (var bg in project.Buildings)
            {
                foreach(var m in bg.Models) 
                {
                    var filePath = Path.Combine(project.RootFoderPath, m.Path);
                    if (File.Exists(filePath))
                    {
                        LinkModel lmodel = new LinkModel();
                        var mdocument = LoadManager.Load(filePath, false, true);
                        lmodel.Building = mdocument.Buildings.FirstOrDefault(o => o.Guid == bg.Guid);
                        mdocument.MajorName = m.Major;
                        lmodel.Document = mdocument;
                        lmodel.Location = new Transform3d();
                        list.Add(lmodel);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// 获取建筑归属工程
        /// </summary>
        /// <param name="building"></param>
        /// <returns></returns>
        public Project GetProject(LcBuilding building)
        {
            // Returns the first project in Projects order that lists a building with the same
            // Guid, or null when none does.
            foreach (var prj in Projects)
            {
                foreach (var bg in prj.Buildings)
                {
                    if (bg.Guid == building.Guid) { return prj; }
                }
            }
            return null;
        }

        public void AddLinkModel(Project project, LinkModel model)
        {
            // Appends a model entry, with its path made relative to the project, to every building
            // whose Guid matches. Nothing checks for an existing entry, so calling this twice
            // lists the same file twice; a Guid with no match adds nothing.
            foreach (var bg in project.Buildings)
            {
                if (bg.Guid == model.Building.Guid)
                {
                    bg.Models.Add(new PmBuilding.PmModel(model.Document.MajorName, project.GetRelativePathExt(model.Document.FilePath), ""));
                }
            }
        }

        public void ReadBuildingsFromJson(LcDocument lcDocument, Project curProject = null)
        {
            string folderPathExt = lcDocument.FilePath;
            // Finds the owning project on the shared instance by the folder-prefix rule. If
            // nothing matches, or the match differs from curProject by Id, the document is left
            // unchanged.
            var prj = ActiveSolution.Projects.FirstOrDefault(o => folderPathExt.StartsWith(o.RootFoderPath + @"\"));
            if (prj == null) { return; }
            if (curProject != null && prj.Id != curProject.Id) { return; }
            // The data come from prj.DocBuildings; JSON is used only below to compare levels. A
            // building marked IsDelete is skipped in both branches, so a deleted building already
            // in the document stays in place.
            foreach (var docBuilding in prj.DocBuildings)
            {
                var lcBuilding = lcDocument.Buildings.FirstOrDefault(o => o.Guid == docBuilding.Guid);
                if (lcBuilding == null)
                {
                    if (docBuilding.IsDelete) { continue; }
                    // A building missing from the document is created with the recorded Guid and
                    // name and receives every recorded level in its listed order.
                    var building = lcDocument.CreateObject<LcBuilding>();
                    building.Guid = docBuilding.Guid;
                    building.Name = docBuilding.Name;
                    lcDocument.Buildings.Add(building);
                    var levels = new LcLevelCollection();
                    foreach (var pmLevel in docBuilding.Levels)
                    {
                        var level = lcDocument.CreateObject<LcLevel>();
                        level.Name = pmLevel.Name;
                        level.Index = pmLevel.Index;
                        level.LevelType = pmLevel.Type;
                        level.Height = pmLevel.Height;
                        level.S_Height = pmLevel.S_Height;
                        level.Elevation = pmLevel.Elevation;
                        level.S_Elevation = pmLevel.S_Elevation;
                        levels.Add(level);
                    }
                    building.SetLevels(levels);
                }
                else
                {
                    if (docBuilding.IsDelete) { continue; }
                    // The name is always overwritten. Levels are merged by Name, and SetLevels
                    // runs only when something changed.
                    lcBuilding.Name = docBuilding.Name;
                    var levels = lcBuilding.Levels;
                    var newLevels = new LcLevelCollection();
                    bool isChange = false;
                    // The first pass keeps the document's level order: unmatched levels are kept
                    // as they are, and matched levels are updated in place.
                    foreach (var oldLclevel in levels)
                    {
                        // With duplicate names, FirstOrDefault maps each document level to the
                        // first recorded level of that name.
                        var pmLevel = docBuilding.Levels.FirstOrDefault(o => o.Name == oldLclevel.Name);
                        if (pmLevel == null)
                        {
                            newLevels.Add(oldLclevel);
                            continue;
                        }
                        // Once one difference is found, the JSON comparison is skipped for the
                        // remaining levels.
                        if (isChange == false)
                        {
                            // The current level is turned into a PmLevel so both sides serialize
                            // with the same shape; any differing serialized value counts as a
                            // change.
                            DocBuilding.PmLevel oldPmLevel = new DocBuilding.PmLevel();
                            oldPmLevel.SetValues(oldLclevel);
                            var json1 = JsonSerializer.Serialize(oldPmLevel);
                            var json2 = JsonSerializer.Serialize(pmLevel);
                            if (json1 != json2) { isChange = true; }
                        }
                        // These writes change the existing level objects even when isChange stays
                        // false.
                        oldLclevel.Name = pmLevel.Name;
                        oldLclevel.Index = pmLevel.Index;
                        oldLclevel.LevelType = pmLevel.Type;
                        oldLclevel.Height = pmLevel.Height;
                        oldLclevel.S_Height = pmLevel.S_Height;
                        oldLclevel.Elevation = pmLevel.Elevation;
                        oldLclevel.S_Elevation = pmLevel.S_Elevation;
                        newLevels.Add(oldLclevel);
                    }
                    // The second pass appends recorded levels that have no same-named level in the
                    // document, after all existing ones. For example, document [1F, 2F, X] and
                    // record [1F, 2F, 3F] give [1F, 2F, X, 3F] and force a change.
                    foreach (var pmLevel in docBuilding.Levels)
                    {
                        var level = levels.FirstOrDefault(o => o.Name == pmLevel.Name);
                        if (level == null)
                        {
                            level = lcDocument.CreateObject<LcLevel>();
                            level.Name = pmLevel.Name;
                            level.Index = pmLevel.Index;
                            level.LevelType = pmLevel.Type;
                            level.Height = pmLevel.Height;
                            level.S_Height = pmLevel.S_Height;
                            level.Elevation = pmLevel.Elevation;
                            level.S_Elevation = pmLevel.S_Elevation;
                            newLevels.Add(level);
                            isChange = true;
                        }
                    }
                    if(isChange) { lcBuilding.SetLevels(newLevels); }
                }
            }
        }

        /// <summary>
        /// 判断建筑和楼层是否发生了变化
        /// </summary>
        /// <param name="lcDocument"></param>
        /// <returns></returns>
        public bool BuildingIsChange(LcDocument lcDocument)
        {
            string folderPathExt = lcDocument.FilePath;
            // Uses the same folder-prefix lookup as ReadBuildingsFromJson but has no project
            // filter, so a document outside every project reports no change.
            var prj = ActiveSolution.Projects.FirstOrDefault(o => folderPathExt.StartsWith(o.RootFoderPath + @"\"));
            if (prj == null) { return false; }
            // Only recorded buildings are checked, so a building that exists only in the document
            // does not count as a change.
            foreach (var docBuilding in prj.DocBuildings)
            {
                var lcBuilding = lcDocument.Buildings.FirstOrDefault(o => o.Guid == docBuilding.Guid);
                if (lcBuilding == null)
                {
                    if (docBuilding.IsDelete) { continue; }
                    // A recorded, non-deleted building that is missing from the document counts as
                    // a change.
                    return true;
                }
                else
                {
                    if (!docBuilding.IsDelete)
                    {
                        // Builds a DocBuilding from the document's building and compares it with
                        // the record as JSON text, so any difference in the serialized form
                        // returns true at once.
                        DocBuilding tmpDocBuilding = new DocBuilding(lcBuilding.Guid, lcBuilding.Name);
                        tmpDocBuilding.AddPmLevels(lcBuilding);
                        var json1 = JsonSerializer.Serialize(tmpDocBuilding);
                        var json2 = JsonSerializer.Serialize(docBuilding);
                        if (json1 != json2) { return true; }
                    }
                }
            }
            return false;
        }

        public void RefuseOtherModelBuilding(Project solutionPrj, string curModeFilePath)
        {
            // A project without buildings returns at once.
            if (solutionPrj.Buildings.Count == 0)
            {
                return;
            }

            // Looks for the first building whose models list the current file, matched on the
            // project-relative path.
            string fileRelativePath = solutionPrj.GetRelativePathExt(curModeFilePath);
            PmBuilding bg = null;
            foreach (var bld in solutionPrj.Buildings)
            {
                var curM = bld.Models.FirstOrDefault(o => o.Path == fileRelativePath);
                if (curM != null) { bg = bld; break; }
            }

            if (bg != null)
            {
                foreach (var mod in bg.Models)
                {
                    // The current file itself is passed over.
                    if (fileRelativePath == mod.Path) { continue; }

                    var filePath = Path.Combine(solutionPrj.RootFoderPath, mod.Path);
                    if (File.Exists(filePath))
                    {
                        string fileFullPath = Path.GetFullPath(filePath);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Ties a loaded document to one of its buildings and a placement; GetLinkModel fills these.
    /// </summary>
    public class LinkModel
    {
        public LcDocument Document { get; set; }
        public LcBuilding Building { get; set; }
        public Transform3d Location { get; set; }
    }
}
