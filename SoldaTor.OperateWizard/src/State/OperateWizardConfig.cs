namespace SoldaTor.OperateWizard.State;

/// <summary>
/// Built-in defaults of the wizard's group headers and layout tuning; they match the defaults of
/// OperateWizardAppearanceSettings.
/// </summary>
public static class OperateWizardConfig
{
    public static GroupBoxConfig DefaultGroupBoxConfig { get; } = new();

    public static LayoutTuning DefaultLayoutTuning { get; } = new();

    public sealed class GroupBoxConfig
    {
        public bool FollowThemeTitleColor { get; } = true;
    }

    public sealed class LayoutTuning
    {
        public int ClickBackgroundStrength { get; } = OperateWizardAppearanceSettings.DefaultClickBackgroundStrength;
    }
}
