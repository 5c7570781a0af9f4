/*
 * Provides the interactive command and editing behaviour for ray elements. ExecCreate first gets
 * an origin point. It then keeps asking for through points and adds one ray to model space for
 * each accepted point, until the user presses space or cancels. While this runs, DrawAuxLines
 * draws a guide line from originPoint to the live input point. The CreateElement overloads build
 * transformed copies by mapping the start point and the point one direction step along it. Grip
 * editing works in two phases: SetDragGrip records the grip and position for DrawDragGrip's
 * preview, then writes the new start or direction to the ray once isEnd is true.
 */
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
	public class RayAction : Curve2dAction
	{
		/// <summary>
		/// Name of the grip being dragged ("Start" or "End"), stored by SetDragGrip for
		/// DrawDragGrip to read.
		/// </summary>
		private string _gripName;

		/// <summary>
		/// Latest drag position, recorded only while the drag is still in progress.
		/// </summary>
		private Vector2 _position;

		/// <summary>
		/// Ray whose grip is being dragged; DrawDragGrip draws nothing while this is null.
		/// </summary>
		private LcRay _ray;

		/// <summary>
		/// Holds the prompts for the two creation steps; ExecCreate reads Steps[0] for the origin
		/// and Steps[1] for each through point.
		/// </summary>
		public static LcCreateMethod[] CreateMethods;

		public Vector2 PrePoint { get; set; }

		static RayAction()
		{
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

		/// <summary>
		/// Registers a prototype instance, built with the private constructor, as the action for
		/// the Ray element type.
		/// </summary>
		internal static void Initilize()
		{
			ElementActions.Ray = new RayAction();
			LcDocument.ElementActions.Add(BuiltinElementType.Ray, ElementActions.Ray);
		}

		/// <summary>
		/// Set once the origin step succeeds and cleared by Cancel; CreateRay and DrawAuxLines do
		/// nothing while it is null.
		/// </summary>
		private Vector2 originPoint { get; set; }

		private Vector2 thruPoint { get; set; }

		private PointInputer inputer { get; set; }

		private RayAction()
		{
		}

		public RayAction(IDocumentEditor docEditor) : base(docEditor)
		{
			docEditor.CommandCenter.WriteInfo("命令：Ray", false);
		}

		/// <summary>
		/// The first loop repeats until it gets a point, an integer option (which takes
		/// inputResult.Extent as the origin), space, or a cancel. Any other input prints an
		/// invalid-point message and prompts again. Only when an origin exists does the second loop
		/// run, and it keeps adding rays that share that origin.
		/// </summary>
		public async void ExecCreate(string[] args = null)
		{
			await base.StartCreating();
			this.inputer = new PointInputer(this.docEditor, null);
			LcCreateMethod curMethod = RayAction.CreateMethods[0];
			InputResult inputResult = null;
			bool hasOrigin = false;
			while (true)
			{
				LcCreateStep curStep = curMethod.Steps[0];
				this.inputer.InputSystem.DynamicInput.SetInputCoordinate();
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
				if (int.TryParse(inputResult.Option, out direction))
				{
					inputResult.ValueX = inputResult.Extent;
					hasOrigin = true;
					break;
				}
				// A single space ends the command without an origin, so no ray is created.
				if (inputResult.Option == " ")
				{
					break;
				}
				this.inputer.WriteInfo("点无效。", "", "");
			}
			if (hasOrigin)
			{
				this.originPoint = (Vector2)inputResult.ValueX;
				while (true)
				{
					LcCreateStep curStep = curMethod.Steps[1];
					this.inputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
					InputResult inputResult2 = await this.inputer.Execute(curStep.Options, false);
					if (this.inputer.isCancelled)
					{
						this.Cancel();
						break;
					}
					// An integer option picks a direction relative to the current cursor position
					// InputP: zero is rejected, a positive value aims at InputP and a negative
					// value aims the opposite way.
					if (inputResult2.ValueX == null)
					{
						int direction;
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
									// Reflects InputP through the origin; for example, origin
									// (1,1) and InputP (3,2) give subVector (2,1) and thruPoint
									// (-1,0).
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
						// A through point equal to the origin would leave the ray with no
						// direction, so it is reported as invalid and the step repeats.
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
			// Clearing inputer makes DrawAuxLines fall back to a null current point once creation
			// has ended.
			this.inputer = null;
			base.EndCreating();
		}

		/// <summary>
		/// Clearing both points stops DrawAuxLines and CreateRay from acting on a command that has
		/// been cancelled.
		/// </summary>
		public override void Cancel()
		{
			base.Cancel();
			this.commandCtrl.DeletePrompt();
			this.originPoint = null;
			this.thruPoint = null;
		}

		public void CreateRay()
		{
			if (this.originPoint != null)
			{
				this.docRt.Document.ModelSpace.AddRay(this.originPoint, this.thruPoint);
			}
		}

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

		/// <summary>
		/// Maps the start point and a point one direction step along the ray in the same way as the
		/// matrix overload of CreateElement; the mirror angle does not take part in the
		/// calculation.
		/// </summary>
		public override void CreateMirrorElement(LcElement element, Matrix3 matrix, double mirrAngel)
		{
			LcRay entity = element as LcRay;
			Vector2 start = matrix.MultiplyPoint(entity.StartPoint.Clone());
			Vector2 direction = matrix.MultiplyPoint(entity.StartPoint + entity.Direction);
			Ray2d ray2d = Ray2d.CreateRAY(start, direction);
			base.vportRt.ActiveElementSet.AddRay(ray2d.Origin, ray2d.Direction);
		}

		public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
		{
			LcRay entity = element as LcRay;
			Matrix3 matrix = Matrix3.GetScale(basePoint, scaleFactor);
			// Scales the start point and the point one direction step from it about basePoint; AddRay
			// takes the direction from the one to the other.
			base.vportRt.ActiveElementSet.AddRay(matrix.MultiplyPoint(entity.StartPoint), matrix.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

		/// <summary>
		/// Pushes the start point and the point one direction step along it through the supplied
		/// matrix; scaleFactor is not read.
		/// </summary>
		public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
		{
			LcRay entity = element as LcRay;
			base.vportRt.ActiveElementSet.AddRay(matrix3.MultiplyPoint(entity.StartPoint), matrix3.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

		public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
		{
			LcRay entity = element as LcRay;
			// Builds the non-uniform scale matrix from the base point, the scale vector and the
			// ray's bounding box.
			Matrix3 matrix = Matrix3.GetScale(basePoint, scaleVector, entity.BoundingBox);
			base.vportRt.ActiveElementSet.AddRay(matrix.MultiplyPoint(entity.StartPoint), matrix.MultiplyPoint(entity.StartPoint + entity.Direction));
		}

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
			ControlGrip ptGrip2 = new ControlGrip
			{
				Element = line,
				Name = "End",
				Position = (line.StartPoint + line.Direction * 100.0)
			};
			controlGrips.Add(ptGrip2);
			// A ray inside a group is also marked as selected and changed, so it is picked up as
			// dirty.
			if (element.Parent is LcGroup)
			{
				LcRay ray = (LcRay)element;
				ray.IsSelected = true;
				ray.IsSelectChange = true;
				ray.DirtyType = DirtyType.Change;
			}
			return controlGrips.ToArray();
		}

		public override List<PropertyObserver> GetPropertyObservers()
		{
			return new List<PropertyObserver>
			{
				new PropertyObserver
				{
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
						// Replaces only X of the current second point and stores the normalized
						// direction from the start to it; with start (0,0), direction (0,1) and X
						// set to 1, the point (1,1) gives about (0.707, 0.707).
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

		public override void DrawDragGrip(LcCanvas2d canvas)
		{
			// currPt is the drag position last stored by SetDragGrip.
			Vector2 currPt = this._position;
			if (this._ray != null)
			{
				Vector2 startPt = this._ray.StartPoint;
				// Draws in the inverse of the current UCS when there is one, and otherwise with a
				// default Matrix3.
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
				// The preview for dragging the End grip keeps the start and points the ray at the
				// cursor; the preview for the Start grip moves the origin and keeps the old
				// direction.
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

		public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
		{
			LcRay line = element as LcRay;
			this._ray = line;
			// During the drag only the grip and position are stored for the preview; the element
			// is changed only when isEnd is true.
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
						// Turns the drop position into a unit direction measured from the current
						// start point.
						var _props2 = new (int, object)[]
						{
							(LcRay.PN_Direction, (position - line.StartPoint).Normalize())
						};
						line.SetProps(_props2);
					}
				}
			}
		}

		public override void DrawAuxLines(LcCanvas2d canvas)
		{
			if (this.originPoint != null)
			{
				// The current point is null once ExecCreate has cleared inputer.
				Vector2 currPt = this.inputer?.InputP;
				canvas.DrawLine(Constants.AuxOrangePaint, this.originPoint, currPt);
			}
		}
	}
}
