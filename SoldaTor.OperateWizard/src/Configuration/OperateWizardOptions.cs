namespace SoldaTor.OperateWizard.Configuration;

/// <summary>
/// Every string property starts non-null: paths empty, prefix "SoldaTor".
/// </summary>
public sealed class OperateWizardOptions
{
    public string CmdsMenuCsvPath { get; set; } = string.Empty;

    public string LayoutJsonPath { get; set; } = string.Empty;

    public string IconsPath { get; set; } = string.Empty;

    public bool IncludeDebugCommands { get; set; }

    public string CommandPrefix { get; set; } = "SoldaTor";
}
