/*
 * Exception thrown by UpdateContractValidator when a rule fails, carrying a message and an
 * optional inner exception.
 */
using System;

namespace SoldaTor.UpdateHost.Infrastructure;

internal sealed class UpdateValidationException : Exception
{
    public UpdateValidationException(string message) : base(message) { }

    public UpdateValidationException(string message, Exception innerException) : base(message, innerException) { }
}
