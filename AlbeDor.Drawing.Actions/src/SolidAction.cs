/*
 * Registers the action for solid elements and draws a solid by taking its boundary curves and
 * stroking them with the element's draw pen under the given matrix. The static table holds one
 * creation method with four prompt steps.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
	public class SolidAction : ElementAction
	{
		/// <summary>
		/// Filled once by the static constructor with one method of four steps; nothing in this
		/// class reads it.
		/// </summary>
		private static readonly LcCreateMethod[] CreateMethods;

		static SolidAction()
		{
			LcCreateMethod[] methods = new LcCreateMethod[1];
			LcCreateMethod lcCreateMethod = new LcCreateMethod();
			lcCreateMethod.Name = "创建逐点标注";
			lcCreateMethod.Description = "创建逐点标注";
			lcCreateMethod.Steps = new LcCreateStep[]
				{
					new LcCreateStep
					{
						Name = "Step0",
						Options = "指定逐点标注起点或 <选择对象>:"
					},
					new LcCreateStep
					{
						Name = "Step1",
						Options = "指定第二个点:"
					},
					new LcCreateStep
					{
						Name = "Step2",
						Options = "请点取尺寸线位置或「更正尺寸线方向(D)]:"
					},
					new LcCreateStep
					{
						Name = "Step3",
						Options = "请输入其他标注点或[撤消上一标注点(U)]:"
					}
				};
			methods[0] = lcCreateMethod;
			SolidAction.CreateMethods = methods;
		}

		public SolidAction()
		{
		}

		public SolidAction(IDocumentEditor docEditor) : base(docEditor)
		{
		}

		/// <summary>
		/// Registers a prototype instance as the action for the Solid element type.
		/// </summary>
		internal static void Initilize()
		{
			ElementActions.Solid = new SolidAction();
			LcDocument.ElementActions.Add(BuiltinElementType.Solid, ElementActions.Solid);
		}

		public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
		{
			LcSolid solid = element as LcSolid;
			// Gets the element's pen with the second argument false, then draws every curve from
			// GetCurves in a single DrawCurves call.
			LcPaint pen = base.GetDrawPen(solid, false);
			Curve2d[] curves = solid.GetCurves();
			canvas.DrawCurves(pen, curves, matrix);
		}
	}
}
