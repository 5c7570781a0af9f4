/*
 * Exposes a current flag, an integer command state, an activation hook and a string command queue.
 */
namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction;

internal interface IToolboxCommandTarget
{
    public bool IsCurrent { get; }

    public int CommandActive { get; }

    public void PrepareDrawingActivation();

    public void Queue(string command);
}
