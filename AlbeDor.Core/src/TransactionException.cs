using System;

namespace AlbeDor.Core
{
    /// <summary>A transaction could not be committed.</summary>
    public class TransactionException : Exception
    {
        public TransactionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
