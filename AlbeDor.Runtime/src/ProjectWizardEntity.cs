/*
 * Holds project wizard settings as plain properties; the lists, OpenMainMajor and ShowMajorNames
 * start empty rather than null, while ProjectFolder starts null and both flags start false.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class ProjectWizardEntity
    {
        public string ProjectFolder { get; set; }

        public List<String> MajorFolders { get; set; } = new List<String>();
        public List<String> SubEntryFolders { get; set; } = new List<String>();
        public string OpenMainMajor { get; set; } = string.Empty;
        public string[] ShowMajorNames { get; set; } = Array.Empty<string>();

        public bool IsNew { get; set; }
        public bool ShowModel3D { get; set; }
    }
}
