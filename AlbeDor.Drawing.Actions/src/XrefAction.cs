/*
 * Declares an internal container action that is built around a document editor, which it passes to
 * the base ContainerAction.
 */
using AlbeDor.Core;
using Flee.PublicTypes;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using netDxf;

namespace AlbeDor.Drawing.Actions
{
    internal class XrefAction : ContainerAction
    {
		public XrefAction(IDocumentEditor docEditor) : base(docEditor)
		{
		}

		public async void ExecCreate(string[] args)
		{
		}
	}
}
