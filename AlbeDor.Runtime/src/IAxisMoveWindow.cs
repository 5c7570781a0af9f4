/*
 * Init takes a value, ShowByP shows the window at a point over a 3D editor control, and KeyUp
 * reports strings.
 */
using System;
using System.Drawing;

namespace AlbeDor.Runtime
{
    public interface IAxisMoveWindow
    {
        void Init(object value);
        void ShowByP(IDocument3dEditorControl dEditorControl, Point point);
        event Action<string> KeyUp;
        void CloseWindow();
    }
}
