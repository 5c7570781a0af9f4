namespace SoldaTor.CAD.Common.Diagnostics
{
    /// <summary>
    /// A business stop whose message is meant for the user as it stands (no stack trace shown).
    /// </summary>
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message)
        {
        }

        public UserFriendlyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
