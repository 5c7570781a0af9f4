namespace SoldaTor.Client.Views;

/// <summary>The button the user chose in the update prompt; None until one is chosen.</summary>
public enum UpdatePromptChoice
{
    None,
    UpdateNow,
    RemindLater,
    SkipVersion,
    Exit
}
