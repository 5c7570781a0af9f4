/*
 * Read-only host settings for the kit: file and folder paths, a frame layer name, and help and
 * feedback URLs.
 */
namespace SoldaTor.CAD.Kit
{
    public interface IKitAppConfig
    {
        string CmdsMenuCsvPath { get; }

        string IconsPath { get; }
        string TemplatePath { get; }

        string UserProfileFolder { get; }

        string ArrangeFrameLayerName { get; }

        string HelpDocViewerPath { get; }

        string HelpDocUrl { get; }

        string FeedbackUrl { get; }

        string FeedbackQueryUrl { get; }
    }
}
