/*
 * Joins a region path's start to a vertex and orders the paths that leave that vertex. Each
 * covertex sits in a doubly linked chain through m_pPrevious and m_pNext, and setPrevious and
 * setNext update both sides of a link. On construction it registers itself as its path's start
 * covertex and copies the path's start derivatives. angle() and curvature() compute lazily and
 * cache in fields whose initial values mean "not yet computed". classify first compares angles,
 * then breaks ties through shared path ends, shrinking neighbourhood circles, centres of curvature
 * or separation points, and it may overwrite the cached derivatives, angles and curvature of both
 * covertices.
 */
using System;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
	///-----------------------------------------------------------------------------------------
	///
	/// RegionCovertex Class
	///
	///-----------------------------------------------------------------------------------------
	/// <summary>
	/// 区域顶点关联类
	/// </summary>
	class RegionCovertex : RegionObject
	{
		#region Other Definitions

		/// <summary>
		/// 邻域向量距离
		/// </summary>
		private const double detla = 0.0001;

		/// <summary>
		/// 区域轮廓顶点关联位置状态
		/// </summary>
		public enum Location
		{
			/// <summary>
			/// 开始
			/// </summary>
			kStart,
			/// <summary>
			/// 终点
			/// </summary>
			kEnd
		};

		/// <summary>
		/// 顶点位置状态
		/// </summary>
		public enum PositionClass
		{
			/// <summary>
			/// 领先
			/// </summary>
			kInfront,
			/// <summary>
			/// 落后
			/// </summary>
			kBehind,
			/// <summary>
			/// 正对
			/// </summary>
			kCoinstance
		};

		#endregion

		#region Private Variables

		/// <summary>
		/// 唯一识别号
		/// </summary>

		private int m_Identity;

		/// <summary>
		/// 第一个区域轮廓
		/// </summary>
		private RegionPath m_pPath;

		/// <summary>
		/// 之前顶点关联
		/// </summary>
		private RegionCovertex m_pPrevious;

		/// <summary>
		/// 下一个顶点关联
		/// </summary>
		private RegionCovertex m_pNext;

		/// <summary>
		/// 顶点
		/// </summary>
		private RegionVertex m_pVertex;

		/// <summary>
		/// 区域轮廓顶点关联位置
		/// </summary>
		private Location m_Location;

		/// <summary>
		/// 起始点的一阶导射矢量
		/// </summary>
		private RegionVector2D m_FirstDeriv = new RegionVector2D();

		/// <summary>
		/// 起始点的二阶导射矢量
		/// </summary>
		private RegionVector2D m_SecondDeriv = new RegionVector2D();

		/// <summary>
		/// 终点与绝对起始点的射线夹角
		/// </summary>
		private Double m_Angle = -1e+006;

		/// <summary>
		/// 终点的曲率
		/// </summary>
		private double m_Curvature = -1.0;

		#endregion

		#region Constructors / Destructor

		/// <summary>
		/// 顶点关联构造函数
		/// </summary>
		/// <param name="pPath"></param> 区域轮廓路径
		/// <param name="pVertex"></param> 区域轮廓顶点
		public RegionCovertex(RegionPath pPath, RegionVertex pVertex)
		{
			// With no predecessor the covertex forms a one-element ring, linked to itself in both
			// directions.
			m_pPrevious = this;

			m_pNext = this;

			m_pPath = pPath;

			m_Location = Location.kStart;

			m_pVertex = pVertex;

			// The shared static counter is pre-incremented, so each construction advances it by
			// one and takes the new value.
			m_Identity = ++RegionObjectIds.s_CovertexId;

			// The path learns about this covertex and the start derivatives are copied before any
			// angle or curvature query; a null path throws, so construction never completes
			// without a path.
			if (pPath != null)
			{
				pPath.setStartCovertex(this);

				pPath.getStartDerivatives(ref m_FirstDeriv, ref m_SecondDeriv);
			}
			else
			{
				throw new NullReferenceException();
			}
		}

		/// <summary>
		/// 顶点关联构造函数
		/// </summary>
		/// <param name="pPath"></param> 区域轮廓路径
		/// <param name="pVertex"></param> 区域轮廓顶点
		/// <param name="pPrevious"></param> 之前顶点关联
		public RegionCovertex(RegionPath pPath, RegionVertex pVertex, RegionCovertex pPrevious)
		{
			m_pPrevious = pPrevious;

			// Both links point at pPrevious here; the setNext call below then points pPrevious
			// forward to this covertex and sets m_pPrevious to pPrevious again.
			m_pNext = pPrevious;

			m_pPath = pPath;

			m_Location = Location.kStart;

			m_pVertex = pVertex;

			m_Identity = ++RegionObjectIds.s_CovertexId;

			if (pPath != null)
			{
				pPath.setStartCovertex(this);

				pPath.getStartDerivatives(ref m_FirstDeriv, ref m_SecondDeriv);
			}
			else
			{
				throw new NullReferenceException();
			}

			// A null pPrevious leaves both links null.
			if (pPrevious != null)
			{
				pPrevious.setNext(this);
			}
		}

		/// <summary>
		/// 拷贝构造函数
		/// </summary>
		/// <param name="pVertex"></param>
		public RegionCovertex(RegionCovertex pVertex)
		{
			SelfCopyOperator(pVertex);
		}

		/// <summary>
		/// 拷贝内容
		/// </summary>
		/// <param name="source"></param>
		public void SelfCopyOperator(RegionCovertex source)
		{
			throw new InvalidOperationException();
		}
        #endregion

        #region 公共方法

        /// <summary>
        /// 返回唯一识别号
        /// </summary>
        /// <returns></returns>
        public int identity()
		{
			return m_Identity;
		}

        /// <summary>
        /// 返回对象类型
        /// </summary>
        /// <returns></returns>
        public virtual RegionObject.ClassType type()
		{
			return RegionObject.ClassType.kCovertex;
		}

		/// <summary>
		/// 设置区域轮廓
		/// </summary>
		/// <param name="pPath"></param>
		public void setPath(RegionPath pPath)
		{
			m_pPath = pPath;
		}

		/// <summary>
		/// 返回区域轮廓
		/// </summary>
		/// <returns></returns>
		public RegionPath path()
		{
			return m_pPath;
		}

		/// <summary>
		/// 设置之前顶点关联
		/// </summary>
		/// <param name="pCovertex"></param>
		public void setPrevious(RegionCovertex pCovertex)
		{
			// The link is set on both sides: the given covertex's next becomes this one, while its
			// former neighbours keep their own links.
			m_pPrevious = pCovertex;

			if (pCovertex != null)
			{
				pCovertex.m_pNext = this;
			}
		}

		/// <summary>
		/// 返回之前顶点关联
		/// </summary>
		/// <returns></returns>
		public RegionCovertex previous()
		{
			return m_pPrevious;
		}

		/// <summary>
		/// 设置顶点
		/// </summary>
		/// <param name="pVertex"></param>
		public void setVertex(RegionVertex pVertex)
		{
			m_pVertex = pVertex;
		}

		/// <summary>
		/// 返回区域轮廓顶点
		/// </summary>
		/// <returns></returns>
		public RegionVertex vertex()
		{
			return m_pVertex;
		}

		/// <summary>
		/// 设置之后顶点关联
		/// </summary>
		/// <param name="pCovertex"></param>
		public void setNext(RegionCovertex pCovertex)
		{
			// The mirror of setPrevious: the given covertex's previous becomes this one, and other
			// neighbours are not touched.
			m_pNext = pCovertex;

			if (pCovertex != null)
			{
				pCovertex.m_pPrevious = this;
			}
		}

		/// <summary>
		/// 返回区域轮廓顶点
		/// </summary>
		/// <returns></returns>
		public RegionCovertex next()
		{
			return m_pNext;
		}

		/// <summary>
		/// 设置倾斜角
		/// </summary>
		/// <param name="angle"></param>
		/// <param name="bRounding"></param>
		public void setAngle(double angle, bool bRounding = true)
		{
			// With bRounding the angle is folded into [0, 2π): -π/2 becomes 3π/2 and 7 becomes
			// about 0.717, and a value within 0.000005 of 2π, 2π itself included, snaps to 0.
			m_Angle = angle;

			if (bRounding)
			{
				while (m_Angle < 0.0)
				{
					m_Angle += Math.PI * 2.0;
				}

				while (m_Angle > Math.PI * 2.0)
				{
					m_Angle -= Math.PI * 2.0;
				}

				if (CommonTol.EqualDouble(m_Angle, Math.PI * 2.0, 0.000005))
				{
					m_Angle = 0.0;
				}
			}
		}

		/// <summary>
		/// 返回倾斜角
		/// </summary>
		/// <param name="tr"></param>
		/// <returns></returns>
		public double angle(RegionMatrix2D tr = null)
		{
			// Computed only on the first call, while the sentinel is still set; tr affects only
			// that first computation, and later calls return the cached angle whatever tr is
			// passed.
			if (m_Angle == -1e+06)
			{
				RegionVector2D regionVector2D = new RegionVector2D(m_FirstDeriv);

				if (tr != null)
				{
					regionVector2D.transformBy(tr);
				}

				double vectorAngle = regionVector2D.angle();

				setAngle(vectorAngle);
			}

			return m_Angle;
		}

		/// <summary>
		/// 返回曲率
		/// </summary>
		/// <returns></returns>
		public double curvature()
		{
			// Lazy evaluation: the cached value is reused once it is non-negative.
			if (m_Curvature < 0.0)
			{
				if (m_pPath != null)
				{
					// Curvature is evaluated at the start parameter of the path's first segment,
					// matching the start derivatives copied in the constructor.
					RegionSegment regionSegment = m_pPath.firstSegment();

					//计算曲率
					RegionPointOnCurve regionPointOnCurve = new RegionPointOnCurve(regionSegment.geometry(), regionSegment.start());

					if (!regionPointOnCurve.curvature(ref m_Curvature))
					{
						m_Curvature = 0.0;
					}
				}
				else
				{
					throw new NullReferenceException();
				}
			}

			return m_Curvature;
		}

		/// <summary>
		/// 返回起始点的一阶导射矢量
		/// </summary>
		/// <returns></returns>
		public RegionVector2D firstDerivative()
		{
			return m_FirstDeriv;
		}

		/// <summary>
		/// 返回起始点的二阶导射矢量
		/// </summary>
		/// <returns></returns>
		public RegionVector2D secondDerivative()
		{
			return m_SecondDeriv;
		}

		#endregion

		#region Advanced Member Functions

		/// <summary>
		/// 判断另一顶点关联相对于本顶点关联的位置（领先、落后或正对）
		/// </summary>
		/// <param name="pCovertex"></param>
		/// <param name="tr"></param>
		/// <param name="tol"></param>
		/// <returns></returns>
		public PositionClass classify(RegionCovertex pCovertex, RegionMatrix2D tr, double tol = 1e-09)
		{
			// Fast path on angles alone: the other covertex is in front when its angle is smaller
			// by more than tol. This side reads m_Angle directly, so this covertex's angle must
			// already have been computed, for instance by an earlier angle(tr) call.
			if (pCovertex.angle(tr) < m_Angle - tol)
			{
				return PositionClass.kInfront;
			}

			if (pCovertex.angle(tr) > m_Angle + tol)
			{
				return PositionClass.kBehind;
			}

			Double num;
			Double num2;

			// For paths ending at the same vertex, the shorter path goes first to
			// classifyTangencyPathsPosition. With lengths 5 and 8, this path goes first and the
			// result is used as is. With 8 and 5, the other path goes first, so kInfront and
			// kBehind are swapped to express the result from this covertex's side.
			if (pCovertex.m_pPath.endVertex() == m_pPath.endVertex())
			{
				//获取轮廓路径的长度
				num = m_pPath.length();

				num2 = pCovertex.m_pPath.length();

				if (num < num2)
				{
					return classifyTangencyPathsPosition(m_pPath, pCovertex.m_pPath, false, tol);
				}

				// Lengths equal within 1e-10 also reach this call, with bEqualLength set.
				PositionClass positionClass = classifyTangencyPathsPosition(pCovertex.m_pPath, m_pPath, CommonTol.EqualDouble(num, num2, 1e-10), tol);

				if (positionClass == PositionClass.kInfront)
				{
					return PositionClass.kBehind;
				}
				else if (positionClass == PositionClass.kBehind)
				{
					return PositionClass.kInfront;
				}
				else
				{
					return PositionClass.kCoinstance;
				}
			}

			//否则，检查是否存在区域轮廓路径的终点相互交叉
			//在某个距离添加一个邻域点

			RegionPoint2D otherEnd = pCovertex.m_pPath.endVertex().point();

			RegionPoint2D thisEnd = m_pPath.endVertex().point();

			RegionPoint2D vertexPoint = pCovertex.vertex().point();

			double val = vertexPoint.distanceTo(otherEnd);

			double val2 = vertexPoint.distanceTo(thisEnd);

			// The radius is 95% of the nearer path end, measured from the other covertex's vertex,
			// and capped at 3. Distances 10 and 4 give 3.8, which is capped to 3. Distances 2 and
			// 4 give 1.9.
			double searchRadius = 0.95 * Math.Min(val, val2);

			if (searchRadius > 3.0)
			{
				searchRadius = 3.0;
			}

			RegionPoint2D searchRange = new RegionPoint2D();

			RegionPoint2D searchRange2 = new RegionPoint2D();

			//如果这两个邻域点存在，就用邻域点作为射线 
			if (findNeighthoodPathPoints(pCovertex.m_pPath, m_pPath, searchRadius, ref searchRange, ref searchRange2))
			{
				RegionVector3D otherRay = new RegionVector3D(searchRange.x - vertexPoint.x, searchRange.y - vertexPoint.y, 0.0);

				RegionVector3D thisRay = new RegionVector3D(searchRange2.x - vertexPoint.x, searchRange2.y - vertexPoint.y, 0.0);

				// The z of otherRay × thisRay is positive when thisRay turns counterclockwise from
				// otherRay, which means kInfront; zero means both neighbourhood points are
				// collinear with the vertex.
				Double turnZ = otherRay.crossProduct(thisRay).dotProduct(RegionVector3D.kZAxis());

				if (turnZ > 0.0)
				{
					return PositionClass.kInfront;
				}

				if (turnZ < 0.0)
				{
					return PositionClass.kBehind;
				}

				return PositionClass.kCoinstance;
			}

			num = 0.0;

			num2 = 0.0;

			RegionPoint2D point = m_pVertex.point();

			// Straightness uses the same tol as the angle comparisons.
			bool isStraight = CommonTol.isZero(curvature(), tol);

			bool otherIsStraight = CommonTol.isZero(pCovertex.curvature(), tol);

			//如果有一个路径是直线的话
			if (isStraight && !otherIsStraight)
			{
				num2 = pCovertex.firstDerivative().lengthSqrd();

				num = pCovertex.firstDerivative().x * pCovertex.secondDerivative().y - pCovertex.firstDerivative().y * pCovertex.secondDerivative().x;

				// A zero cross of first and second derivative gives no finite centre of curvature,
				// so the division below cannot proceed.
				if (CommonTol.isZero(num, tol))
				{
					throw new InvalidOperationException();
				}

				// The centre of curvature is point + (-y', x')·|d|²/(x'y''-y'x''). For d=(1,0) and
				// dd=(0,2), the cross is 2 and |d|² is 1, so the centre lies at offset (0, 0.5).
				// The centre is placed from this covertex's vertex point.
				RegionPoint2D otherCentre = new RegionPoint2D(point.x - pCovertex.firstDerivative().y * num2 / num, point.y + pCovertex.firstDerivative().x * num2 / num);

				// This is minus the z cross of this tangent and the vector to the other centre.
				// With d=(1,0) and offset (0, 0.5) it gives -0.5, so a curved path bending left of
				// this straight tangent is kBehind.
				if (firstDerivative().y * (otherCentre.x - point.x) - firstDerivative().x * (otherCentre.y - point.y) < 0.0)
				{
					return PositionClass.kBehind;
				}

				return PositionClass.kInfront;
			}
			else if (!isStraight && otherIsStraight)
			{
				num2 = firstDerivative().lengthSqrd();

				num = firstDerivative().x * secondDerivative().y - firstDerivative().y * secondDerivative().x;

				if (CommonTol.isZero(num, tol))
				{
					throw new DivideByZeroException();
				}

				RegionPoint2D centre = new RegionPoint2D(point.x - firstDerivative().y * num2 / num, point.y + firstDerivative().x * num2 / num);

				RegionVector2D toCentre = new RegionVector2D(centre.x - point.x, centre.y - point.y);

				// Here it is this path that bends: its centre to the left of its own tangent
				// (positive cross) makes the other, straight path kInfront.
				if (firstDerivative().x * toCentre.y - firstDerivative().y * toCentre.x > 0.0)
				{
					return PositionClass.kInfront;
				}

				return PositionClass.kBehind;
			}

			//如果两个路径都有弧度的话
			if (!isStraight && !otherIsStraight)
			{
				num2 = firstDerivative().lengthSqrd();

				num = firstDerivative().x * secondDerivative().y - firstDerivative().y * secondDerivative().x;

				if (CommonTol.isZero(num, tol))
				{
					throw new DivideByZeroException();
				}

				RegionPoint2D centre = new RegionPoint2D(point.x - firstDerivative().y * num2 / num, point.y + firstDerivative().x * num2 / num);

				RegionVector2D toCentre = new RegionVector2D(centre.x - point.x, centre.y - point.y);

				// val3 and otherSide are each minus tangent × to-centre, so their signs show which
				// side each path bends towards.
				double val3 = firstDerivative().y * toCentre.x - firstDerivative().x * toCentre.y;

				num2 = pCovertex.firstDerivative().lengthSqrd();

				num = pCovertex.firstDerivative().x * pCovertex.secondDerivative().y - pCovertex.firstDerivative().y * pCovertex.secondDerivative().x;

				if (CommonTol.isZero(num, tol))
				{
					throw new DivideByZeroException();
				}

				RegionPoint2D otherCentre = new RegionPoint2D(point.x - pCovertex.firstDerivative().y * num2 / num, point.y + pCovertex.firstDerivative().x * num2 / num);

				Double otherSide = pCovertex.firstDerivative().y * (otherCentre.x - point.x) - pCovertex.firstDerivative().x * (otherCentre.y - point.y);

				// The same sign means both bend to the same side, and the more curved other path
				// is in front; otherwise the other path's side alone decides.
				if (val3 * otherSide > 0.0)
				{
					// Compares with the cached field, so curvature() is expected to have filled
					// m_Curvature above via isStraight.
					if (pCovertex.curvature() > m_Curvature)
					{
						return PositionClass.kInfront;
					}
					return PositionClass.kBehind;
				}
				else if (otherSide < 0.0)
				{
					return PositionClass.kBehind;
				}

				return PositionClass.kInfront;
			}

			//对于接合点的一般情况，我们假设两个路径被充分重叠
			//那么，立即在它们之后的两点之间的夹角是最大的
			RegionVector2D thisDeriv = new RegionVector2D();

			RegionVector2D otherDeriv = new RegionVector2D();

			RegionPath thisPath = m_pPath;

			RegionPath otherPath = pCovertex.m_pPath;

			// Only two straight paths reach this point, because every other curvature combination
			// above either returned or threw.
			if (thisPath != null && otherPath != null)
			{
				//判断路径是否存在完全重叠 
				if (thisPath.isFullOverlapWith(otherPath))
				{
					RegionSegment thisSegment = thisPath.secondSegment();

					RegionSegment otherSegment = otherPath.secondSegment();

					if (thisSegment != null && otherSegment != null)
					{
						// Fully overlapping paths agree over their first segments, so derivatives
						// are sampled detla into each second segment; a null second segment on
						// either path ends in kCoinstance.
						thisSegment.evalPoint(thisSegment.start() + detla, ref thisDeriv);

						otherSegment.evalPoint(otherSegment.start() + detla, ref otherDeriv);

						// Only derivatives that differ in direction replace the cached first
						// derivative, angle and curvature of both covertices; curvature is taken
						// 1e-06 past each second segment's start, and tr is applied before the
						// angles are read.
						if (!thisDeriv.isCodirectionalTo(otherDeriv))
						{
							m_FirstDeriv = thisDeriv;

							if (tr != null)
							{
								thisDeriv.transformBy(tr);
							}

							m_Angle = thisDeriv.angle();

							RegionPointOnCurve thisPointOnCurve = new RegionPointOnCurve(thisSegment.geometry(), thisSegment.start() + 1e-06);

							thisPointOnCurve.curvature(ref m_Curvature);

							pCovertex.m_FirstDeriv = otherDeriv;

							if (tr != null)
							{
								otherDeriv.transformBy(tr);
							}

							pCovertex.m_Angle = otherDeriv.angle();

							RegionPointOnCurve otherPointOnCurve = new RegionPointOnCurve(otherSegment.geometry(), otherSegment.start() + 1e-06);

							otherPointOnCurve.curvature(ref pCovertex.m_Curvature);
						}

						// With codirectional derivatives the earlier cached angles are compared,
						// and a difference within tol falls through to kCoinstance.
						if (pCovertex.m_Angle < m_Angle - tol)
						{
							return PositionClass.kInfront;
						}

						if (pCovertex.m_Angle > m_Angle + tol)
						{
							return PositionClass.kBehind;
						}
					}
				}
				else
				{
					//否则，试图寻找可以用来测量角度的分割点 
					RegionPoint2D separationPoint = new RegionPoint2D();

					// Without full overlap, a separation point supplies one derivative per path.
					// These replace both covertices' cached derivatives and angles, leave
					// curvature as it was, and are compared with tol.
					if (thisPath.findSeparationPoint(otherPath, tol, ref separationPoint, ref thisDeriv, ref otherDeriv))
					{
						m_FirstDeriv = thisDeriv;

						if (tr != null)
						{
							thisDeriv.transformBy(tr);
						}

						m_Angle = thisDeriv.angle();

						pCovertex.m_FirstDeriv = otherDeriv;

						if (tr != null)
						{
							otherDeriv.transformBy(tr);
						}

						pCovertex.m_Angle = otherDeriv.angle();

						if (pCovertex.m_Angle < m_Angle - tol)
						{
							return PositionClass.kInfront;
						}

						if (pCovertex.m_Angle > m_Angle + tol)
						{
							return PositionClass.kBehind;
						}

						return PositionClass.kCoinstance;
					}
				}
			}

			// Reached when a path is null, no separation point is found, or the overlap comparison
			// stays within tol.
			return PositionClass.kCoinstance;
		}

		/// <summary>
		/// 设定顶点关联路径的位置
		/// </summary>
		/// <param name="location"></param>
		public void setLocation(Location location)
		{
			m_Location = location;
		}

		/// <summary>
		/// 判断是否为路径起始点
		/// </summary>
		/// <returns></returns>
		public bool isStartCovertex()
		{
			return m_Location == Location.kStart;
		}

		/// <summary>
		/// 判断是否为路径终点
		/// </summary>
		/// <returns></returns>
		public bool isEndCovertex()
		{
			return m_Location == Location.kEnd;
		}

		#endregion

		#region Private Member Functions

		/// <summary>
		/// 查找邻域路径
		/// </summary>
		/// <param name="pPath1"></param>
		/// <param name="pPath2"></param>
		/// <param name="searchRange"></param>
		/// <param name="pointOnPath1"></param>
		/// <param name="pointOnPath2"></param>
		/// <returns></returns>
		private static bool findNeighthoodPathPoints(RegionPath pPath1, RegionPath pPath2, double searchRange, ref RegionPoint2D pointOnPath1, ref RegionPoint2D pointOnPath2)
		{
			// Only paths that share a non-null start vertex are probed; otherwise the result is
			// false.
			bool result = false;

			if (pPath1.startVertex() != null && pPath1.startVertex() == pPath2.startVertex())
			{
				//定义迭代次数
				int j = 0;
				int count = 10;

				//定义圆弧范围 
				RegionCircArc regionCircArc = new RegionCircArc(pPath1.startVertex().point(), searchRange);

				// Up to 10 circles centred on the shared start are tried, each with 0.9 of the
				// previous radius (3, 2.7, 2.43, ...), until both paths cross a circle at points
				// less than 0.5 apart. The result is true once any circle crosses both paths, even
				// if a later circle misses or the tries run out.
				for (; j < count; j++)
				{
					if (!(pPath1.getFirstIntersection(regionCircArc, ref pointOnPath1) && pPath2.getFirstIntersection(regionCircArc, ref pointOnPath2)))
					{
						//如果没有交集，就跳出
						break;
					}

					result = true;

					if (pointOnPath1.distanceTo(pointOnPath2) < 0.5)
					{
						break;
					}

					//缩小圆弧半径 
					regionCircArc.setRadius(0.9 * regionCircArc.radius());

				}
			}

			return result;
		}

		/// <summary>
		/// 分类切线路径位置
		/// </summary>
		/// <param name="pShorterPath"></param>
		/// <param name="pLongerPath"></param>
		/// <param name="bEqualLength"></param>
		/// <param name="tol"></param>
		/// <returns></returns>
		private PositionClass classifyTangencyPathsPosition(RegionPath pShorterPath, RegionPath pLongerPath, bool bEqualLength, double tol)
		{
			// Stays kCoinstance unless a tested point of the shorter path lies farther than tol
			// from the longer path.
			PositionClass positionClass = PositionClass.kCoinstance;

			//取样精度
			double sampleTol = 1e-05;

			RegionPoint2D vertexPoint = pShorterPath.startVertex().point();

			CommonArray<RegionPoint2D> commonArray = new CommonArray<RegionPoint2D>();

			RegionPoint2D point = new RegionPoint2D();

			RegionPoint2D regionPoint2D2 = new RegionPoint2D();

			RegionPoint2D midPoint = new RegionPoint2D();

			RegionPoint2D longerPoint = new RegionPoint2D();

			Double distance = 0.0;

			//获取取样点 
			pShorterPath.getSamplePoints(sampleTol, ref commonArray);

			//如果分割点数为 2，获取两端点位置
			if (commonArray.size() == 2 | bEqualLength)
			{
				int j = 0;

				// Equal lengths get one try and other paths up to 10; a midpoint within tol of the
				// longer path uses up a try without deciding.
				int tryCount = bEqualLength ? 1 : 10;

				while (j < tryCount)
				{
					pShorterPath.getEndPoints(ref point, ref regionPoint2D2);

					midPoint = RegionPoint2D.middlePoint(point, regionPoint2D2);

					longerPoint = pLongerPath.closestPointTo(midPoint, ref distance);

					//计算长路径上的与短路径部分顶点距离
					if (distance > tol)
					{
						RegionVector3D shorterRay = new RegionVector3D(midPoint.x - vertexPoint.x, midPoint.y - vertexPoint.y, 0.0);

						RegionVector3D longerRay = new RegionVector3D(longerPoint.x - vertexPoint.x, longerPoint.y - vertexPoint.y, 0.0);

						//叉乘算出两个向量的夹角
						Double turnZ = shorterRay.crossProduct(longerRay).dotProduct(RegionVector3D.kZAxis());

						//计算长向量在时钟 12 的哪个方向，落后还是领先
						if (turnZ > 0.0)
						{
							positionClass = PositionClass.kBehind;
							break;
						}

						if (!(turnZ < 0.0))
						{
							break;
						}

						positionClass = PositionClass.kInfront;
						break;
					}
					//如果计算长路径部分的顶点
					point = vertexPoint;

					j++;
				}

			}
			else
			{
				//计算样本点数的中间值
				int midIndex = (int)Math.Floor(commonArray.size() / 2.0);

				//如果是等长边，就取短边的中间点
				if (bEqualLength)
				{
					RegionPoint2D edgePoint = commonArray[midIndex];
					//长边上与边中点最近的点 
					longerPoint = pLongerPath.closestPointTo(edgePoint, ref distance);

					//如果存在，就同上方判断
					if (!CommonTol.isZero(distance, tol))
					{
						RegionVector3D shorterRay = new RegionVector3D(edgePoint.x - vertexPoint.x, edgePoint.y - vertexPoint.y, 0.0);

						RegionVector3D longerRay = new RegionVector3D(longerPoint.x - vertexPoint.x, longerPoint.y - vertexPoint.y, 0.0);

						Double turnZ = shorterRay.crossProduct(longerRay).dotProduct(RegionVector3D.kZAxis());

						if (turnZ > 0.0)
						{
							positionClass = PositionClass.kBehind;
						}
						else if (turnZ < 0.0)
						{
							positionClass = PositionClass.kInfront;
						}
					}
				}
				else
				{
					//否则从中点到倒数第二个点
					for (int k = midIndex; k < commonArray.size() - 1; k++)
					{
						regionPoint2D2 = commonArray[k];

						//长边上与边中点最近的点 
						longerPoint = pLongerPath.closestPointTo(regionPoint2D2, ref distance);

						if (distance > tol)
						{
							RegionVector3D shorterRay = new RegionVector3D(regionPoint2D2.x - vertexPoint.x, regionPoint2D2.y - vertexPoint.y, 0.0);

							RegionVector3D longerRay = new RegionVector3D(longerPoint.x - vertexPoint.x, longerPoint.y - vertexPoint.y, 0.0);

							Double turnZ = shorterRay.crossProduct(longerRay).dotProduct(RegionVector3D.kZAxis());

							if (turnZ > 0.0)
							{
								positionClass = PositionClass.kBehind;
								break;
							}

							if (!(turnZ < 0.0))
							{
								break;
							}

							positionClass = PositionClass.kInfront;
							break;
						}
					}
				}
			}

			return positionClass;
		}

		#endregion
	}
}
