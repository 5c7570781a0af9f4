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
	// Token: 0x020005A8 RID: 1448
	public class Rec2dAction : Curve2dAction
	{
		// Token: 0x06010D55 RID: 68949 RVA: 0x00496382 File Offset: 0x00494582
		internal static void Initilize()
		{
			// Assigns ElementActions.Rec2d and registers it for the Rec2d type.
			ElementActions.Rec2d = new Rec2dAction();
			LcDocument.ElementActions.Add(BuiltinElementType.Rec2d, ElementActions.Rec2d);
		}

		// Token: 0x04010CEF RID: 68847
		private List<ControlGrip> grips = new List<ControlGrip>();

		// Token: 0x06010D56 RID: 68950 RVA: 0x000F7B6D File Offset: 0x000F5D6D
		public Rec2dAction()
		{
		}

		// Token: 0x06010D57 RID: 68951 RVA: 0x004D92C7 File Offset: 0x004D74C7
		public Rec2dAction(IDocumentEditor docEditor) : base(docEditor)
		{
			// Echoes "PLINE" as the command name when started with an editor.
			this.commandCtrl.WriteInfo("命令：PLINE");
		}

		// Token: 0x06010D58 RID: 68952 RVA: 0x004E48CC File Offset: 0x004E2ACC
		public override ControlGrip[] GetControlGrips(LcElement element)
		{
			// The grip list is rebuilt on each call and kept in a field, so it reflects only the
			// last element asked for.
			this.grips = new List<ControlGrip>();
			// Reads corner points from the element's curve; points[0] must exist, so a curve with
			// no points would throw here.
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
