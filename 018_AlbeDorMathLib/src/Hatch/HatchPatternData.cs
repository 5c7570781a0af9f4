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

		public static HatchPatternData[] AcadPat;

		public static HatchPatternData[] AcadIsoPat;

		public static HatchPatternData[] PreDefineWall;

		public static Dictionary<string, string> AcadPatMapping;
		public static Dictionary<string, string> AcadIsoPatMapping;
		public static Dictionary<string, string> PreDefineWallMapping;

		public HatchPatternData(string name, List<HatchPatternLine> lines, string desp = "", hatchReadType itp = hatchReadType.predefined)
		{
			PatternName = name;
			// Passing null here overrides the empty default description.
			PatternDescription = desp;
			// The list is stored by reference, not copied, so later changes by the caller show up
			// in this pattern. A null list replaces the empty default.
			PatternLines = lines;
			PatternInternalType = itp;
		}
	}
}
