/*
 * Plain data record for one file in a library. It is linked to its library by libraryId and to a
 * folder by folderId, and carries store and logic ids, a hash, major and category labels, and
 * last-editor details.
 */
using System;

namespace AlbeDor.WebCore
{
    public class BuildLibraryFile
    {
        public string id { get; set; }
        public string libraryId { get; set; }
        public string ownerId { get; set; }
        public string ownerType { get; set; }
        public string majorCode { get; set; }
        public string majorName { get; set; }
        public string fileName { get; set; }
        public string sysStoreId { get; set; }
        public string sysLogicId { get; set; }
        public string hashCode { get; set; }
        public string categoryName { get; set; }
        public string subCategoryName { get; set; }
        public string folderId { get; set; }
        public string lastEditorId { get; set; }
        public string lastEditorName { get; set; }
        
        public DateTime lastEditorTime { get; set; }
        /// <summary>
        /// The deletion flag is kept as a string rather than a bool, as in BuildLibrary.
        /// </summary>
        public string isDel { get; set; }
    }
}
