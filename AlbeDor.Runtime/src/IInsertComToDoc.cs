/*
 * Window that raises GetDocs with a list of document runtimes.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IInsertComToDoc : IWindow
    {
        event Action<List<DocumentRuntime>> GetDocs;
    }
}
