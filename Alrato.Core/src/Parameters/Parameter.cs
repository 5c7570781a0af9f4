namespace Alrato.Core.Parameters
{
    /// <summary>
    /// Base of the state objects that a command's parameter builder fills prompt by prompt.
    /// </summary>
    public abstract class Parameter
    {
    }
}
