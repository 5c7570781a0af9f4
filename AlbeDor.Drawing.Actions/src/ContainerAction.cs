/*
 * Viewport action that holds container command state: a cancellation source, finish flag, name,
 * base point, selection, and current reference element or editing object. It also supplies a
 * prompt writer and a fluent viewport setter.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.Threading;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions.Action;

#nullable enable

namespace AlbeDor.Drawing.Actions
{
    public class ContainerAction : ViewPortRtAction
    {
        protected CancellationTokenSource? cts;
        protected bool isFinish;
        protected string? containerName;
        protected Vector2 basePoint;
        protected List<LcElement>? selectedElements;
        private LcElement? curRefEle = null;
        private RefEditingObject? curRefEditingObject = null;

        private char[] specialCharacter = new char[] {'\\','<','>','/','?',':', ';', '*', '|', ',', '=', '`', '"'};




        public ContainerAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public void Prompt(string prompt)
        {
            commandCtrl.WriteInfo(prompt);
        }

        /// <summary>
        /// Returns this so the viewport can be set in the same expression that creates the action.
        /// </summary>
        public ContainerAction SetViewport(ViewportRuntime vportRt)
        {
            this.vportRt = vportRt;
            return this;
        }
    }
}
