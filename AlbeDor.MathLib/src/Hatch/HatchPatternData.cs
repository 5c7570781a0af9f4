/*
 * Holds one hatch pattern as a name, a description, a list of pattern lines and a read type, next
 * to static pattern tables and string mappings shared by every instance. The constructor sets all
 * four instance fields at once.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.MathLib.Hatch
{
	public partial class HatchPatternData
	{
		public string PatternName;

		public string PatternDescription = string.Empty;
		
		public List<HatchPatternLine> PatternLines = new List<HatchPatternLine>();

		public HatchPatternData.hatchReadType PatternInternalType;

		// The predefined pattern tables ship empty: no file of the tree holds their patterns.
		public static HatchPatternData[] AcadPat = new HatchPatternData[0];

		public static HatchPatternData[] AcadIsoPat = new HatchPatternData[0];

		public static HatchPatternData[] PreDefineWall = new HatchPatternData[0];

		/// <summary>
		/// Starts empty and is static, so a lookup finds nothing until entries are added.
		/// </summary>
		public static Dictionary<string, string> AcadPatMapping = new Dictionary<string, string>();
		public static Dictionary<string, string> AcadIsoPatMapping = new Dictionary<string, string>();
		public static Dictionary<string, string> PreDefineWallMapping = new Dictionary<string, string>();

		/// <summary>
		/// Keeps the caller's list itself, not a copy, so later edits to that list show here. A
		/// null list replaces the empty default.
		/// </summary>
		public HatchPatternData(string name, List<HatchPatternLine> lines, string desp = "", hatchReadType itp = hatchReadType.predefined)
		{
			PatternName = name;
			PatternDescription = desp;
			PatternLines = lines;
			PatternInternalType = itp;
		}
	}
}
