/*
 * Opens the material dialog. The constructor caches the document and the active viewport, reading
 * the viewport through a cast of the editor to DrawingEditRuntime. ExecCreate names the action
 * MaterialForm, creates that window with this action as its context, shows it and calls EndAction
 * once ShowDialog returns.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using netDxf.Units;
using System;

namespace AlbeDor.Drawing.Actions.Action
{
    public class MeshPhysicalMaterialAction : ViewPortRtAction
    {
        public LcDocument lcDocument;
        public ViewportRuntime vportRt;

        public MeshPhysicalMaterialAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
        }

        public async void ExecCreate(string[] args)
        {
            currExcuteName = "MaterialForm";
            StartAction();
            // The window is created by the name "MaterialForm" and cast to IMaterialForm; a window
            // of any other type gives null.
            var material = AppRuntime.UISystem.CreateWindow("MaterialForm", this) as IMaterialForm;
            AppRuntime.UISystem.ShowDialog(material);
            EndAction();
        }
    }
}
