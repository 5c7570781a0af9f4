namespace AlbeDor.Core
{
    /// <summary>
    /// 构件库索引行: one component file of a component library, as stored in the library's
    /// local index table (columns are these properties).
    /// </summary>
    public class Com_Category
    {
        /// <summary>Index key of the component (its definition Uuid, made unique per file).</summary>
        public string ComDefUUid { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>Full category key ("namespace.category").</summary>
        public string Category { get; set; }
        public string CategoryName { get; set; }
        public string SubCategoryName { get; set; }
        public string MajorName { get; set; }
        public string MajorCode { get; set; }
        public string FileName { get; set; }
        /// <summary>Path of the file relative to the library root.</summary>
        public string FilePath_Relative { get; set; }
        /// <summary>Path of the file under its major's folder ("major\file").</summary>
        public string LocalFilePath { get; set; }
        public string LibName { get; set; }
        /// <summary>Kind of library entry (system, optional, commonly used ...), as an int.</summary>
        public int Com_Cate_Type { get; set; }
        public string Thumbnail { get; set; }
        public string ThumbnailBase64 { get; set; }
        /// <summary>Hash of the file content, to compare with the server's copy.</summary>
        public string HashCode { get; set; }
    }
}
