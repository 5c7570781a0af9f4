/*
 * Styles for recent-command hints. None is zero, so an unset style shows no hint.
 */
namespace SoldaTor.OperateWizard.State;

public enum RecentCommandHintStyle
{
    None,
    Background,
    Marker,
    BackgroundAndMarker
}
