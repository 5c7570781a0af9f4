/*
 * Exception that carries an AutoCAD editor PromptStatus with an optional message; the status
 * cannot change after construction.
 */
#nullable enable

using System;
using Autodesk.AutoCAD.EditorInput;

namespace SoldaTor.CAD.Kit.Diagnostics;

[Serializable]
public class PromptException : Exception
{
    public PromptException(PromptStatus status, string message = null) : base(message)
    {
        Status = status;
    }

    public PromptStatus Status { get; }
}
