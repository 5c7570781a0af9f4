/*
 * Describes a building by guid, name and optional flag, together with its models: each PmModel
 * ties a major to a file path and carries its own flag. Both flags default to an empty string, and
 * the constructor starts the model and custom major lists empty so callers can add to them at
 * once.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class PmBuilding
    {
        public string Guid { get; set; }
        public string Name { get; set; }

        public string Flag { get; set; }

        public List<PmModel> Models { get; set; }

        public List<string> CustomMajors { get; set; }

        public bool IsDelete { get; set; }

        public PmBuilding(string guid, string name, string flag = "")
        {
            Guid = guid;
            Name = name;
            Flag=flag;
            Models = new List<PmModel>();
            CustomMajors = new List<string>();
        }

        public class PmModel
        {
            public string Major { get; set; }
            public string Path { get; set; }
            public string Flag { get; set; }

            public PmModel(string major,string path, string flag="")
            {
                Major = major;
                Path = path;
                Flag = flag;
            }
        }
    }
}
