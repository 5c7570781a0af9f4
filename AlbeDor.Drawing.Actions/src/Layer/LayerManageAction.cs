/*
 * Opens the layer manager window and turns every layer back on. ExecCreate keeps one window in the
 * static LayerManage and creates it again only when it is missing or disposed, then brings it
 * forward or shows it. OpenAllLayers clears IsOff on the document's own layers and on each xref
 * layer collection. It then reloads that same window, if it is still alive, so its list matches
 * the new state.
 */
using AlbeDor.Runtime;
using AlbeDor.Core;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions.Layer
{
    public class LayerManageAction : ViewPortRtAction
    {
        /// <summary>
        /// Shared by all instances, so every editor reuses the window built by the first ExecCreate
        /// until that window is disposed.
        /// </summary>
        public static ILayerManageWindow LayerManage;
        public LayerManageAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }
        public void ExecCreate(string[] args)
        {
            StartExcute(nameof(ExecCreate));

            this.docRt.Action.ClearSelects();

            if (LayerManage == null || LayerManage.IsDisposed)
            {
                LayerManage = (ILayerManageWindow)AppRuntime.UISystem.CreateWindow("LayerManageWindow", new object[] { docEditor });
            }
            if (LayerManage.Visible)
            {
                AppRuntime.UISystem.ActiveWindow(LayerManage);
            }
            else
            {
                AppRuntime.UISystem.ShowWindow(LayerManage);
            }

            EndExcute();
        }
        public void OpenAllLayers(string[] args)
        {
            //全部打开
            List<LayerCollection> layerCollections = new List<LayerCollection>();
            layerCollections.Add(this.docEditor.DocRt.Document.Layers);
            foreach (KeyValuePair<string, LayerCollection> kv in docEditor.DocRt.Document.XrefLayers)
            {
                layerCollections.Add(kv.Value);
            }
            foreach (var newLayerCollection in layerCollections)
            {
                foreach (var item in newLayerCollection)
                {
                    item.IsOff = false;
                }
            }
            // Skipped when the window was never created or has been disposed, so ReloadLayers is
            // only called on a live window.
            if (LayerManage != null && !LayerManage.IsDisposed)
            {
                LayerManage.ReloadLayers(docEditor);
            }
        }



    }
}
