using System.IO;
using System.Text.Json;
using SoldaTor.CAD.Kit;

namespace SoldaTor.CAD.Main
{
    /// <summary>
    /// The paths and links the kit reads, from Config/KitAppConfig.json beside the plug-in; relative
    /// paths are taken from the plug-in folder, an empty profile folder is %AppData%\SoldaTor.
    /// </summary>
    public sealed class KitAppConfig : IKitAppConfig
    {
        public string CmdsMenuCsvPath { get; set; } = string.Empty;
        public string IconsPath { get; set; } = string.Empty;
        public string TemplatePath { get; set; } = string.Empty;
        public string UserProfileFolder { get; set; } = string.Empty;
        public string ArrangeFrameLayerName { get; set; } = string.Empty;
        public string HelpDocViewerPath { get; set; } = string.Empty;
        public string HelpDocUrl { get; set; } = string.Empty;
        public string FeedbackUrl { get; set; } = string.Empty;
        public string FeedbackQueryUrl { get; set; } = string.Empty;

        public static KitAppConfig Load(string path)
        {
            var config = File.Exists(path)
                ? JsonSerializer.Deserialize<KitAppConfig>(File.ReadAllText(path)) ?? new KitAppConfig()
                : new KitAppConfig();
            var folder = Path.GetDirectoryName(path) is { } configFolder ? Path.GetDirectoryName(configFolder) ?? string.Empty : string.Empty;
            config.CmdsMenuCsvPath = Rooted(folder, config.CmdsMenuCsvPath);
            config.IconsPath = Rooted(folder, config.IconsPath);
            config.TemplatePath = Rooted(folder, config.TemplatePath);
            config.HelpDocViewerPath = Rooted(folder, config.HelpDocViewerPath);
            if (string.IsNullOrWhiteSpace(config.UserProfileFolder))
                config.UserProfileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor");
            return config;
        }

        static string Rooted(string folder, string path) =>
            string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) ? path : Path.Combine(folder, path);
    }
}
