/*
 * Handler signature that receives the sender and the command execution event arguments.
 */
namespace AlbeDor.Runtime
{
    public delegate void CommandExecuteEventHandler(object sender, CommandExecuteEventArgs commandExecuteEventArgs);
}
