/*
 * Prints the kit's load message to the active drawing's editor when AutoCAD loads the assembly. If
 * no drawing is active during Initialize, it subscribes to DocumentBecameCurrent, announces on the
 * first event that finds an active document, and then unsubscribes. Terminate also unsubscribes if
 * that never happened.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Runtime;

/// <summary>独立 Netload 使用公开的 AutoCAD 加载流程。</summary>
public sealed class CadKitApplication : IExtensionApplication {
    /// <summary>
    /// True only while OnDocumentCurrent is subscribed, so StopWaiting removes the handler once and
    /// never removes one that was not added.
    /// </summary>
    bool _waitingForDocument;

    public void Initialize() {
        if (TryAnnounce()) return;
        _waitingForDocument = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent += OnDocumentCurrent;
    }

    public void Terminate() => StopWaiting();

    void OnDocumentCurrent(object sender, DocumentCollectionEventArgs args) {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is null) return;
        StopWaiting();
        TryAnnounce();
    }

    static bool TryAnnounce() {
        try {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null) return false;
            document.Editor.WriteMessage(CadKitBuildInfo.LoadedMessage);
        } catch (System.Exception exception) { System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit] load announcement failed: " + exception); }
        // A failed write is logged and still counts as announced, so Initialize does not subscribe
        // to retry it.
        return true;
    }
    void StopWaiting() {
        if (!_waitingForDocument) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent -= OnDocumentCurrent;
        _waitingForDocument = false;
    }
}
