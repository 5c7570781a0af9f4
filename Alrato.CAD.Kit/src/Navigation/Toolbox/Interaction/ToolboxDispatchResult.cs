namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction
{
    /// <summary>用户可读的分发结果。这样发生在调色板外的错误也能给出可理解的提示。</summary>
    internal sealed record ToolboxDispatchResult(bool Sent, string Message);
}
