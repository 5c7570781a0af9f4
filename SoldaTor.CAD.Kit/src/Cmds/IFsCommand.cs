/*
 * Contract for a runnable command that exposes its command name.
 */
namespace SoldaTor.CAD.Kit.Cmds
{
    public interface IFsCommand
    {
        string CommandName { get; }

        void Run();
    }
}
