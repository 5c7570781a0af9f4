/*
 * Right-click menu contract: tab items are cleared and added for a document, the menu is shown at
 * a point, and events report init, polyline explode and close.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AlbeDor.Runtime
{
    public interface IComMouseRightSelControl
    {
        event Action OnInit;

        event Action<List<Core.Elements.LcPolyLine>> PLExplode;
        void ShowByP(Point point);
        void ClearTabMenuItems();

        void AddTabMenuItems(TabItem itemName, DocumentRuntime docRt);

        event Action CloseControl;
    }
}
