/*
 * InitDoc receives a component definition and a symbol, and OnIni is the window's init event.
 */
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    public interface IComSymbolEditWin : IWindow
    {
        void InitDoc(LcComponentDefinition definition, LcComponentSymbol symbol);
        event Action OnIni;
    }
}
