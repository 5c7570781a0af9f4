/*
 * Shows the preferences window. ExecCreate names the action Options, starts it, creates
 * PreferencesWindow with this action as its context, shows it and calls EndAction once ShowDialog
 * returns. The constructor caches the document for the window's use.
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
    public class OptionsAction : ViewPortRtAction
    {
        public LcDocument lcDocument;


        public OptionsAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            currExcuteName = "Options";
            StartAction();
            var options = AppRuntime.UISystem.CreateWindow("PreferencesWindow", this) as IPreferencesWindow;
            AppRuntime.UISystem.ShowDialog(options);
            EndAction();
        }
    }
}
