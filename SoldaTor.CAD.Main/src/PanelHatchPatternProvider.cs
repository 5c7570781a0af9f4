using System.IO;
using System.Text.Json;
using SoldaTor.CAD.AecEntity.Panel.Business;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Common.Utils;

namespace SoldaTor.CAD.Main
{
    /// <summary>The hatch patterns panels may use, from Config/PanelHatchPatterns.json; none when the file is missing.</summary>
    public sealed class PanelHatchPatternProvider : IPanelHatchPatternProvider
    {
        private readonly string _path;

        public PanelHatchPatternProvider(string path)
        {
            _path = path;
        }

        public IEnumerable<PatternNameWithScaleConfig> Read() =>
            File.Exists(_path)
                ? JsonSerializer.Deserialize<List<PatternNameWithScaleConfig>>(File.ReadAllText(_path)) ?? new List<PatternNameWithScaleConfig>()
                : new List<PatternNameWithScaleConfig>();
    }

    /// <summary>No experimental features are switched on in this build.</summary>
    public sealed class ExperimentalFeature : IExperimentalFeature
    {
    }
}
