using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
namespace AlbeDor.Drawing.Actions
{
	// Token: 0x0200056A RID: 1386
	public class RayAction : Curve2dAction
	{
		// Token: 0x0400F986 RID: 63878
		private string _gripName;

		// Token: 0x0400F988 RID: 63880
		private Vector2 _position;

		// Token: 0x0400F989 RID: 63881
		private LcRay _ray;

		// Token: 0x0400F98A RID: 63882
		public static LcCreateMethod[] CreateMethods;

		// Token: 0x170091A5 RID: 37285
		// (get) Token: 0x06010C53 RID: 68691 RVA: 0x00495350 File Offset: 0x00493550
		public Vector2 PrePoint { get; set; }

		// Token: 0x06010C55 RID: 68693 RVA: 0x00495430 File Offset: 0x00493630
		static RayAction()
		{
			// Creation script for the command line: one method, "2P", whose first step takes the
			// ray origin and second step takes a point the ray passes through.
			RayAction.CreateMethods = new LcCreateMethod[]
			{
				new LcCreateMethod
				{
					Name = "2P",
					Description = "两点创建射线",
					Steps = new LcCreateStep[]
					{
						new LcCreateStep
						{
							Name = "Step0",
							Options = "指定起点："
						},
						new LcCreateStep
						{
							Name = "Step1",
							Options = "指定通过点："
						}
					}
				}
			};
		}

		// Token: 0x06010C56 RID: 68694 RVA: 0x0049546D File Offset: 0x0049366D
		internal static void Initilize()
		{
			// Registers a shared instance built with the private constructor; it serves
			// element-level work such as drawing, grips and properties for every LcRay in the
			// document.
			ElementActions.Ray = new RayAction();
			LcDocument.ElementActions.Add(BuiltinElementType.Ray, ElementActions.Ray);
		}

		// Token: 0x170091A9 RID: 37289
		// (get) Token: 0x06010C58 RID: 68696 RVA: 0x004955E4 File Offset: 0x004937E4
		// (set) Token: 0x06010C59 RID: 68697 RVA: 0x004955EC File Offset: 0x004937EC
		private Vector2 originPoint { get; set; }

		// Token: 0x170091AA RID: 37290
		// (get) Token: 0x06010C5A RID: 68698 RVA: 0x004955F5 File Offset: 0x004937F5
		// (set) Token: 0x06010C5B RID: 68699 RVA: 0x004955FD File Offset: 0x004937FD
		private Vector2 thruPoint { get; set; }

		// Token: 0x170091AB RID: 37291
		// (get) Token: 0x06010C5C RID: 68700 RVA: 0x00495606 File Offset: 0x00493806
		// (set) Token: 0x06010C5D RID: 68701 RVA: 0x0049560E File Offset: 0x0049380E
		private PointInputer inputer { get; set; }

		// Token: 0x06010C5E RID: 68702 RVA: 0x004948C6 File Offset: 0x00492AC6
		private RayAction()
		{
		}

		// Token: 0x06010C5F RID: 68703 RVA: 0x00495617 File Offset: 0x00493817
		public RayAction(IDocumentEditor docEditor) : base(docEditor)
		{
			// The editor-bound constructor is the one used when the command is started, so the
			// command name is echoed once per invocation.
			docEditor.CommandCenter.WriteInfo("命令：Ray", false);
		}

		// Token: 0x06010C60 RID: 68704 RVA: 0x004DC18C File Offset: 0x004DA38C
		public async void ExecCreate(string[] args = null)
		{
			await base.StartCreating();
			this.inputer = new PointInputer(this.docEditor, (Func<SnapSettings, bool>)null);
			LcCreateMethod curMethod = RayAction.CreateMethods[0];
			InputResult inputResult = null;
			bool hasOrigin = false;
			// First step repeats until it gets an origin, a blank answer, or a cancel; any other
			// input prints the invalid-point message and asks again.
			while (true)
			{
				LcCreateStep curStep = curMethod.Steps[0];
				((Inputer)this.inputer).InputSystem.DynamicInput.SetInputCoordinate();
				inputResult = await this.inputer.Execute(curStep.Options, false);
				if (this.inputer.isCancelled)
				{
					this.Cancel();
					break;
				}
				if (inputResult.ValueX != null)
				{
					hasOrigin = true;
					break;
				}
				int direction;
				// A bare integer typed at this prompt is taken as a distance, and the inputer's
				// Extent point is used as the origin in place of ValueX.
				if (int.TryParse(inputResult.Option, out direction))
				{
					inputResult.ValueX = inputResult.Extent;
					hasOrigin = true;
					break;
				}
				// A single space ends the command without an origin, so the second step is skipped
				// and nothing is created.
				if (inputResult.Option == " ")
				{
					break;
				}
				this.inputer.WriteInfo("点无效。", "", "");
			}
			if (hasOrigin)
			{
				this.originPoint = (Vector2)inputResult.ValueX;
				// Second step loops so one origin can yield several rays; it only ends on cancel
				// or a blank answer.
				while (true)
				{
					LcCreateStep curStep = curMethod.Steps[1];
					((Inputer)this.inputer).InputSystem.DynamicInput.SetInputEditLengthAngle();
					InputResult inputResult2 = await this.inputer.Execute(curStep.Options, false);
					if (this.inputer.isCancelled)
					{
						this.Cancel();
						break;
					}
					if (inputResult2.ValueX == null)
					{
						int direction;
						// An integer typed here is read only by its sign: positive aims the ray at
						// the current cursor point, negative aims it the opposite way, zero is
						// rejected.
						if (int.TryParse(inputResult2.Option, out direction))
						{
							if (direction == 0)
							{
								this.commandCenter.WriteInfo("*无效*", false);
							}
							else
							{
								if (direction > 0)
								{
									this.thruPoint = this.inputer.InputP;
									this.CreateRay();
								}
								else
								{
									// Reflects the cursor through the origin: origin (0,0) and
									// cursor (3,4) give through point (-3,-4).
									Vector2 subVector = this.inputer.InputP - this.originPoint;
									this.thruPoint = this.originPoint - subVector;
									this.CreateRay();
								}
							}
						}
						else
						{
							if (inputResult2.Option == " ")
							{
								break;
							}
							this.commandCenter.WriteInfo("点无效。", false);
						}
					}
					else
					{
						this.thruPoint = (Vector2)inputResult2.ValueX;
						// A through point equal to the origin would leave no direction, so it is
						// rejected and the prompt repeats.
						if (this.thruPoint == this.originPoint)
						{
							this.commandCenter.WriteInfo("*无效*", false);
						}
						else
						{
							this.CreateRay();
						}
					}
				}
			}
			// Cleared so DrawAuxLines and DrawDragGrip stop reading a finished inputer.
			this.inputer = null;
			base.EndCreating();
		}

		// Token: 0x06010C61 RID: 68705 RVA: 0x000DC367 File Offset: 0x000DA567
		public override void Cancel()
		{
			base.Cancel();
			this.commandCtrl.DeletePrompt();
			// Clearing the origin makes DrawAuxLines stop drawing the rubber-band line and makes
			// CreateRay do nothing.
			this.originPoint = null;
			this.thruPoint = null;
		}

		// Token: 0x06010C62 RID: 68706 RVA: 0x004DC1C6 File Offset: 0x004DA3C6
		public void CreateRay()
		{
			// Guards against a call after Cancel, which nulls the origin.
			if (this.originPoint != null)
			{
				this.docRt.Document.ModelSpace.AddRay(this.originPoint, this.thruPoint);
			}
		}

		// Token: 0x06010C63 RID: 68707 RVA: 0x004DC200 File Offset: 0x004DA400
		public override void CreateElement(LcElement element, Matrix3 matrix)
		{
			LcRay entity = element as LcRay;
			Vector2 start = matrix.MultiplyPoint(entity.StartPoint.Clone());
			// AddRay takes a point on the ray and normalizes from the start to it, so the point one
			// direction step from the start is pushed through the transform, and a translation
			// leaves the direction as it was; Ray2d.CreateRAY receives both as given.
			Vector2 direction = matrix.MultiplyPoint(entity.StartPoint + entity.Direction);
			Ray2d ray2d = Ray2d.CreateRAY(start, direction);
			base.vportRt.ActiveElementSet.AddRay(ray2d.Origin, ray2d.Direction);
		}

		// Token: 0x06010C64 RID: 68708 RVA: 0x004DC258 File Offset: 0x004DA458
		public override void CreateMirrorElement(LcElement element, Matrix3 matrix, double mirrAngel)
		{
			LcRay entity = element as LcRay;
			Vector2 start = matrix.MultiplyPoint(entity.StartPoint.Clone());
			Vector2 direction = matrix.MultiplyPoint(entity.StartPoint + entity.Direction);
			Ray2d ray2d = Ray2d.CreateRAY(start, direction);
			base.vportRt.ActiveElementSet.AddRay(ray2d.Origin, ray2d.Direction);
		}

		// Token: 0x06010C65 RID: 68709 RVA: 0x004DC2B0 File Offset: 0x004DA4B0
		public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
		{
			LcRay entity = element as LcRay;
			Matrix3 matrix = Matrix3.GetScale(basePoint, scaleFactor);
			// Scales the start point and the point one direction step from it about basePoint; AddRay
			// takes the direction from the one to the other.
			base.vportRt.ActiveElementSet.AddRay(matrix.MultiplyPoint(entity.StartPoint), matrix.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

		// Token: 0x06010C66 RID: 68710 RVA: 0x004DC2E4 File Offset: 0x004DA4E4
		public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
		{
			LcRay entity = element as LcRay;
			base.vportRt.ActiveElementSet.AddRay(matrix3.MultiplyPoint(entity.StartPoint), matrix3.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

		// Token: 0x06010C67 RID: 68711 RVA: 0x004DC31C File Offset: 0x004DA51C
		public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
		{
			LcRay entity = element as LcRay;
			Matrix3 matrix = Matrix3.GetScale(basePoint, scaleVector, entity.BoundingBox);
			base.vportRt.ActiveElementSet.AddRay(matrix.MultiplyPoint(entity.StartPoint), matrix.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

		// Token: 0x06010C69 RID: 68713 RVA: 0x004DC3F0 File Offset: 0x004DA5F0
		public override ControlGrip[] GetControlGrips(LcElement element)
		{
			LcRay line = element as LcRay;
			List<ControlGrip> controlGrips = new List<ControlGrip>();
			ControlGrip ptGrip = new ControlGrip
			{
				Element = line,
				Name = "Start",
				Position = line.StartPoint
			};
			controlGrips.Add(ptGrip);
			// A ray has no end, so the second grip sits 100 units along the direction from the
			// start point.
			ControlGrip ptGrip2 = new ControlGrip
			{
				Element = line,
				Name = "End",
				Position = (line.StartPoint + line.Direction * 100.0)
			};
			controlGrips.Add(ptGrip2);
			// For a ray inside a group, it is marked selected and flagged for update so the grips
			// are shown on a member that is not selected directly.
			if (element.Parent is LcGroup)
			{
				LcRay ray = (LcRay)element;
				ray.IsSelected = true;
				ray.IsSelectChange = true;
				ray.DirtyType = DirtyType.Change;
			}
			return controlGrips.ToArray();
		}

		// Token: 0x06010C6C RID: 68716 RVA: 0x004DC70C File Offset: 0x004DA90C
		public override List<PropertyObserver> GetPropertyObservers()
		{
			return new List<PropertyObserver>
			{
				new PropertyObserver
				{
					// Setters replace one coordinate and write the whole point back through
					// SetProps under key 10130, which the start-point grip also uses.
					Name = "PointX",
					DisplayName = "基点 X 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => ((ele as LcRay).StartPoint).X),
					Setter = delegate(LcElement ele, object value)
					{
						LcRay ray = ele as LcRay;
						Vector2 startPoint = new Vector2(Convert.ToDouble(value), ray.StartPoint.Y);
						var _props = new (int, object)[]
						{
							(LcRay.PN_Start, startPoint)
						};
						ray.SetProps(_props);
					}
				},
				new PropertyObserver
				{
					Name = "PointY",
					DisplayName = "基点 Y 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => ((ele as LcRay).StartPoint).Y),
					Setter = delegate(LcElement ele, object value)
					{
						LcRay ray = ele as LcRay;
						double y = Convert.ToDouble(value);
						Vector2 startPoint = new Vector2(ray.StartPoint.X, y);
						var _props = new (int, object)[]
						{
							(LcRay.PN_Start, startPoint)
						};
						ray.SetProps(_props);
					}
				},
				new PropertyObserver
				{
					Name = "PointZ",
					DisplayName = "基点 Z 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => 0)
				},
				new PropertyObserver
				{
					Name = "SecondPointX",
					DisplayName = "第二点 X 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => (ele as LcRay).Direction.X + (ele as LcRay).StartPoint.X),
					Setter = delegate(LcElement ele, object value)
					{
						LcRay ray = ele as LcRay;
						Vector2 direction = new Vector2(Convert.ToDouble(value), ray.StartPoint.Y + ray.Direction.Y);
						var _props = new (int, object)[]
						{
							(LcRay.PN_Direction, (direction - ray.StartPoint).Normalize())
						};
						ray.SetProps(_props);
					}
				},
				new PropertyObserver
				{
					Name = "SecondPointY",
					DisplayName = "第二点 Y 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => (ele as LcRay).Direction.Y + (ele as LcRay).StartPoint.Y),
					Setter = delegate(LcElement ele, object value)
					{
						LcRay ray = ele as LcRay;
						double y2 = Convert.ToDouble(value);
						Vector2 direction2 = new Vector2(ray.StartPoint.X + ray.Direction.X, y2);
						var _props = new (int, object)[]
						{
							(LcRay.PN_Direction, (direction2 - ray.StartPoint).Normalize())
						};
						ray.SetProps(_props);
					}
				},
				new PropertyObserver
				{
					Name = "SecondPointZ",
					DisplayName = "第二点 Z 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => 0)
				},
				new PropertyObserver
				{
					Name = "NormalX",
					DisplayName = "法向 X 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => (ele as LcRay).Direction.X)
				},
				new PropertyObserver
				{
					Name = "NormalY",
					DisplayName = "法向 Y 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => (ele as LcRay).Direction.Y)
				},
				new PropertyObserver
				{
					Name = "NormalZ",
					DisplayName = "法向 Z 坐标",
					CategoryName = "Geometry",
					CategoryDisplayName = "几何图形",
					Getter = ((LcElement ele) => 0)
				}
			};
		}

		// Token: 0x06010C6E RID: 68718 RVA: 0x004DC964 File Offset: 0x004DAB64
		public override void DrawDragGrip(LcCanvas2d canvas)
		{
			// currPt is the drag position last stored by SetDragGrip.
			Vector2 currPt = this._position;
			if (this._ray != null)
			{
				Vector2 startPt = this._ray.StartPoint;
				// Drawing uses the inverse of the current UCS matrix when one is set, otherwise an
				// identity matrix.
				Matrix3 eleMatrix = ((vportRt.CurrUcs != null) ? vportRt.CurrUcs.InverseMatrix : null) ?? new Matrix3();
				if (this._gripName == "Start")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, startPt, currPt, eleMatrix);
				}
				Vector2 endPt = this._ray.StartPoint + this._ray.Direction * 100.0;
				if (this._gripName == "End")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, endPt, currPt, eleMatrix);
				}
				Ray2d curve;
				// Any grip other than "Start" previews rotation about the fixed start point;
				// dragging "Start" previews a moved origin with the same direction.
				if (this._gripName != "Start")
				{
					curve = new Ray2d(this._ray.StartPoint, (currPt - this._ray.StartPoint).Normalize());
				}
				else
				{
					curve = new Ray2d(currPt, this._ray.Direction);
				}
				canvas.DrawCurve(Constants.DraggingPen, curve, eleMatrix);
			}
		}

		// Token: 0x06010C6F RID: 68719 RVA: 0x004DCAE0 File Offset: 0x004DACE0
		public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
		{
			LcRay line = element as LcRay;
			this._ray = line;
			// While dragging only the grip name and position are kept for DrawDragGrip; the
			// element is changed only when isEnd is true.
			if (!isEnd)
			{
				this._gripName = grip.Name;
				this._position = position;
			}
			else
			{
				if (grip.Name == "Start")
				{
					var _props = new (int, object)[]
					{
						(LcRay.PN_Start, position)
					};
					line.SetProps(_props);
				}
				else
				{
					if (grip.Name == "End")
					{
						// The stored direction is normalised, so where the End grip is dropped
						// sets only the angle, not the grip's later distance, which stays 100.
						var _props2 = new (int, object)[]
						{
							(LcRay.PN_Direction, (position - line.StartPoint).Normalize())
						};
						line.SetProps(_props2);
					}
				}
			}
		}

		// Token: 0x06010C70 RID: 68720 RVA: 0x004DCB94 File Offset: 0x004DAD94
		public override void DrawAuxLines(LcCanvas2d canvas)
		{
			if (this.originPoint != null)
			{
				Vector2 currPt = this.inputer?.InputP;
				canvas.DrawLine(Constants.AuxOrangePaint, this.originPoint, currPt);
			}
		}
	}
}
