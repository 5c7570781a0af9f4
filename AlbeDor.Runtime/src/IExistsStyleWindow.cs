/*
 * LoadInitParams takes the document, Confirm reports a long and two strings, and EditPlane
 * receives a shape with width and height.
 */
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    public interface IExistsStyleWindow:IWindow
    {
        event Action<long,string,string> Confirm;
        event Action Cancel;
        event Action OnIni;
        void LoadInitParams(DocumentRuntime docRt);
        void EditPlane(Shape2dProviderSource shape, bool isPlane, double width, double height, LcComponentDefinition definition);
    }
}
