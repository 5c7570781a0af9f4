/*
 * Represents a layout viewport built from three parts: a clip outline kept centred at the origin,
 * an accumulated placement matrix (MatrixWithoutVP), and a referenced LcViewport whose scale and
 * centre give the view transform. Every move, scale, rotate, mirror or matrix application goes
 * through the private ResetMatrix. That method composes the new transform into MatrixWithoutVP,
 * rebuilds Matrix as MatrixWithoutVP times the viewport matrix, and recomputes ClipRegion.
 * Property setters go through SetProps and SetProp, which raise before and after change
 * notifications. The viewport is serialized by id, so Document.Viewports must already hold it when
 * FromDictionary runs.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
	public class LcPViewport : LcContainerRef
	{
		/// <summary>
		/// Property ids handled by SetProp and GetProp; each property setter routes through
		/// SetProps with one of these ids rather than writing the field directly.
		/// </summary>
		public const int PN_Shape = 10200;

		public const int PN_Viewport = 10201;

		public const int PN_IsOpenVP = 10203;

		public const int PN_IsClockVP = 10204;

		/// <summary>
		/// 剪裁范围
		/// </summary>
		protected Curve2d _shape;
		/// <summary>
		/// 引用视口
		/// </summary>
		protected LcViewport _viewportSpace;

		protected bool _isOpenVP = true;
		/// <summary>
		/// 是否是顺时针
		/// </summary>
		protected bool _isClockVP;

		/// <summary>
		/// 视口不带当前空间数据
		/// </summary>
		public Matrix3 MatrixWithoutVP { get; set; } = new Matrix3();

		/// <summary>
		/// 初始相机坐标
		/// </summary>
		public Vector2 InitCameraCenter { get; set; } = new Vector2();

		public LcViewport Viewport
		{
			get
			{
				return _viewportSpace;
			}
			set
			{
				SetProps((PN_Viewport, value));
			}
		}
		public Curve2d Shape
		{
			get
			{
				return _shape;
			}
			set
			{
				SetProps((PN_Shape, value));
			}
		}

		public bool IsOpenVP
		{
			get
			{
				return _isOpenVP;
			}
			set
			{
				SetProps((PN_IsOpenVP, value));
			}
		}

		public bool IsClockVP
		{
			get
			{
				return _isClockVP;
			}
			set
			{
				SetProps((PN_IsClockVP, value));
			}
		}

		/// <summary>
		/// The stored outline placed by MatrixWithoutVP only, without the viewport scale and
		/// centre; bounds, hit tests and the clip region all use it.
		/// </summary>
		public Curve2d ActualShape
		{
			get => Shape.Clone().ApplyMatrix(MatrixWithoutVP);
		}

		/// <summary>
		/// 视口所属图纸空间
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public ElementSpace ViewportSpace { get => Container; set => Container = value; }

		/// <summary>
		/// 根据视口矩阵得到的矩阵
		/// </summary>
		/// <returns></returns>
		public Matrix3 GetViewportMatrix()
		{
			// Combines a uniform scale by Viewport.Scale with a translation by the negated
			// viewport centre; Viewport must be non-null here.
			var scale = Viewport.Scale;
			return new Matrix3().Scale(scale, scale)
				.Multiply(new Matrix3().Translate(-Viewport.Center.X, -Viewport.Center.Y));
		}

		protected override bool SetProp(int propId, object propVal)
		{
			if (base.SetProp(propId, propVal))
			{
				//已父类处理
			}
			else
			{
				// 响应属性过滤器改值
				switch (propId)
				{
					case PN_Shape:
						{
							// The old value is captured before the field changes so the
							// after-notification can report it. The clip region is rebuilt from
							// the new outline before the bounding box is reset.
							var oldValue = Shape;
							OnPropertyChangedBefore(nameof(Shape), Shape, propVal);
							_shape = propVal as Curve2d;
							ClipRegion = GetClipRegion();
							ResetBoundingBox();
							OnPropertyChangedAfter(nameof(Shape), oldValue, Shape);
						}
						break;
					case PN_Viewport:
						{
							var oldValue = Viewport;
							OnPropertyChangedBefore(nameof(Viewport), Viewport, propVal);
							_viewportSpace = (propVal as LcViewport);
							ResetBoundingBox();
							OnPropertyChangedAfter(nameof(Viewport), oldValue, Viewport);
						}
						break;
					case PN_IsOpenVP:
						{
							var oldValue = IsOpenVP;
							OnPropertyChangedBefore(nameof(IsOpenVP), IsOpenVP, propVal);
							_isOpenVP = (bool)propVal;
							ResetBoundingBox();
							OnPropertyChangedAfter(nameof(IsOpenVP), oldValue, IsOpenVP);
						}
						break;
					case PN_IsClockVP:
						{
							var oldValue = IsClockVP;
							OnPropertyChangedBefore(nameof(IsClockVP), IsClockVP, propVal);
							_isClockVP = (bool)propVal;
							ResetBoundingBox();
							OnPropertyChangedAfter(nameof(IsClockVP), oldValue, IsClockVP);
						}
						break;

					default:
						// Unknown ids return false so callers can tell the property was not
						// handled here.
						return false;
				}
			}
			return true;
		}

		public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
		{
			// Compares bounding boxes only; the children list is not filled in.
			return testPoly.BoundingBox.ContainsBox(BoundingBox);
		}

		protected override object GetProp(int propId)
		{
			var propObj = base.GetProp(propId);
			if (propObj != null)
			{
				//已被父类处理
				return propObj;
			}
			switch (propId)
			{
				case PN_Shape:
					return this.Shape;
				case PN_Viewport:
					return this.Viewport;
				case PN_IsOpenVP:
					return this.IsOpenVP;
				case PN_IsClockVP:
					return this.IsClockVP;
			}

			return null;
		}

		/// <summary>
		/// SetType creates a fresh LcViewport at scale 1, then the outline is a 1200 by 1200 square
		/// that SetProperty centres at the origin.
		/// </summary>
		public LcPViewport() : base()
		{
			this.SetType();
			this.SetDefaultShape(new Vector2(-600, -600), new Vector2(600, 600));
		}

		/// <summary>
		/// The LcViewport created by SetType is replaced by the given one; the default outline and
		/// matrix stay.
		/// </summary>
		public LcPViewport(LcViewport viewport) : this()
		{
			this.Viewport = viewport;
		}

		public override Box2 GetBoundingBox()
		{
			// Uses the outline after MatrixWithoutVP, so the box ignores the viewport scale and
			// centre.
			var actualPs = ActualShape.GetPoints(1);
			return new Box2(null).SetFromPoints(actualPs);
		}

		public override LcElement Clone()
		{
			// Copy gives the new object its own cloned LcViewport, which is added to
			// Document.Viewports here so a later FromDictionary can find it by id.
			var viewport = Document.CreateObject<LcPViewport>();
			viewport.Copy(this);
			Document.Viewports.Add(viewport.Viewport);
			return viewport;
		}

		public override void Copy(LcElement src)
		{
			base.Copy(src);
			var vp = (LcPViewport)src;
			// The viewport is cloned rather than shared, so view changes on the copy do not affect
			// the source.
			Viewport = vp.Viewport.Clone();
			Viewport.Initilize(this.Document);
			// Setting Shape rebuilds ClipRegion with this object's current MatrixWithoutVP, so
			// ClipRegion is rebuilt again below once the source matrices are copied.
			Shape = vp.Shape.Clone();
			MatrixWithoutVP = vp.MatrixWithoutVP.Clone();
			Matrix = vp.Matrix.Clone();
			ClipRegion = GetClipRegion();
			ViewportSpace = vp.ViewportSpace;
		}

		public override Box2 GetBoundingBox(Matrix3 matrix)
		{
			// Unlike the parameterless overload, this places the outline by InsertPoint and then
			// transforms each point by the given matrix, leaving MatrixWithoutVP out.
			var vpShape = Shape.Clone().Translate(InsertPoint);
			var ps = vpShape.GetPoints().ToList().Select((x) => matrix.MultiplyPoint(x)).ToList();
			return new Box2(null).SetFromPoints(ps);
		}

		public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
		{
			return (ActualShape as Polyline2d).IntersectBox(testPoly);
		}

		/// <summary>
		/// 构造视口
		/// </summary>
		/// <param name="p0"></param>
		/// <param name="p1"></param>
		public LcPViewport(Vector2 p0, Vector2 p1)
		{
			SetType();
			SetDefaultShape(p0, p1);
		}

		public LcPViewport(Polyline2d shape)
		{
			SetType();
			// The given polyline becomes the outline; SetProperty moves it so its box centre sits
			// at the origin.
			SetProperty(shape);
		}

		private void SetType()
		{
			Type = BuiltinElementType.LayoutViewport;
			this.Viewport = new LcViewport();
			this.Viewport.Scale = 1;
			this.Viewport.Name = "布局空间视口";
		}

		private void SetDefaultShape(Vector2 p0, Vector2 p1)
		{
			var ps = Rect2d.TPRectang(p0, p1);
			var shape = new Polyline2d();
			shape.Curve2ds = ps;
			SetProperty(shape);
		}

		/// <summary>
		/// 为图形赋值
		/// </summary>
		/// <param name="shape"></param>
		private void SetProperty(Curve2d shape)
		{
			//矩阵计算
			var box = shape.ComputeBoundingBox(null);
			// Example: corners (0,0) and (100,50) give centre (50,25). The outline is moved to
			// span (-50,-25) to (50,25), and a translation by (50,25) is composed into
			// MatrixWithoutVP, so ActualShape lands back where it started.
			var center = box.Center;
			//原矩阵(初始矩阵),将shape移动到自己中心点
			var matrix = new Matrix3().Translate(center.X, center.Y);
			Shape = shape.Translate(-box.Center);
			ResetMatrix(matrix);
			IsClipOn = true;
		}

		#region 图形矩阵变换
		public override void Scale(Vector2 basePoint, double scaleFactor)
		{
			// Each transform builds a matrix and hands it to ResetMatrix, so MatrixWithoutVP
			// accumulates all edits while the stored outline is left unchanged.
			var matrix = Matrix3.GetScale(scaleFactor, basePoint);
			ResetMatrix(matrix);
		}
		public override void Scale(double scaleFactor, Matrix3 matrix3)
		{
			// Only the given matrix is used; scaleFactor is not read.
			ResetMatrix(matrix3);
		}
		public override void Rotate(Vector2 basePoint, double rotateAngle)
		{
			//绕基点旋转矩阵
			var matrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
			ResetMatrix(matrix);
		}
		public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
		{
			var matrix = Matrix3.GetMirror(axisStart, axisEnd);
			ResetMatrix(matrix);
		}
		public override void Move(Vector2 startPoint, Vector2 endPoint)
		{
			var matrix = Matrix3.GetMove(startPoint, endPoint);
			ResetMatrix(matrix);
		}
		public override void Translate(double dx, double dy)
		{
			ResetMatrix(Matrix3.GetTranslate(dx, dy));
		}
		public override LcElement ApplyMatrix(Matrix3 matrix)
		{
			ResetMatrix(matrix);
			return this;
		}
		/// <summary>
		/// 第一次调用ResetMatrix预设MatrixWithoutVp和ClipRegion属性
		/// </summary>
		/// <param name="matrix"></param>
		private void ResetMatrix(Matrix3 matrix)
		{
			// The new transform is multiplied on the left of the accumulated one.
			MatrixWithoutVP = matrix * MatrixWithoutVP;
			ResetMatrix();
			ClipRegion = GetClipRegion();
		}

		public void ResetMatrix()
		{
			// Can be called on its own to rebuild Matrix from the stored MatrixWithoutVP without
			// changing it, as FromDictionary does after loading.
			Reset();
			Matrix = MatrixWithoutVP.Clone() * GetViewportMatrix();
		}
		#endregion
		/// <summary>
		/// 得到剪裁区域
		/// </summary>
		/// <returns></returns>
		private ClipRegion GetClipRegion()
		{
			Polyline2d boundary = new Polyline2d();
			// If the outline is not a polyline, the clip boundary is an empty polyline.
			if (ActualShape is Polyline2d)
				boundary.Curve2ds = ((Polyline2d)(ActualShape)).Curve2ds;
			return new ClipRegion(boundary, false);
		}

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
			PropertyObjectExt.Add(dict, "PViewportId", Viewport.Id);
			PropertyObjectExt.Add(dict, "Shape", Shape.Clone());
			PropertyObjectExt.Add(dict, "InsertPoint", InsertPoint);
			PropertyObjectExt.Add(dict, "MatrixWithoutVP", MatrixWithoutVP);
			return dict;
		}

		public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);
			// The stored id is turned into a string because Document.Viewports is looked up by
			// string key here.
			Viewport = Document.Viewports[props.GetLong("PViewportId").ToString()];
			InsertPoint = props.GetVector2("InsertPoint");
			// Shape is set before MatrixWithoutVP, so the matrix and clip region are rebuilt once
			// the loaded matrix is in place.
			Shape = props.GetCurve2d("Shape");
			MatrixWithoutVP = props.GetMatrix3("MatrixWithoutVP");
			ResetMatrix();
			ClipRegion = GetClipRegion();
			// The container is set to the model space whatever it was before loading.
			Container = Document.ModelSpace;
		}
	}

	/// <summary>
	/// Viewports are keyed by the string form of their Id, so adding a second item with the same Id
	/// throws, as KeyedCollection does.
	/// </summary>
	public class PViewportCollection : System.Collections.ObjectModel.KeyedCollection<string, LcPViewport>
	{
		protected override string GetKeyForItem(LcPViewport item)
		{
			return item.Id.ToString();
		}

		public LcPViewport GetByName(string name)
		{
			// Linear scan that returns the first viewport whose LcViewport name matches, or null
			// if none does.
			foreach (var obj in this)
			{
				if (obj.Viewport.Name == name)
				{
					return obj;
				}
			}
			return null;
		}
	}
}
