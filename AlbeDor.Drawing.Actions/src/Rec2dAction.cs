/*
 * Registers the action for Rec2d elements and supplies four corner-named control grips, each
 * placed at the first point returned by the element's curve.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
namespace AlbeDor.Drawing.Actions
{
	public class Rec2dAction : Curve2dAction
	{
		/// <summary>
		/// Registers a prototype instance as the action for the Rec2d element type.
		/// </summary>
		internal static void Initilize()
		{
			// Assigns ElementActions.Rec2d and registers it for the Rec2d type.
			ElementActions.Rec2d = new Rec2dAction();
			LcDocument.ElementActions.Add(BuiltinElementType.Rec2d, ElementActions.Rec2d);
		}

		/// <summary>
		/// Rebuilt on every call to GetControlGrips, so it only holds the grips from the most
		/// recent call.
		/// </summary>
		private List<ControlGrip> grips = new List<ControlGrip>();

		public Rec2dAction()
		{
		}

		public Rec2dAction(IDocumentEditor docEditor) : base(docEditor)
		{
			this.commandCtrl.WriteInfo("命令：PLINE");
		}

		public override ControlGrip[] GetControlGrips(LcElement element)
		{
			this.grips = new List<ControlGrip>();
			// Assumes the element is an LcRec2d whose curve yields at least one point.
			Vector2[] points = (element as LcRec2d).Curve.GetPoints();
			ControlGrip botLeftGrip = new ControlGrip
			{
				Element = element,
				Name = "botLeft",
				Position = points[0]
			};
			this.grips.Add(botLeftGrip);
			ControlGrip botRightGrip = new ControlGrip
			{
				Element = element,
				Name = "botRight",
				Position = points[0]
			};
			this.grips.Add(botRightGrip);
			ControlGrip topleftGrip = new ControlGrip
			{
				Element = element,
				Name = "topleft",
				Position = points[0]
			};
			this.grips.Add(topleftGrip);
			ControlGrip toprightGrip = new ControlGrip
			{
				Element = element,
				Name = "topRight",
				Position = points[0]
			};
			this.grips.Add(toprightGrip);
			return this.grips.ToArray();
		}
	}
}
