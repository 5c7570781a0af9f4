/*
 * A mutable double-precision 3D vector whose components sit in a three-element array, reached
 * through x, y, z and an indexer. Methods such as set, setToProduct, setToSum, negate, normalize
 * and transformBy change this instance and return it for chaining, while the operators and normal
 * build new vectors. Tolerance tests take an optional CommonTol, fall back to
 * CommonTol.GlobalTol(), and compare lengths or cosines against equalVector(). Overloads with a
 * ref flag report degenerate input instead of throwing: 2 when this vector is too short, 3 when
 * the other vector is, or when a projection direction lies in the plane.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    ///  表示三维向量
    ///  三分量保存在数组中
    ///  可用标准整数下标引用结构中的各分量
    /// </summary>
    class RegionVector3D
    {
        #region 字段
        /// <summary>
        /// 三分量保存在数组中
        /// </summary>
        private double[] m_Components = new double[3];

        #endregion
        /// <summary>
        /// Returns a new zero vector on every call, so callers may modify the result freely; the
        /// kXAxis, kYAxis and kZAxis factories likewise return fresh unit vectors.
        /// </summary>
        public static RegionVector3D kIdentity()
        {
            return new RegionVector3D(0.0, 0.0, 0.0);
        }
        public static RegionVector3D kXAxis()
        {
            return new RegionVector3D(1.0, 0.0, 0.0);
        }
        public static RegionVector3D kYAxis()
        {
            return new RegionVector3D(0.0, 1.0, 0.0);
        }
        public static RegionVector3D kZAxis()
        {
            return new RegionVector3D(0.0, 0.0, 1.0);
        }
        /// <summary>
        /// 分量 x
        /// </summary>
        public double x
        {
            get
            {
                return this.m_Components[0];
            }
            set
            {
                this.m_Components[0] = value;
            }
        }

        /// <summary>
        /// 分量 y
        /// </summary>
        public double y
        {
            get
            {
                return this.m_Components[1];
            }
            set
            {
                this.m_Components[1] = value;
            }
        }

        /// <summary>
        /// 分量 z
        /// </summary>
        public double z
        {
            get
            {
                return this.m_Components[2];
            }
            set
            {
                this.m_Components[2] = value;
            }
        }
        /// <summary>
        /// 索引器
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public double this[int index]
        {
            get
            {
                // Index 0 maps to x, 1 to y and 2 to z; any other index, including a negative one,
                // throws IndexOutOfRangeException.
                if (index >= 0 && index < this.m_Components.Length)
                {
                    return this.m_Components[index];
                }
                else
                {
                    throw new System.IndexOutOfRangeException("Index out of range");
                }
            }
            set
            {
                if (index >= 0 && index < this.m_Components.Length)
                {
                    this.m_Components[index] = value;
                }
                else
                {
                    throw new System.IndexOutOfRangeException("Index out of range");
                }
            }
        }
        /// <summary>
        /// NewCopyOperator函数
        /// </summary>
        /// <param name="scale"></param>
        /// <returns></returns>
        public RegionVector3D NewCopyOperator(double scale)
        {
            // Ignores this instance entirely and returns a new vector whose three components all
            // equal scale.
            return new RegionVector3D(scale, scale, scale);
        }
        /// <summary>
        /// CopyOperator函数
        /// </summary>
        /// <param name="scale"></param>
        public RegionVector3D CopyOperator(double scale)
        {
            // Fills every component with scale in place and returns this, so calls can be chained;
            // SelfCopyOperator does the same without a return value.
            this.x = scale;
            this.y = scale;
            this.z = scale;
            return this;
        }
        /// <summary>
        /// this.CopyOperator(scale)
        /// </summary>
        /// <param name="scale"></param>
        public void SelfCopyOperator(double scale)
        {
            this.x = scale;
            this.y = scale;
            this.z = scale;
        }
        /// <summary>
        /// 拷贝操作函数
        /// </summary>
        /// <param name="vector3d"></param>
        public RegionVector3D CopyOperator(RegionVector3D vector3d)
        {
            // Copies component values rather than the array, so later changes to either vector do
            // not affect the other.
            this.x = vector3d.x;
            this.y = vector3d.y;
            this.z = vector3d.z;
            return this;
        }
        /// <summary>
        /// 拷贝操作函数
        /// </summary>
        /// <param name="vector3d"></param>
        public void SelfCopyOperator(RegionVector3D vector3d)
        {
            this.x = vector3d.x;
            this.y = vector3d.y;
            this.z = vector3d.z;
        }
        /// <summary>
        /// 拷贝操作函数
        /// </summary>
        /// <param name="vector2d"></param>
        public RegionVector3D CopyOperator(RegionVector2D vector2d)
        {
            // A 2D source is lifted into the z = 0 plane, discarding whatever z this vector held.
            this.x = vector2d.x;
            this.y = vector2d.y;
            this.z = 0.0;
            return this;
        }
        /// <summary>
        /// 拷贝操作函数
        /// </summary>
        /// <param name="vector2d"></param>
        public void SelfCopyOperator(RegionVector2D vector2d)
        {
            this.x = vector2d.x;
            this.y = vector2d.y;
            this.z = 0.0;
        }
        
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public RegionVector3D()
        {
            this.x = 0.0;
            this.y = 0.0;
            this.z = 0.0;
        }

        /// <summary>
        /// Copies the three coordinates of a RegionPoint3D; ToPoint3D performs the reverse
        /// conversion.
        /// </summary>
        public RegionVector3D(RegionPoint3D point)
        {
            this.x = point.x;
            this.y = point.y;
            this.z = point.z;
        }

        public RegionVector3D(RegionVector3D source)
        {
            // Gives the new vector its own array holding the source's values, so it shares no
            // storage with source.
            this.SelfCopyOperator(source);
        }

        public RegionVector3D(RegionVector2D source2d)
        {
            this.SelfCopyOperator(source2d);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public RegionVector3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        #endregion

        /// <summary>
        /// toPoint3d
        /// </summary>
        /// <returns></returns>
        public RegionPoint3D ToPoint3D()
        {
            return new RegionPoint3D(this.x, this.y, this.z);
        }

        /// <summary>
        /// 设置一个函数以便在必要时方便直接设置分量
        /// </summary>
        /// <param name="compX"></param>
        /// <param name="compY"></param>
        /// <param name="compZ"></param>
        public RegionVector3D set(double compX, double compY, double compZ)
        {
            // Returns this so a freshly set vector can be used in the same expression.
            this.x = compX;
            this.y = compY;
            this.z = compZ;
            return this;
        }

        /// <summary>
        /// 旋转向量函数
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="axis"></param>
        /// <returns></returns>
        public RegionVector3D rotateBy(double angle, RegionVector3D axis)
        {
            // Changes this vector in place: the matrix from RegionMatrix3D.rotation is applied
            // through transformBy, and the same instance is returned.
            return this.transformBy(RegionMatrix3D.rotation(angle, axis, null));
        }
        /// <summary>
        /// 为了方便进行矩阵求积变换
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public RegionVector3D setToProduct(RegionMatrix3D matrix, RegionVector3D vector)
        {
            // The first two rows go into locals before any component is written because vector may
            // be this instance, as it is when transformBy calls here; assigning x first would feed
            // the new x into the y and z rows. z can be stored at once since its row is the last
            // one to read the old components.
            double first = matrix.m_a00 * vector.x + matrix.m_a01 * vector.y + matrix.m_a02 * vector.z;
            double second = matrix.m_a10 * vector.x + matrix.m_a11 * vector.y + matrix.m_a12 * vector.z;
            this.z = matrix.m_a20 * vector.x + matrix.m_a21 * vector.y + matrix.m_a22 * vector.z;
            this.x = first;
            this.y = second;
            return this;
        }
        /// <summary>
        /// 为了方便进行标量积变换
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public RegionVector3D setToProduct(RegionVector3D vector, double scale)
        {
            // Each output component reads only its own input component, so vector may be this
            // instance; setToProduct(this, 2) doubles the vector in place.
            this.x = vector.x * scale;
            this.y = vector.y * scale;
            this.z = vector.z * scale;
            return this;
        }
        /// <summary>
        /// 向量变换函数
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public RegionVector3D transformBy(RegionMatrix3D matrix)
        {
            // Passes this as both target and source, relying on setToProduct buffering its first
            // two rows.
            return this.setToProduct(matrix, this);
        }

        #region 重载运算符
        /// <summary>
        /// 重载 "*" 运算符
        /// </summary>
        /// <param name="self"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static RegionVector3D operator *(RegionVector3D self, double scale)
        {
            return new RegionVector3D(self.x * scale, self.y * scale, self.z * scale);
        }
        /// <summary>
        /// 重载 "/" 运算符
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static RegionVector3D operator /(RegionVector3D lhs, double scale)
        {
            // Division by zero follows double arithmetic, giving infinite or NaN components.
            return new RegionVector3D(lhs.x / scale, lhs.y / scale, lhs.z / scale);
        }
        /// <summary>
        /// 重载 "+" 运算符
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static RegionVector3D operator +(RegionVector3D self, RegionVector3D vector)
        {
            return new RegionVector3D(self.x + vector.x, self.y + vector.y, self.z + vector.z);
        }
        /// <summary>
        /// 重载 "-" 运算符
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static RegionVector3D operator -(RegionVector3D self, RegionVector3D vector)
        {
            return new RegionVector3D(self.x - vector.x, self.y - vector.y, self.z - vector.z);
        }
        /// <summary>
        /// 为了方便进行向量求和变换
        /// </summary>
        /// <param name="vector1"></param>
        /// <param name="vector2"></param>
        /// <returns></returns>
        public RegionVector3D setToSum(RegionVector3D vector1, RegionVector3D vector2)
        {
            // Each component reads both inputs before writing only that component, so either
            // argument may be this; setToSum(this, v) adds v in place.
            this.x = vector1.x + vector2.x;
            this.y = vector1.y + vector2.y;
            this.z = vector1.z + vector2.z;
            return this;
        }
        /// <summary>
        /// 重载 "-" 负运算符
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static RegionVector3D operator -(RegionVector3D self)
        {
            return new RegionVector3D(-self.x, -self.y, -self.z);
        }
        /// <summary>
        /// 定义求取负向量函数
        /// </summary>
        /// <returns></returns>
        public RegionVector3D negate()
        {
            // Unlike the unary minus operator, which allocates a new vector, negate flips the
            // signs of this instance and returns it.
            this.x = -this.x;
            this.y = -this.y;
            this.z = -this.z;
            return this;
        }
        #endregion
        private void icgeOrthoVector(RegionVector3D inputVector, ref RegionVector3D resultVector)
        {
            // Builds a vector perpendicular to the input without normalizing it. When x and y are
            // both below eps the input lies near the z axis, so (-y, x, 0) would be nearly zero;
            // the result then comes from the x-z plane instead. Both choices have zero dot product
            // with the input: (3,4,5) gives (-4,3,0), and (0,0,2) gives (2,0,0). A zero input
            // yields a zero result.
            double eps = 0.015625;
            if (Math.Abs(inputVector.x) < eps && Math.Abs(inputVector.y) < eps)
            {
                resultVector.x = inputVector.z;
                resultVector.y = 0.0;
                resultVector.z = -inputVector.x;
            }
            else
            {
                resultVector.x = -inputVector.y;
                resultVector.y = inputVector.x;
                resultVector.z = 0.0;
            }
        }
        /// <summary>
        /// 求正交向量
        /// </summary>
        /// <returns></returns>
        public RegionVector3D perpVector()
        {
            // Returns a new vector; its length is not normalized and depends on this vector's
            // components.
            RegionVector3D normalVector = new RegionVector3D();
            this.icgeOrthoVector(this, ref normalVector);
            return normalVector;
        }
        /// <summary>
        /// 求指定向量到本向量之间的夹角
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public double angleTo(RegionVector3D vector)
        {
            // Works on unit copies so neither input is changed, and reports 0 when either vector
            // has length within 1E-10 of zero. Atan2 of the cross-product length against the dot
            // product gives an angle in [0, π] that stays accurate near 0 and π, where Acos loses
            // precision: for (1,0,0) and (0,1,0) it returns atan2(1, 0) = π/2.
            RegionVector3D a = new RegionVector3D(this);
            double aLength = a.length();
            if (CommonTol.isZero(aLength, 1E-10))
            {
                return 0.0;
            }
            a /= aLength;
            RegionVector3D b = new RegionVector3D(vector);
            double bLength = b.length();
            if (CommonTol.isZero(bLength, 1E-10))
            {
                return 0.0;
            }
            b /= bLength;
            return Math.Atan2(a.crossProduct(b).length(), a.dotProduct(b));
        }
        /// <summary>
        /// 相对于指定参考向量，求本向量到另一向量的夹角
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="refVector"></param>
        /// <returns></returns>
        public double angleTo(RegionVector3D vector, RegionVector3D refVector)
        {
            // The unsigned angle is replaced by CommonTol.TWOPI minus that angle when the cross
            // product of this and vector points away from refVector. With this along x, vector
            // along y and refVector along -z, the cross product is +z and its dot with refVector
            // is -1, so the reflected angle is returned. Parallel inputs give a zero cross product
            // and keep the unsigned angle.
            double angle = this.angleTo(vector);
            if (refVector.dotProduct(this.crossProduct(vector)) < 0.0)
            {
                angle = CommonTol.TWOPI - angle;
            }
            return angle;
        }
        /// <summary>
        /// 返回本向量归一化后的目标
        /// </summary>
        /// <param name="tol"></param>
        /// <returns></returns>
        public RegionVector3D normal(CommonTol tol = null)
        {
            // Returns a new unit vector and leaves this one unchanged. A vector no longer than
            // equalVector() is returned as an unscaled copy, so a zero vector yields a zero vector
            // rather than NaN.
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            double len = this.length();
            if (len <= tol.equalVector())
            {
                return new RegionVector3D(this);
            }
            return new RegionVector3D(this / len);
        }
        /// <summary>
        /// 除法函数
        /// </summary>
        /// <param name="scale"></param>
        private void SelfDiv(double scale)
        {
            // Private helper; its callers only divide after checking that the length exceeds the
            // vector tolerance.
            x /= scale;
            y /= scale;
            z /= scale;
        }
        /// <summary>
        /// 本向量归一化
        /// </summary>
        /// <param name="tol"></param>
        /// <returns></returns>
        public RegionVector3D normalize(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            double len = this.length();
            // As in normal(), vectors no longer than the vector tolerance are left unchanged, so a
            // near-zero vector never yields NaN or infinite components.
            if (len <= tol.equalVector())
            {
                return this;
            }
            this.SelfDiv(len);
            return this;
        }
        /// <summary>
        /// Unlike the optional-tolerance overload, tol is dereferenced directly here, so it must
        /// not be null. flag is set to 2 and the vector left unchanged when its length is within
        /// tolerance; otherwise flag is set to 0 after dividing in place.
        /// </summary>
        public RegionVector3D normalize(CommonTol tol, ref int flag)
        {
            double len = this.length();
            if (len <= tol.equalVector())
            {
                flag = 2;
            }
            else
            {
                flag = 0;
                this.SelfDiv(len);
            }
            return this;
        }
        /// <summary>
        /// 求向量长度
        /// </summary>
        /// <returns></returns>
        public double length()
        {
            // A squared length that CommonTol.isZero treats as zero at 1E-18 is reported as
            // exactly 0 without calling Sqrt; other values return the ordinary Euclidean length,
            // for example 5 for (3,4,0).
            double lenSqrd = this.lengthSqrd();
            if (CommonTol.isZero(lenSqrd, 1E-18))
            {
                return 0.0;
            }
            return Math.Sqrt(lenSqrd);
        }
        /// <summary>
        /// 求向量长度的平方
        /// </summary>
        /// <returns></returns>
        public double lengthSqrd()
        {
            return this.x * this.x + this.y * this.y + this.z * this.z;
        }
        /// <summary>
        /// 判断该向量是否为单位长度
        /// </summary>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isUnitLength(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Compares the squared length with 1 so no square root is needed; the tolerance passed
            // is equalVector() squared.
            return CommonTol.EqualDouble(this.lengthSqrd(), 1.0, tol.equalVector() * tol.equalVector());
        }
        /// <summary>
        /// 判断该向量长度是否等于零，即该向量为零向量
        /// </summary>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isZeroLength(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Amounts to asking whether this vector's length is at most equalVector(), since
            // isEqualTo measures the length of the difference from the zero vector.
            return this.isEqualTo(RegionVector3D.kIdentity(), tol);
        }
        /// <summary>
        /// 判断两向量是否平行
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isParallelTo(RegionVector3D vector, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            int flag = 0;
            return this.isParallelTo(vector, tol, ref flag);
        }
        /// <summary>
        /// Returns false with flag 2 when this vector is within tolerance of zero, and false with
        /// flag 3 when only the other one is; flag is left untouched otherwise. Opposite vectors
        /// count as parallel because only the cross product's length is tested. That length is
        /// |a||b|sin θ, so the allowed angle shrinks as the vectors grow longer.
        /// </summary>
        public bool isParallelTo(RegionVector3D vector, CommonTol tol, ref int flag)
        {
            double tlen = this.length();
            double vlen = vector.length();
            if (tlen <= tol.equalVector())
            {
                flag = 2;
            }
            else
            {
                if (vlen <= tol.equalVector())
                {
                    flag = 3;
                }
                else
                {
                    RegionVector3D lhs = this.crossProduct(vector);
                    if (lhs.isZeroLength(tol))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 判断两个向量是否同向
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isCodirectionalTo(RegionVector3D vector, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Both sides are normalized with the global tolerance, whatever tol was passed, and
            // opposite unit vectors differ by length 2 so they fail. Because normal leaves
            // near-zero vectors unscaled, two zero vectors compare as codirectional here, whereas
            // the flag overload returns false for them.
            return (this.normal(null) - vector.normal(null)).length() <= tol.equalVector();
        }
        public bool isCodirectionalTo(RegionVector3D vector, CommonTol tol, ref int flag)
        {
            double tlen = this.length();
            double vlen = vector.length();
            if (tlen <= tol.equalVector())
            {
                flag = 2;
                return false;
            }
            if (vlen <= tol.equalVector())
            {
                flag = 3;
                return false;
            }
            // Dividing by the lengths already computed avoids calling normal twice; the test is
            // that the unit vectors differ by at most equalVector().
            RegionVector3D lhs = this / tlen - vector / vlen;
            return lhs.length() <= tol.equalVector();
        }
        /// <summary>
        /// 判断两向量是否垂直
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isPerpendicularTo(RegionVector3D vector, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            // Tests the absolute cosine of the angle against equalVector(). A zero-length input
            // stays zero after normal, so its dot product is 0 and it counts as perpendicular to
            // anything, while the flag overload instead returns false with flag 2 or 3.
            return Math.Abs(this.normal(null).dotProduct(vector.normal(null))) <= tol.equalVector();
        }
        public bool isPerpendicularTo(RegionVector3D vector, CommonTol tol, ref int flag)
        {
            double tlen = this.length();
            double vlen = vector.length();
            if (tlen <= tol.equalVector())
            {
                flag = 2;
                return false;
            }
            if (vlen <= tol.equalVector())
            {
                flag = 3;
                return false;
            }
            return Math.Abs((this / tlen).dotProduct(vector / vlen)) <= tol.equalVector();
        }
        /// <summary>
        /// 求向量点积
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public double dotProduct(RegionVector3D vector)
        {
            return this.x * vector.x + this.y * vector.y + this.z * vector.z;
        }
        /// <summary>
        /// 重载 "*" 右乘运算符
        /// 求向量点积
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static double operator *(RegionVector3D self, RegionVector3D vector)
        {
            return self.dotProduct(vector);
        }
        /// <summary>
        /// 叉乘函数
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public RegionVector3D crossProduct(RegionVector3D vector)
        {
            // Right-handed cross product: (1,0,0) crossed with (0,1,0) gives (0,0,1), and swapping
            // the operands negates the result.
            return new RegionVector3D(this.y * vector.z - this.z * vector.y, this.z * vector.x - this.x * vector.z, this.x * vector.y - this.y * vector.x);
        }
        /// <summary>
        /// 求向量叉积
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static RegionVector3D operator ^(RegionVector3D self, RegionVector3D vector)
        {
            return self.crossProduct(vector);
        }
        /// <summary>
        /// 重载 "==" 运算符
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static bool operator ==(RegionVector3D self, RegionVector3D vector)
        {
            // References are compared through object casts so the checks do not recurse into this
            // operator. Two nulls are equal and one null is unequal; otherwise vectors are equal
            // when their difference is no longer than the global equalVector(), not when they are
            // the same instance.
            if ((object)self == null)
            {
                return (object)vector == null;
            }
            else
            {
                if ((object)vector == null)
                {
                    return (object)self == null;
                }
            }
            return self.isEqualTo(vector, null);
        }
        /// <summary>
        /// 重载 "!=" 运算符
        /// </summary>
        /// <param name="self"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static bool operator !=(RegionVector3D self, RegionVector3D vector)
        {
            return !(self == vector);
        }
        public bool isEqualTo(RegionVector3D vector, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            return (this - vector).length() <= tol.equalVector();
        }
        /// <summary>
        /// 确定最大分量，以帮助确定某些求值的退化大小写
        /// </summary>
        /// <returns></returns>
        public int largestElement()
        {
            // Returns 0, 1 or 2 for the component with the largest absolute value. Strict
            // comparisons send ties to the later index: (1,1,0) gives 1, and (2,0,-2) gives 2.
            if (Math.Abs(this.x) > Math.Abs(this.y))
            {
                if (Math.Abs(this.x) > Math.Abs(this.z))
                {
                    return 0;
                }
                else
                {
                    return 2;
                }
            }
            else
            {
                if (Math.Abs(this.y) > Math.Abs(this.z))
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }
        }
        /// <summary>
        /// 求本向量沿指定投影方向到指定平面的投影向量
        /// 本函数只能求出沿指定方向投影的向量
        /// </summary>
        /// <param name="planeNormal"></param>
        /// <param name="projDir"></param>
        /// <returns></returns>
        public RegionVector3D project(RegionVector3D planeNormal, RegionVector3D projDir)
        {
            int flag = 0;
            return this.project(planeNormal, projDir, CommonTol.GlobalTol(), ref flag);
        }
        public RegionVector3D project(RegionVector3D planeNormal, RegionVector3D projDir, CommonTol tol, ref int flag)
        {
            // Only the plane normal is normalized, so the parallel-to-plane test compares the
            // unscaled projDir against equalVector(), and a very short direction is rejected as
            // well. On rejection flag becomes 3 and a zero vector is returned; on success flag is
            // not changed.
            RegionVector3D a = planeNormal.normal(null);
            double dirDotNormal = projDir.dotProduct(a);
            if (Math.Abs(dirDotNormal) <= tol.equalVector())
            {
                flag = 3;
                return RegionVector3D.kIdentity();
            }
            // scale is the multiple of projDir that removes this vector's component along the unit
            // normal. For normal (0,0,1), direction (0,0,1) and vector (1,2,3), scale is 3 and the
            // result is (1,2,0).
            double scale = this.dotProduct(a) / dirDotNormal;
            // Subtracting projDir times scale removes exactly the normal component: (v - d·s)·n =
            // v·n - (d·n)(v·n)/(d·n) = 0, so the result lies in the plane.
            return new RegionVector3D(this - projDir * scale);
        }
        /// <summary>
        /// toTranslationMatrix3d
        /// </summary>
        /// <returns></returns>
        public RegionMatrix3D ToMatrix3DOperator()
        {
            // Delegates to RegionMatrix3D.translation, using this vector as the offset.
            return RegionMatrix3D.translation(this);
        }
        /// <summary>
        /// 返回一个 rotation, 后者使该向量旋转与给出向量对齐
        /// 优先围绕指定旋转轴进行旋转
        /// 否则由本向量与目标向量隐含的平面决定旋转轴
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="axis"></param>
        /// <returns></returns>
        public RegionMatrix3D rotateTo(RegionVector3D vector, RegionVector3D axis = null)
        {
            // With no axis given, the zero vector is passed on as the fallback axis. isParallelTo
            // also returns true for opposite vectors, where angleTo gives π; there the cross
            // product is near zero, so the supplied axis is used instead. Zero-length inputs make
            // isParallelTo return false and reach the cross-product branch. Otherwise the axis is
            // the cross product of this and vector, paired with the unsigned angle from angleTo.
            if (axis == null)
            {
                axis = RegionVector3D.kIdentity();
            }
            if (this.isParallelTo(vector, null))
            {
                return RegionMatrix3D.rotation(this.angleTo(vector), axis, null);
            }
            return RegionMatrix3D.rotation(this.angleTo(vector), this.crossProduct(vector), null);
        }
        /// <summary>
        /// 矩阵变换
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static RegionVector3D operator *(RegionMatrix3D matrix, RegionVector3D vector)
        {
            // Builds a new vector from the same row products as setToProduct, leaving the input
            // vector unchanged.
            return new RegionVector3D(matrix.m_a00 * vector.x + matrix.m_a01 * vector.y + matrix.m_a02 * vector.z, matrix.m_a10 * vector.x + matrix.m_a11 * vector.y + matrix.m_a12 * vector.z, matrix.m_a20 * vector.x + matrix.m_a21 * vector.y + matrix.m_a22 * vector.z);
        }
        /// <summary>
        /// 数乘
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static RegionVector3D operator *(double scale, RegionVector3D vector)
        {
            // Lets the scalar appear on the left; the result matches vector * scale.
            return new RegionVector3D(vector.x * scale, vector.y * scale, vector.z * scale);
        }
    }
}
