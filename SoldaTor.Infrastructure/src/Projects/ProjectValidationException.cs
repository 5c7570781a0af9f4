using System;
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.Projects;

/// <summary>A project, drawing or path that fails the project's rules; the messages are shown to the user.</summary>
public sealed class ProjectValidationException : Exception
{
    public ProjectValidationException(IEnumerable<string> errors)
        : base(string.Join(Environment.NewLine, errors))
    {
    }
}
