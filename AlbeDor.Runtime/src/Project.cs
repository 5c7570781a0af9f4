/*
 * Holds a project's descriptive fields, buildings, major folder map and doc buildings, and
 * resolves paths against the project's root folder. The constructor gives each new instance a
 * fresh GUID string as Id and empty collections. ConfigFilePath is computed from RootFoderPath and
 * PrjName and marked JsonIgnore, so System.Text.Json neither writes nor reads it and it always
 * follows those two properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace AlbeDor.Runtime
{
    public class Project
    {
        public string Id { get; set; }

        public string PrjName { get; set; }
        public string PrjNo { get; set; }

        public string PrjType { get; set; }

        public double PrjArea { get; set; }

        //地址
        public string PrjAddress { get; set; }
        public string PrjProvinceCode { get; set; }
        public string PrjProvinceName { get; set; }
        public string PrjCityCode { get; set; }
        public string PrjCityName { get; set; }
        public string PrjDistrictCode { get; set; }
        public string PrjDistrictName { get; set; }
        public string PrjCoverImage { get; set; }
        public string PrjOwner { get; set; }
        public string PrjEmployer { get; set; }
        public string Tel { get; set; }
        public string PrjContractor { get; set; }
        public string PrjDescription { get; set; }

        public List<PmBuilding> Buildings { get; set; }
        public Dictionary<string, string> MajorFolders { get; set; }

        public string RootFoderPath { get; set; }

        public List<DocBuilding> DocBuildings { get; set; }

        /// <summary>
        /// For root C:\Work and PrjName Tower this gives C:\Work\Tower.lcprj; Path.Combine throws
        /// if RootFoderPath is null.
        /// </summary>
        [JsonIgnore]
        public string ConfigFilePath => Path.Combine(RootFoderPath, PrjName + ".lcprj");

        public bool IsCloudSolution { get; set; }
        public ModelParameterMeasures.ProjectModelParameterMeasureConfig ModelParameterMeasures { get; set; } = new ModelParameterMeasures.ProjectModelParameterMeasureConfig();

        public Project(string prjName, string rootFoderPath)
        {
            PrjName = prjName;
            RootFoderPath = rootFoderPath;
            Id = Guid.NewGuid().ToString();
            Buildings = new List<PmBuilding>();
            MajorFolders = new Dictionary<string, string>();
            DocBuildings = new List<DocBuilding>();
            ModelParameterMeasures = new ModelParameterMeasures.ProjectModelParameterMeasureConfig();
        }

        /// <summary>
        /// Makes the path relative to RootFoderPath and prefixes .\ unless the result already
        /// begins with a dot: Models\a.rvt becomes .\Models\a.rvt, while ..\Shared\b.rvt is
        /// returned as is, and so is a name such as .cache\c.
        /// </summary>
        public string GetRelativePathExt(string path)
        {
            string p =AlbeDor.Compatibility.FrameworkCompatibility.GetRelativePath(RootFoderPath, path);
            if (!p.StartsWith("."))
            {
                p = ".\\" + p;
            }
            return p;
        }
    }
}
