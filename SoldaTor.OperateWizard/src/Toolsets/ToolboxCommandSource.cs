namespace SoldaTor.OperateWizard.Toolsets;

public enum ToolboxCommandSource
{
    /// <summary>
    /// Records where a toolbox command comes from, so it can be dispatched the right way.
    /// </summary>
    AutoCadNative = 0,

    LightningCad = 1,

    /// <summary>A command defined by a registered local .lsp file.</summary>
    LocalLisp = 2
}
