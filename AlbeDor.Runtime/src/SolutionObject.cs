/*
 * Defines the serializable solution tree: a SolutionObject with root project nodes and groups, the
 * project, folder and file nodes, and records of excluded files. Ids are new GUID strings made in
 * constructors. JsonIgnore keeps a project node's Major, SubFolders and SubFiles out of its JSON,
 * while folder nodes keep their children and Major.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.Runtime
{
    public class SolutionObject
    {
        /// <summary>
        /// Id has no setter, so only the constructor sets it. System.Text.Json, using the
        /// parameterless constructor, does not restore it from JSON, so each loaded object gets a
        /// fresh GUID.
        /// </summary>
        public string Id { get; }
        public List<PmPrjNode> RootNodes { get; set; } = new List<PmPrjNode>();
        public List<PmGroup> Groups { get; set; } = new List<PmGroup>();

        public SolutionObject()
        {
            Id = System.Guid.NewGuid().ToString();
        }
    }

    public class PmGroup
    {
        /// <summary>
        /// Because Id is settable, a stored value can replace the one the constructor made.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }

        public PmGroup(string name)
        {
            Id = System.Guid.NewGuid().ToString();
            Name = name;
        }
    }

    public class PmPrjNode : IFolder
    {
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 项目文件夹
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// 是否默认打开主模型
        /// </summary>
        [JsonIgnore] 
        public string Major { get; set; }

        /// <summary>
        /// A plain string; nothing here checks it against the entries in SolutionObject.Groups.
        /// </summary>
        public string GroupId { get; set; }
      
        /// <summary>
        /// 子文件夹
        /// </summary>
        [JsonIgnore]
        public List<PmFolderNode> SubFolders { get; set; } = new List<PmFolderNode>();
        /// <summary>
        /// 子文件
        /// </summary>
        [JsonIgnore]
        public List<PmFileNode> SubFiles { get; set; } = new List<PmFileNode>();

        /// <summary>
        /// Leaves Id, GroupId and Major null, while both child lists start empty.
        /// </summary>
        public PmPrjNode(string name, string folderPath)
        {
            Name = name;
            FolderPath = folderPath;
        }
    }

    public class PmFolderNode : IFolder
    {
        public string Name { get; set; }
        /// <summary>
        /// 文件夹相对路径
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// 是否默认打开主模型
        /// </summary>
        public string Major { get; set; }
        /// <summary>
        /// 子文件夹
        /// </summary>
        public List<PmFolderNode> SubFolders { get; }
        /// <summary>
        /// 子文件
        /// </summary>
        public List<PmFileNode> SubFiles { get; }

        /// <summary>
        /// Both child lists are created here and have no setter, so they are never null and can
        /// only be changed in place.
        /// </summary>
        public PmFolderNode(string name, string folderPath)
        {
            Name = name;
            FolderPath = folderPath;
            SubFolders = new List<PmFolderNode>();
            SubFiles = new List<PmFileNode>();
        }
    }

    public class PmFileNode
    {
        public string Name { get; set; }
        /// <summary>
        /// 文件相对路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Stores the name and path exactly as given, with no checks.
        /// </summary>
        public PmFileNode(string name, string filePath)
        {
            Name = name;
            FilePath = filePath;
        }
    }

    public class ExcludedFile
    {
        /// <summary>
        /// 项目Guid唯一标识
        /// </summary>
        public string LcslnGuid { get; set; } = string.Empty;
        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// 文件类型
        /// </summary>
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// 主专业
        /// </summary>
        public string Major { get; set; } = string.Empty;

        /// <summary>
        /// Major is not a parameter here, so it keeps its empty-string default.
        /// </summary>
        public ExcludedFile(string guid, string fileName, string path, string type)
        {
            LcslnGuid = guid;
            FileName = fileName;
            Path = path;
            Type = type;
        }
        /// <summary>
        /// Only Path is set; every other string property keeps its empty-string default rather than
        /// null.
        /// </summary>
        public ExcludedFile(string path)
        {
            Path = path;
        }
    }
}
