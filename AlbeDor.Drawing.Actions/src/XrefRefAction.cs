/*
 * Draws, creates and edits external-reference elements, which show either a bitmap or another
 * file's elements inside the current drawing. Draw composes the caller's matrix with the element
 * matrix and tracks nesting on RefStack to stop cyclic and nested-overlay references. ExecCreate
 * attaches a file chosen in the insert form and places a new reference. SetDragGrip records drag
 * state in private fields that DrawDragGrip reads to preview a base-point move, and commits the
 * move when the drag ends.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
	class XrefRefAction : ContainerRefAction
	{
		public XrefRefAction(IDocumentEditor docEditor) : base(docEditor)
		{

		}
		/// <summary>
		/// Parameterless instance used only as the shared registered action built in Initilize.
		/// </summary>
		XrefRefAction() { }
		internal static void Initilize()
		{
			ElementActions.XrefRef = new XrefRefAction();
			LcDocument.ElementActions.Add(BuiltinElementType.XrefRef, ElementActions.XrefRef);
		}

		public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
		{
			// Non-reference elements and references whose Xref is not Resolved draw nothing.
			if (!(element is LcXrefRef xrefRef))
				return;
			if (xrefRef.Xref.xrefStatus != XrefStatus.Resolved)
				return;

			if (xrefRef.Xref.xrefType == XrefType.BitMap)
			{
				Matrix3 m = matrix * xrefRef.Matrix;
				//图片暂时只克隆一份属性
				LcPaint pen = GetDrawPen(element, false);
				canvas.DrawBitMap(pen, xrefRef.Xref.xrefBitMap, m);
			}
			else if (xrefRef.Xref.xrefType == XrefType.MainFile || xrefRef.Xref.xrefType == XrefType.DwgFile)
			{
				// If this Xref's container is already being drawn further up the stack, drawing
				// stops, so a file that references itself through a chain does not recurse
				// forever.
				if (RefStack.FirstOrDefault(x => x.Container == xrefRef.Xref) != null)
					return;

				// An overlay reference is drawn only at top level: any reference already on the
				// stack suppresses it.
				if (xrefRef.Xref.IsOverlay)
				{
					//覆盖参照不能嵌套参照
					if (RefStack.FirstOrDefault(x => x is LcXrefRef) != null)
						return;
				}

				// Pushed before drawing children so nested Draw calls see it; the finally block
				// pops it even when drawing throws, and the catch discards such exceptions.
				RefStack.Push(xrefRef);
				
				try
				{
					Matrix3 m = matrix * xrefRef.Matrix;
					if (xrefRef.Xref.xrefType == XrefType.MainFile || xrefRef.Xref.xrefType == XrefType.DwgFile)
					{
						// The render container scope stays active for the whole loop and is
						// released when the block ends.
						using var r = LcElement.PushRenderContainerRef(xrefRef);
						foreach (var e in xrefRef.Container.Elements)
						{
							// Only renderable, visible elements are drawn, each through its own
							// action with this viewport and the composed matrix.
							if (e.Renderable && e.GetVisible())
								(e.RtAction as ElementAction).SetViewport(vportRt).Draw(canvas, e, m);
                        }
                    }
					else if (xrefRef.Xref.xrefType == XrefType.BitMap)
					{
						LcPaint pen = new LcPaint();
						pen.Color = new Color(1, 1, 1, 1);
						canvas.DrawBitMap(pen, xrefRef.Xref.xrefBitMap, m);
					}
				}
				catch (Exception)
				{
					
				}
				finally
				{
					RefStack.Pop();
				}
				
			}

		}


		//***管理操作***

		///<command-class name="Xref" text="外参" smallImage="resources/images/cadactions/Xref_16x16.png" largeImage="resources/images/cadactions/Xref_32x32.png">
		/// <command name="XR" text="外参管理" smallImage="resources/images/cadactions/Xref_16x16.png" largeImage="resources/images/cadactions/Xref_32x32.png" header="xref">
		/// </command>
		/// </command-class>


		public async void ExecCreate(string[] args)
		{
			// A null result means nothing is inserted.
			XrefFileInfo info = docRt.InsertForm.GetFileInfo(docRt.Document.FilePath);
			if (info != null)
			{
				// Choosing the current document itself is rejected as a circular reference.
				if (info.FilePath == docRt.Document.FilePath)
				{
					commandCtrl.WriteInfo("错误: 可能循环参照到当前图形。 *无效*");
					return;
				}

				// AttachXref may return null, in which case no element is created.
				LcXref xref = docRt.Document.AttachXref(info.FilePath, info.IsOverlay);
				if (xref != null)
				{
					LcXrefRef xrefRef = new LcXrefRef(xref);
					// The element matrix comes from insertion point, scale and rotation before the
					// element is initialized and inserted.
					xrefRef.EvalMatrix(new Vector2(info.InsertionX, info.InsertionY), new Vector2(info.ScaleX, info.ScaleY), info.Rotation);
					xrefRef.Initilize(docRt.Document);
					vportRt.ActiveElementSet.InsertElement(xrefRef);
				}
			}
			
		}


		//***特性***


		public override List<PropertyObserver> GetPropertyObservers()
		{
			// Scale and rotation observers have no Setter, so only the base point is editable from
			// the property panel.
			return new List<PropertyObserver>()
			{
				//基点
				new PropertyObserver()
				{
					Name = "BasePointX",
					DisplayName = "基准点X坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = (LcElement ele) => {return (ele as LcXrefRef).BasePoint.X;},
					Setter = (ele, value)=>
					{
						LcXrefRef xrefRef = ele as LcXrefRef;
						// Keeps the current Y and routes the change through SetProps with the
						// base-point property name.
						Vector2 pos = new Vector2(Convert.ToDouble(value), xrefRef.BasePoint.Y);
						xrefRef.SetProps((LcXrefRef.PN_BasePoint, pos));
					}
				},
				new PropertyObserver()
				{
					Name = "BasePointY",
					DisplayName = "基准点y坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = (LcElement ele) => {return (ele as LcXrefRef).BasePoint.Y;},
					Setter = (ele, value) =>
					{
						LcXrefRef xrefRef = ele as LcXrefRef;
						double d = Convert.ToDouble(value);
						Vector2 pos = new Vector2(xrefRef.BasePoint.X, d);
						xrefRef.SetProps((LcXrefRef.PN_BasePoint, pos));
					}
				},
				new PropertyObserver()
				{
					Name = "ScaleX",
					DisplayName = "缩放比例x",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = (LcElement ele) => {return (ele as LcXrefRef).ScaleFactor.X;},
				},
				new PropertyObserver()
				{
					Name = "ScaleY",
					DisplayName = "缩放比例y",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = (LcElement ele) => {return (ele as LcXrefRef).ScaleFactor.Y;},
				},
				new PropertyObserver()
				{
					Name = "Rotation",
					DisplayName = "旋转角度",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = (LcElement ele) => {return Math.Round((ele as LcXrefRef).Rotation* 180/Math.PI, 4);},
				},
			};
		}




		//***夹点***

		const string NameBasePoint = "BasePoint";

		/// <summary>
		/// Drag state shared between SetDragGrip and DrawDragGrip; the preview uses whatever the
		/// last SetDragGrip call stored.
		/// </summary>
		private LcXrefRef TempXrefref { get; set; }
		private ControlGrip TempGrip { get; set; }
		private List<ControlGrip> TempGripList { get; set; }

		private Vector2 TempPosition { get; set; }
		private bool TempEnd { get; set; }

		public override ControlGrip[] GetControlGrips(LcElement element)
		{
			// The list is rebuilt on every call; a non-reference element yields an empty array.
			TempGripList = new List<ControlGrip>();

			LcXrefRef xrefRef = element as LcXrefRef;
			if (xrefRef == null)
				return TempGripList.ToArray();//返回列表

			ControlGrip grip = new ControlGrip()
			{
				Element = xrefRef,
				Name = NameBasePoint,
				Index = 0,
				IndexHatch = 0,
				Position = xrefRef.BasePoint
			};
			TempGripList.Add(grip);

			// A reference inside a group is also flagged as selected and changed so it redraws as
			// selected.
			if (element.Parent is LcGroup)
			{
				xrefRef.IsSelected = true;
				xrefRef.IsSelectChange = true;
				xrefRef.DirtyType = DirtyType.Change;
			}

			return TempGripList.ToArray();//返回列表
		}

		public override void DrawDragGrip(LcCanvas2d canvas)
		{
			// No preview is drawn once the drag has ended or before any drag has started.
			if (TempEnd)
				return;
			if (TempXrefref == null)
				return;

			if (TempGrip.Name != NameBasePoint)
				return;

			// Falls back to a new matrix when there is no current UCS.
			Matrix3 ucsInvertMat = this.vportRt.CurrUcs?.InverseMatrix;
			if (ucsInvertMat == null)
				ucsInvertMat = new Matrix3();

			// Clones so the element's own matrix is untouched; only the translation is replaced by
			// the drag position, keeping rotation and scale.
			Matrix3 xrefMat = TempXrefref.Matrix.Clone();
			xrefMat.SetTranslateVector(TempPosition);

			Matrix3 mat = ucsInvertMat * xrefMat;

			if (TempXrefref.Xref.xrefType == XrefType.MainFile || TempXrefref.Xref.xrefType == XrefType.DwgFile)
			{
				using var r = LcElement.PushRenderContainerRef(TempXrefref);
				foreach (var e in TempXrefref.Container.Elements)
				{
					if (e.Renderable && e.GetVisible())
						(e.RtAction as ElementAction).SetViewport(vportRt).Draw(canvas, e, mat);
				}
			}
			else if (TempXrefref.Xref.xrefType == XrefType.BitMap)
			{
				LcPaint pen = new LcPaint();
				pen.Color = new Color(1, 1, 1, 1);
				canvas.DrawBitMap(pen, TempXrefref.Xref.xrefBitMap, mat);
			}
        }

		public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
		{
			LcXrefRef xrefRef = element as LcXrefRef;
			if (xrefRef == null)
				return;

			TempXrefref = xrefRef;
			TempGrip = grip;
			TempPosition = position;
			TempEnd = isEnd;

			if (isEnd)
			{
				Vector2 pos = position;
				// When a snap is active, its snap point replaces the raw cursor position for the
				// final base point.
				if (vportRt.SnapRt?.Current != null)
					pos = vportRt.SnapRt.Current.SnapPoint;

				if (grip.Name == NameBasePoint)
				{
					xrefRef.BasePoint = pos;
				}

				// After committing, the selection is cleared and the drawing editors refresh to
				// show the moved reference.
				docRt.Action.ClearSelects();
				docRt.RefreshDrawingEditors();
			}
		}

		///<summary>
		///打开外参
		///</summary>
		///<command name="XF_OpenXrefFile" text="打开外参" smallImage="resources/images/cadactions/XrefOpen_16x16.png" largeImage="resources/images/cadactions/XrefOpen_32x32.png" header="xref">
		///<command-desc>
		///打开外部参照文件以在当前图形中进行编辑
		///</command-desc>
		/// <command-parameters>
		/// </command-parameters>
		/// </command>
		public void OpenXrefFile()
		{
			var selElements = docRt.Action.SelectedElements;
			// Opens the file only when exactly one element is selected and it is a reference.
			if (selElements.Count == 1)
			{
				if (selElements[0] is LcXrefRef xrefRef)
				{
					DocumentManager.Open(xrefRef.Xref.FullFilePath);
				}
			}
		}


		//***选项卡***

		public override List<TabButtonGroup> GetTabButtonGroups()
		{
			var groups = base.GetTabButtonGroups();

			// The button Name equals the OpenXrefFile method name and is flagged as a command,
			// which links the tab button to that method.
			TabButtonGroup group1 = new TabButtonGroup()
			{
				Name = "Xref",
				Text = "外参",
				Buttons = new List<TabButton>()
				{
					new TabButton{Name = nameof(OpenXrefFile), Text = "打开外参", IsCommand = true}
				},
			};
			groups.Add(group1);


			return groups;//返回选项卡按钮组
		}
	}
}
