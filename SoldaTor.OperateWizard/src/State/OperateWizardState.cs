namespace SoldaTor.OperateWizard.State;

/// <summary>
/// Fixed values of the wizard's state that no setting changes.
/// </summary>
public static class OperateWizardState
{
    /// <summary>The name offered for a new floating toolbar layout profile.</summary>
    public const string DefaultGroupToolbarLayoutProfileName = "我的布局";
}
