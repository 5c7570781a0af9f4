/*
 * Plain data record for a library entry: identifiers, owner, last editor and edit time; isDel is
 * kept as a string, not a bool.
 */
using System;

namespace AlbeDor.WebCore
{
    public class BuildLibrary
    {
        public string id { get; set; }

        public string name { get; set; }

        public string ownerId { get; set; }

        public string ownerType { get; set; }

        public string lastEditorId { get; set; }

        public string lastEditorName { get; set; }

        public DateTime lastEditorTime { get; set; }

        public string isDel { get; set; }
    }
}
