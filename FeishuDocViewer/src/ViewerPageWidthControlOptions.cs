using System.IO;

namespace FeishuDocViewer
{
    /// <summary>
    /// The profile's "pageWidthControl" section. When it is left out, the viewer sets the full
    /// width on profile documents.
    /// </summary>
    internal sealed class ViewerPageWidthControlOptions
    {
        public bool Enabled { get; set; } = true;

        public string DefaultMode { get; set; }

        public ViewerPageWidthMode GetDefaultMode()
        {
            ViewerPageWidthMode mode;
            return ViewerPageWidthModes.TryParse(DefaultMode, out mode) ? mode : ViewerPageWidthMode.Full;
        }

        /// <summary>
        /// Returns a new instance with defaultMode written as its config value ("full" when
        /// blank); an unknown mode raises InvalidDataException like the profile's other fields.
        /// </summary>
        public static ViewerPageWidthControlOptions Normalize(ViewerPageWidthControlOptions options)
        {
            if (options == null)
            {
                return new ViewerPageWidthControlOptions
                {
                    DefaultMode = ViewerPageWidthModes.ToConfigValue(ViewerPageWidthMode.Full)
                };
            }

            ViewerPageWidthMode mode = ViewerPageWidthMode.Full;
            if (!string.IsNullOrWhiteSpace(options.DefaultMode) &&
                !ViewerPageWidthModes.TryParse(options.DefaultMode, out mode))
            {
                throw new InvalidDataException("Viewer profile 的 pageWidthControl.defaultMode 只能是 default、wide 或 full。");
            }
            return new ViewerPageWidthControlOptions
            {
                Enabled = options.Enabled,
                DefaultMode = ViewerPageWidthModes.ToConfigValue(mode)
            };
        }
    }
}
