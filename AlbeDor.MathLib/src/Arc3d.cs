/*
 * Models a circular arc in 3D by a centre, radius, start and end angles, a turning direction and a
 * plane frame from Normal and XAxis. Points, tangents and parameters are worked out in a local XY
 * plane about the zero point. A basis of XAxis, Normal × XAxis and Normal, plus a move to Center,
 * carries them into world space, so angles run from XAxis toward Normal × XAxis. GetThetaLength
 * gives the direction-aware sweep shared by GetPoints, GetPointAt, GetTangentAt and
 * ParameterAtAngle. Start and End act as a cache: computeStartAndEndPoint and GetMidPoint fill
 * them, and GetStartPoint and GetEndPoint return them when set and otherwise sample the arc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using AlbeDor.MathLib;

namespace AlbeDor.MathLib
{
    public class Arc3d : Curve3d
    {
		public double ArcLength;
		public override Curve3dType Type => Curve3dType.Arc3d;
		// 圆心
		[JsonInclude]
		public Vector3 Center {get; set;}
        // 半径
        public double Radius {get; set;}
        //弧度
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        // 弧度方向
        public bool IsClockwise { get; set; }
		/// <summary>
		/// While not -1 this replaces the division count passed to GetPoints, even the 1 asked for
		/// by GetStartPoint and GetEndPoint; their first and last points are still the exact ends
		/// of the arc.
		/// </summary>
		private int fixediv = -1;
		public void UseFixedDiv(int div) {
			fixediv = div;
		}

		/// <summary>
		/// With these defaults Normal × XAxis is world Y, so an arc built by a constructor measures
		/// its angles as in the XY plane.
		/// </summary>
		public Vector3 Normal { get; set; } = new Vector3(0, 0, 1);
		public Vector3 XAxis { get; set; } = new Vector3(1, 0, 0);

		public Arc3d() : base()
		{
		}
		public Arc3d(Vector3 center, double radius, double startAngle, double endAngle, bool isClockwise = false) : base()
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            IsClockwise = isClockwise;
        }

		/// <summary>
		/// The ends are placed in the local XY plane, turned about Z × Normal by the angle between
		/// Z and Normal, moved by Center and cached in Start and End.
		/// </summary>
		public void computeStartAndEndPoint() {
			var v1 = new Vector3(Radius * Math.Cos(StartAngle), Radius * Math.Sin(StartAngle), 0);
			var v2 = new Vector3(Radius * Math.Cos(EndAngle), Radius * Math.Sin(EndAngle), 0);

			var cross = new Vector3(0, 0, 1).Cross(Normal).Normalize();

			var dot = new Vector3(0, 0, 1).AngleTo(Normal);


			Matrix4 matRotation = new Matrix4();
			matRotation.MakeRotationAxis(cross, dot);

			Matrix4 matMove = new Matrix4();
			matMove.MakeTranslation(Center.X, Center.Y, Center.Z);
			Start = v1.ApplyMatrix4(matRotation).ApplyMatrix4(matMove);
			End = v2.ApplyMatrix4(matRotation).ApplyMatrix4(matMove);
			ArcLength = GetThetaLength() * Radius;
		}
		/// <summary>
		/// Sweep times Radius, also cached in ArcLength; example: a sweep of π/2 and a radius of 4
		/// give 2π.
		/// </summary>
		public double CompouteArcLength() {
			var angle = GetThetaLength();
			var len = angle * Radius;
			ArcLength = len;
			return len;
		}
		public double GetThetaLength() {
			// The sweep runs from start to end in the arc's own direction, normalized by
			// NormalizeAngle; ends a whole turn apart, as in a circle from 0 to 2π, sweep 2π, not 0.
			var sweep = (IsClockwise ? StartAngle - EndAngle : EndAngle - StartAngle).NormalizeAngle();
			return sweep == 0 && StartAngle != EndAngle ? Math.PI * 2 : sweep;
		}
		public override bool IsPointOn(Vector3 point, double epsilon = 0.001)
        {
            if (!point.DistanceTo(Center).FloatEQ(Radius))
            {
                return false;
            }
			var ptMid = GetMidPoint(IsClockwise);

			var ptS = GetPoints(1).FirstOrDefault();
			var ptE = GetPoints(1).LastOrDefault();
			if (Line3d.LineLineIntersection(out Vector3 intersection, ptS, ptS-ptMid, Center, Center - point) || 
				Line3d.LineLineIntersection(out Vector3 intersection2, ptE, ptE-ptMid, Center, Center - point) ||
				point.Equals(ptS)||point.Equals(ptE)) {
				return true;
			}

			return  false;
        }

        public override Vector3 GetStartPoint()
        {
			// Start is null until computeStartAndEndPoint or GetMidPoint fills it; meanwhile a
			// one-division sampling supplies the first point.
			if (Start is null){
				return GetPoints(1).FirstOrDefault();
			}
			return Start;
        }
        public override Vector3 GetEndPoint()
		{
			if (End is null) {
				return GetPoints(1).LastOrDefault();
			}
			return End;
		}

        public override List<Vector3> GetPoints(int div = 32)
        {
			if (fixediv != -1) {
				div = fixediv;
			}
			var points = new List<Vector3>();
			var point = new Vector3(Radius * Math.Cos(StartAngle), Radius * Math.Sin(StartAngle), 0);
			var pointS = new Vector3(Radius * Math.Cos(EndAngle), Radius * Math.Sin(EndAngle), 0);
			points.Add(point);
			double theta;

			if (div <=0) {
				//计算div数
				double deltaAngle = EndAngle - StartAngle;
					if (deltaAngle <= 0) {
						deltaAngle += Math.PI * 2;
					}
				div = MathEx.GetArcDiv(Radius * 1, deltaAngle);
			}
			// Interior points turn the local start point about Z by equal steps, negative when
			// clockwise, while the last point comes straight from EndAngle. Example: div 4 over a
			// counterclockwise sweep of π gives steps of π/4 and five points.
			theta = GetThetaLength() / div;	
			for (int i = 1; i < div; i++)
			{
				var p = point.Clone().RotateRoundAxis(new Vector3(), new Vector3(0, 0, 1), theta * i * (IsClockwise?-1:1));
				points.Add(p);
			}
			points.Add(pointS);
			var mat1 = new Matrix4();
			// The basis columns are the normalized XAxis, Normal × XAxis and Normal, and mat2 then
			// moves every point to Center.
			mat1.MakeBasis(XAxis.Normalize(), new Vector3().CrossVectors(Normal, XAxis).Normalize(), Normal.Normalize());
			var mat2 = new Matrix4();
			mat2.MakeTranslation(Center.X, Center.Y, Center.Z);
			 return points.Select(n => n.ApplyMatrix4(mat1).ApplyMatrix4(mat2)).ToList();
		}



        public override List<Vector3> GetPoints()
        {
            return GetPoints(32);
        }

        /// <summary>
        /// 获取弧的中点
        /// </summary>
        public Vector3 GetMidPoint(bool IsClockwise = false)
        {
			Start = GetStartPoint();
			End = GetEndPoint();

			Vector3 midVector = new Vector3();
			// The parameter shadows the property. Counterclockwise, End − Start in degrees is made
			// non-negative by one add of 360, and Start is turned about Normal by half of it;
			// clockwise, End is turned by half of Start − End. Example: 0 to 3π/2 counterclockwise
			// gives 270°, so Start turns 135°.
			if (IsClockwise == false) {
				double thetadegree = (StartAngle * 180) / Math.PI;

				double theta = ((EndAngle * 180) / Math.PI) - thetadegree;
				if (theta < 0) {
					theta = theta + 360;
				}

				// Half the sweep, in radians, turns the start about the centre.
				var thetaHalf = theta / 2 * Math.PI / 180;
				midVector = new Matrix4().MakeRotationAxis(Normal, thetaHalf).MultiplyPoint(Start - Center) + Center;

			}
			else {
				double thetadegree = (EndAngle * 180) / Math.PI;

				double theta = ((StartAngle * 180) / Math.PI) - thetadegree;
				if (theta < 0) {
					theta = theta + 360;
				}

				var thetaHalf = theta / 2 * Math.PI / 180;
				midVector = new Matrix4().MakeRotationAxis(Normal, thetaHalf).MultiplyPoint(End - Center) + Center;
			}


			return midVector;
        }
        /// <summary>
        /// src must be an Arc3d, otherwise the cast gives null and the first member access throws.
        /// The vectors are cloned, but Start, End, ArcLength and the fixed division are not copied,
        /// so a clone finds its ends on demand.
        /// </summary>
        public override void Copy(Curve3d src)
        {
			Arc3d a = src as Arc3d;
			Center = a.Center.Clone();
			Radius = a.Radius;
			StartAngle = a.StartAngle;
			EndAngle = a.EndAngle;
			IsClockwise = a.IsClockwise;
			Normal = a.Normal.Clone();
			XAxis = a.XAxis.Clone();
		}

        public override Curve3d Clone()
        {
			Arc3d ret = new Arc3d();
			ret.Copy(this);
			return ret;
		}

        public override Curve3d Translate(Vector3 offset)
        {
			this.Center.Add(offset);
            return this;
        }
        /// <summary>
        /// Center turns about origin, while Normal and XAxis, being directions, take only the
        /// rotation.
        /// </summary>
        public override Curve3d RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
			Center.RotateRoundAxis(origin, axis, angle);
			Matrix4 m = new Matrix4().MakeRotationAxis(axis, angle);
			Normal.ApplyMatrix4(m);
			XAxis.ApplyMatrix4(m);
            return this;
        }

		public new Arc3d ApplyMatrix4(Matrix4 matrix)
		{
			return (Arc3d)ApplyMatrix4Core(matrix);
		}

		/// <summary>
		/// Normal and XAxis take the normal matrix, so a translation leaves them alone; they are
		/// not renormalized here.
		/// </summary>
		protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
		{
			Center.ApplyMatrix4(matrix);
			var matNomal = new Matrix3().GetNormalMatrix(matrix);
			Normal.ApplyMatrix3(matNomal);
			XAxis.ApplyMatrix3(matNomal);
			return this;
		}

        public override Curve2d ToCurve2d()
		{
			return new Arc2d(StartAngle, EndAngle, Center.ToVector2(), Radius, IsClockwise);
		}

		public override Curve2d ProjectToPlane(Plane plane,Vector3 direction =null)
		{
			if(direction == null) direction = -plane.Normal;
			// The absolute dot product is the cosine of the tilt between the planes when both
			// normals are unit length.
			var cosTheta = Math.Abs(Normal.Clone().Dot(plane.Normal));

			var projCenter = ProjectPointToPlane(Center, plane, direction);

			if (projCenter == null) return null;
            var uvCenter = Curve3d.PointToUV(projCenter, plane);

			// Near-parallel planes keep a circle: the start angle is read from the projected start
			// in plane UV, and the end is that plus or minus the sweep. Otherwise the minor radius
			// is Radius × cosine; example: radius 10 tilted 60° gives radii 10 and 5.
			if (cosTheta > 0.9999)
			{
				var startP = Curve3d.PointToUV(ProjectPointToPlane(GetStartPoint(), plane, direction), plane);
				var startAngle = Math.Atan2(startP.Y - uvCenter.Y, startP.X - uvCenter.X);
				return new Arc2d(startAngle, startAngle + GetThetaLength() * (IsClockwise ? -1 : 1), uvCenter, Radius, IsClockwise);
			}
			else
			{
				return ProjectAsEllipseArc(plane, direction, uvCenter, Math.Abs(Normal.Dot(plane.Normal)));
			}
		}

		private Curve2d ProjectAsEllipseArc(Plane plane,Vector3 direction,Vector2 uvCenter,double cosTheta)
		{
			//不等于90度的时候，求椭圆的纵轴
			var yAxis = Radius * cosTheta;
			var xAxis = Radius;

			Vector3 toXAxis = XAxis.Clone().Clone().ProjectOnPlane(plane.Normal).Normalize();
			var rotation = Math.Atan2(toXAxis.Y, toXAxis.X);

			return new Ellipse2d(uvCenter.X, uvCenter.Y, xAxis, yAxis, StartAngle, EndAngle, IsClockwise, rotation);
		}

		private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane,Vector3 direction)
		{
			// The point is pushed 1e6 units both ways along the direction to make a segment for
			// IntersectLine; null is returned when there is no hit.
			var cS = point.Clone().AddScaledVector(direction,1e6);
			Line3d vecLine = new Line3d(point.Clone().AddScaledVector(direction,-1e6), cS);
			return plane.IntersectLine(vecLine);
		}

		/// <summary>
		/// Swapping the angles and flipping the direction keeps the same points but runs them the
		/// other way; example: counterclockwise 0 → π/2 becomes clockwise π/2 → 0, and the sweep is
		/// still π/2.
		/// </summary>
		public override Curve3d Reverse()
		{
			this.IsClockwise = !IsClockwise;
			var endA = StartAngle;
			StartAngle = EndAngle;
			EndAngle = endA;
			return this;
		}






		/// <summary>
		/// 圆 终点在A
		/// </summary>
		/// <returns></returns>
		public static Vector2 ArcTangential(Vector3 center, Vector2 endP, bool clockwise = false)
        {
            // The vector from endP to center is turned a quarter turn, its sense set by clockwise,
            // so the result is a unit vector perpendicular to the radius at endP; the Z of center
            // is dropped.
            Vector2 tangential = new Vector2();
            //逆时针反向
            if (!clockwise)
            {
                tangential = Matrix3.RotateInRadian(-Math.PI / 2, endP).MultiplyPoint(center.Clone().ToVector2());
            }
            else
            {
                tangential = Matrix3.RotateInRadian(Math.PI / 2, endP).MultiplyPoint(center.Clone().ToVector2());
            }
            return (tangential - endP).Normalize();
        }

		public override double GetLength()
		{
			var dAngle = EndAngle - StartAngle;
			if (IsClockwise) {
				dAngle = Math.PI * 2 - dAngle;
			}
			return dAngle * Radius;
		}

		public override Vector3 GetStartTangent()
		{
			var angle = StartAngle;
			// (−sin, cos, 0) is the counterclockwise tangent in the local plane; clockwise arcs
			// negate it before the frame's normal matrix carries it to world space.
			Vector3 stan = new Vector3(-Math.Sin(angle), Math.Cos(angle), 0);
			if (IsClockwise) {
				stan.Negate();
			}
			stan.ApplyNormalMatrix(GetNormalMatrix());
			return stan;
		}

		public override Vector3 GetEndTangent()
		{
			var angle = EndAngle;
			Vector3 stan = new Vector3(-Math.Sin(angle), Math.Cos(angle), 0);
			if (IsClockwise) {
				stan.Negate();
			}
			stan.ApplyNormalMatrix(GetNormalMatrix());
			return stan;
		}

		/// <summary>
		/// The basis columns are XAxis, Normal × XAxis and Normal, written into the current
		/// thread's scratch matrices instead of new ones.
		/// </summary>
		private Matrix3 GetNormalMatrix() {
			var xAxis = XAxis;
			var zAxis = Normal.Clone().Cross(xAxis);
			var yAxis = Normal;
			var center = Center;
			var ctx = ThreadContext.GetCurrThreadContext();
			var ooth =  ctx.Matrix4Ctx._m1.MakeBasis(xAxis, zAxis, yAxis);
			return ctx.Matrix3Ctx._m3.GetNormalMatrix(ooth);
		}
		private Matrix4 GetTransMatrix() {
			//WCS与OCS的转换矩阵， OCS中心点为WCS的原点
			//构建Wcs与Ocs的转换矩阵，默认坐标原点在圆心点
			var xAxis = XAxis;
			var zAxis = Normal.Clone().Cross(xAxis);
			var yAxis = Normal;
			var center = Center;
			var ctx = ThreadContext.GetCurrThreadContext();
			var ooth = ctx.Matrix4Ctx._m1.MakeBasis(xAxis, zAxis, yAxis);
			ooth.SetPosition(Center);
			return ooth;
		}

		public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
		{
			// The angle runs from StartAngle by the direction-aware sweep, as GetPoints does, and a
			// clockwise arc turns back by it.
			var angle = StartAngle + u * GetThetaLength();
			//不建议有调用者拿到方向
			if (IsClockwise) {
				angle = StartAngle - u * GetThetaLength();
			}

			// A supplied target is overwritten and returned, which saves an allocation.
			var vect = optioinTarget ?? new Vector3();
			vect.Set(Radius * Math.Cos(angle), Radius * Math.Sin(angle), 0);
			vect.ApplyMatrix4(GetTransMatrix());
			return vect;
		}


		public override bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
		{
			parameter = 0;
			// A null point or a radius of 1e-8 or less gives false, with parameter left at 0.
			if (point == null || Radius <= 1e-8) {
				return false;
			}

			Vector3 normal = (Normal?.Clone().Normalize()) ?? Vector3.ZAxis;
			Vector3 xAxis = (XAxis?.Clone().Normalize()) ?? Vector3.XAxis;
			Vector3 yAxis = normal.Clone().Cross(xAxis).Normalize();
			Vector3 local = point.Clone().Sub(Center);
			double x = local.Dot(xAxis);
			double y = local.Dot(yAxis);
			// The point is projected onto the plane of XAxis and Normal × XAxis, with world axes
			// standing in for missing frame vectors, and its angle is brought into [0, 2π); the
			// centre maps to 0.
			double angle = x == 0.0 && y == 0.0 ? 0.0 : Math.Atan2(y, x);
			if (angle < 0.0) {
				angle += Math.PI * 2.0;
			}

			parameter = ParameterAtAngle(angle, clampToCurve);
			return true;
		}

		private double ParameterAtAngle(double angle, bool clampToCurve)
		{
			// The arc runs from StartAngle by the direction-aware sweep, negated for a clockwise
			// arc, as in GetPointAt.
			var sweep = IsClockwise ? -GetThetaLength() : GetThetaLength();
			if (Math.Abs(sweep) <= 1e-12) {
				return 0.0;
			}

			var bestParameter = 0.0;
			var bestAngleDistance = double.MaxValue;

			// Five whole-turn shifts of the angle are tried, and the one whose parameter lies
			// nearest [0, 1], measured in radians along the arc, wins; unclamped, every distance
			// is 0, so shift −2 is kept. Example: start 0, counterclockwise end π/2, angle 3π/2:
			// shift 0 gives 3 at distance π, and shift −1 gives −1 at distance π/2, so parameter 0
			// wins.
			for (int wrapIndex = -2; wrapIndex <= 2; wrapIndex++) {
				double currentTerm = (angle + wrapIndex * Math.PI * 2.0 - StartAngle) / sweep;
				var clampedParameter = clampToCurve ? MathEx.Clamp(currentTerm, 0.0, 1.0) : currentTerm;
				var angleDistance = Math.Abs(currentTerm - clampedParameter) * Math.Abs(sweep);
				if (angleDistance < bestAngleDistance) {
					bestAngleDistance = angleDistance;
					bestParameter = clampedParameter;
				}
			}

			return bestParameter;
		}

		public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
		{
			var angle = StartAngle + u * GetThetaLength();
			//不建议有调用者拿到方向
			if (IsClockwise) {
				angle = StartAngle - u * GetThetaLength();
			}

			Vector3 stan = new Vector3(-Math.Sin(angle), Math.Cos(angle), 0);
			// A clockwise arc runs against the counterclockwise tangent, as in GetStartTangent.
			if (IsClockwise) {
				stan.Negate();
			}

			stan.ApplyNormalMatrix(GetNormalMatrix());
			return stan;

		}

		/// <summary>
		/// The cached Start, End and ArcLength are not compared, and a non-Arc3d gives false.
		/// </summary>
		public override bool Equals(Curve3d obj)
		{
			var arc = obj as Arc3d;
			if (arc == null) return false;

			return Center.Equals(arc.Center) && Radius.FloatEQ(arc.Radius) &&
				   StartAngle.FloatEQ(arc.StartAngle) && EndAngle.FloatEQ(arc.EndAngle) &&
				   Normal.Equals(arc.Normal) && XAxis.Equals(arc.XAxis) &&
				   IsClockwise == arc.IsClockwise;
		}

	}
}
