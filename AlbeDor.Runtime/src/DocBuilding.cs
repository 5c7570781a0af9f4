/*
 * Keeps one building's identity, custom major names and a list of PmLevel records, and refreshes
 * that list from an LcBuilding. AddPmLevels pairs each incoming level with a stored one by Name,
 * overwriting the match or appending a new PmLevel, so calling it again updates levels instead of
 * duplicating them. DeleteBuilding drops all levels and raises the deletion flag rather than
 * removing the object itself.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class DocBuilding
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }

        public List<string> CustomMajors { get; set; }

        public List<PmLevel> Levels { get; set; }

        public bool IsDelete { get; set; }

        public DocBuilding(string guid, string name)
        {
            Guid = guid;
            Name = name;
            CustomMajors = new List<string>();
            Levels = new List<PmLevel>();
        }

        /// <summary>
        /// Stored levels whose names do not appear in lcBuilding stay as they are, and if two
        /// stored levels share a name only the first is refreshed. New levels are appended in the
        /// order lcBuilding lists them.
        /// </summary>
        public void AddPmLevels(LcBuilding lcBuilding)
        {
            foreach (LcLevel lcLevel in lcBuilding.Levels)
            {
                PmLevel pmLevel = Levels.FirstOrDefault(o=>o.Name== lcLevel.Name);
                if (pmLevel != null)
                {
                    pmLevel.SetValues(lcLevel);
                }
                else
                {
                    pmLevel = new PmLevel();
                    pmLevel.SetValues(lcLevel);
                    Levels.Add(pmLevel);
                }
            }
        }

        public void DeleteBuilding()
        {
            Levels.Clear();
            IsDelete = true;
        }

        public class PmLevel
        {
            public string Name { get; set; }
            public double Elevation { get; set; }
            public double S_Elevation { get; set; }
            public double Height { get; set; }
            public double S_Height { get; set; }

            public LcLevelType Type { get; set; }
            public int Index { get; set; }

            public PmLevel()
            {

            }

            /// <summary>
            /// Copies all seven values, taking Type from the source's LevelType; Name is copied
            /// too, which leaves a matched level's name unchanged.
            /// </summary>
            public void SetValues(LcLevel lcLevel)
            {
                Name = lcLevel.Name;
                Elevation = lcLevel.Elevation;
                S_Elevation = lcLevel.S_Elevation;
                Height = lcLevel.Height;
                S_Height = lcLevel.S_Height;
                Type = lcLevel.LevelType;
                Index = lcLevel.Index;
            }
        }
    }
}
