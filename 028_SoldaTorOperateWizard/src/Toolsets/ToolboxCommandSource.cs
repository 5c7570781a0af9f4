namespace SoldaTor.OperateWizard.Toolsets;

public enum ToolboxCommandSource
{
    /// <summary>
    /// Records where a toolbox command comes from, so it can be dispatched the right way.
    /// </summary>
    AutoCadNative = 0,

    LightningCad = 1
}
