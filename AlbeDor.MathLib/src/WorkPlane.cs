/*
 * Represents a local frame, given by an origin and three axis vectors, and converts points and
 * directions between that frame and world coordinates. The local-to-world matrix TransMat is built
 * lazily from the axes and origin on first read. Assigning it passes the axis and origin objects
 * to ExtractBasis and ExtractPosition, and refreshes TransMatInverse and MatrixIsIdentity. After
 * the axis or origin fields are changed directly, UpdateMatrix must be called, or the old cached
 * matrix stays in use. Point conversions skip the matrix when MatrixIsIdentity is set.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 工作平面
    /// </summary>
    public class WorkPlane
    {
        public Vector3 Origin;
        public Vector3 XAxis;
        public Vector3 YAxis;
        public Vector3 ZAxis;

        public bool IsRefWorkPlane { get; set; }

        /// <summary>
        /// Cache behind TransMat; null means the next read rebuilds it from the current axes and
        /// origin.
        /// </summary>
        private Matrix4 transMat;
        /// <summary>
        /// World-to-local matrix, refreshed whenever TransMat is built or assigned; the conversion
        /// methods recompute it if it is null.
        /// </summary>
        public Matrix4 TransMatInverse;

        /// <summary>
        /// Premultiplying applies the given matrix after the plane's own transform, and assigning
        /// through the setter then refreshes the axes, origin, inverse and identity flag.
        /// </summary>
        public WorkPlane ApplyMatrix(Matrix4 matrix)
        {
            this.TransMat = this.TransMat.Premultiply(matrix);
            return this;
        }

        /// <summary>
        /// Lets point conversions skip the multiplication; it is set only when the matrix is built
        /// or assigned, so it stays false until then.
        /// </summary>
        public bool MatrixIsIdentity { get; set; }
        public Matrix4 TransMat
        {
            get
            {
                if (this.transMat == null)
                {
                    this.transMat = new Matrix4().MakeBasis(this.XAxis, this.YAxis, this.ZAxis);
                    this.transMat.SetPosition(this.Origin);
                    this.TransMatInverse = new Matrix4().GetInverse(this.transMat, false);
                    this.MatrixIsIdentity = this.transMat.IsIdentity();
                }
                return this.transMat;
            }
            set
            {
                this.transMat = value;
                this.transMat.ExtractBasis(this.XAxis, this.YAxis, this.ZAxis);
                this.transMat.ExtractPosition(this.Origin);
                this.TransMatInverse = new Matrix4().GetInverse(this.transMat, false);
                this.MatrixIsIdentity = this.transMat.IsIdentity();
            }
        }

        public WorkPlane()
        {
            this.Origin = new Vector3();
            this.XAxis = Vector3.XAxis;
            this.YAxis = Vector3.YAxis;
            this.ZAxis = Vector3.ZAxis;
        }
        public WorkPlane(Vector3 origin, Vector3 x, Vector3 y, Vector3 z)
        {
            this.XAxis = x;
            this.YAxis = y;
            this.ZAxis = z;
            this.Origin = origin;
            Matrix4 matrix4 = new Matrix4().MakeBasis(x, y, z);
            matrix4.SetPosition(origin);
            this.TransMat = matrix4;
            this.TransMatInverse = new Matrix4().GetInverse(this.TransMat, false);
        }

        /// <summary>
        /// The cached matrix is left as it is, so a plane whose matrix was already built needs
        /// UpdateMatrix after this; Clone avoids that because its new plane has no matrix yet.
        /// </summary>
        public void Copy(WorkPlane src)
        {
            this.Origin = src.Origin.Clone();
            this.XAxis = src.XAxis.Clone();
            this.YAxis = src.YAxis.Clone();
            this.ZAxis = src.ZAxis.Clone();
            IsRefWorkPlane = src.IsRefWorkPlane;
        }

        public WorkPlane Clone()
        {
            WorkPlane clone = new WorkPlane();
            clone.Copy(this);
            return clone;
        }

        public void UpdateMatrix()
        {
            // Clearing the cache makes the getter rebuild the matrix, inverse and identity flag
            // from the current axes and origin; the local variable only forces that read.
            this.transMat = null;
            Matrix4 rebuilt = this.TransMat;
        }

        public bool IsPointOnPlane(Vector3 point, double eps = 0.00001)
        {
            // The point counts as on the plane when its local z is within eps of zero; with eps
            // 1e-5, a local z of 0.000004 counts as on the plane.
            return MathEx.FloatEQ(PointFromWorld(point).Z, 0, eps);
        }

        public Vector3 VectorFromWorld(Vector3 vec, Vector3 target = null)
        {
            target = target == null ? vec.Clone() : target.Copy(vec);
            if (this.TransMatInverse == null)
            {
                // Reading TransMat here also builds the cached matrix and sets MatrixIsIdentity.
                this.TransMatInverse = new Matrix4().GetInverse(this.TransMat, false);
            }
            // The 3x3 normal matrix has no translation part, so the direction is not shifted by
            // the plane's origin.
            Matrix3 matrix3 = new Matrix3().GetNormalMatrix(this.TransMatInverse);
            target.ApplyMatrix3(matrix3);
            return target;
        }

        public Vector3 VectorToWorld(Vector3 vec, Vector3 target = null)
        {
            target = target == null ? vec.Clone() : target.Copy(vec);
            Matrix3 matrix3 = new Matrix3().GetNormalMatrix(this.TransMat);
            target.ApplyMatrix3(matrix3);
            return target;
        }

        public Vector3 PointFromWorld(Vector3 point, Vector3 target = null)
        {
            target = target == null ? point.Clone() : target.Copy(point);
            // For a default plane this branch is what first builds the matrix and sets
            // MatrixIsIdentity, which the check below relies on.
            if (this.TransMatInverse == null)
            {
                this.TransMatInverse = new Matrix4().GetInverse(this.TransMat, false);
            }
            Vector3 pointOnPlane = target;
            if (!this.MatrixIsIdentity)
            {
                pointOnPlane.ApplyMatrix4(this.TransMatInverse);
            }
            return pointOnPlane;
        }

        public ListEx<Vector3> PointsFromWorld(ListEx<Vector3> points)
        {
            if (this.TransMatInverse == null)
            {
                this.TransMatInverse = new Matrix4().GetInverse(this.TransMat, false);
            }
            ListEx<Vector3> vector3s = new ListEx<Vector3>();
            for (int i = 0; i < points.Length; i++)
            {
                // Each point is cloned before it is transformed, so the caller's points are left
                // unchanged.
                Vector3 target = points[i].Clone();
                if (!this.MatrixIsIdentity)
                {
                    target.ApplyMatrix4(this.TransMatInverse);
                }
                vector3s.Push(target);
            }
            return vector3s;
        }

        public Vector3 PointToWorld(Vector23D point, bool ignoreZValue = false)
        {
            Vector3 newPt = new Vector3();
            double zValue = 0;
            // With ignoreZValue the local z is forced to 0, which places the point on the plane
            // before it is transformed.
            if (point != null && !ignoreZValue)
            {
                zValue = point.ZValue;
            }
            newPt.Set(point.X, point.Y, zValue);
            if (!this.MatrixIsIdentity)
            {
                newPt.ApplyMatrix4(this.TransMat);
            }
            return newPt;
        }

        public Vector3 PointToWorld(Vector2 point, double zVal)
        {
            Vector3 newPt = new Vector3();
            newPt.Set(point.X, point.Y, zVal);
            if (!MatrixIsIdentity)
                newPt.ApplyMatrix4(TransMat);
            return newPt;
        }

        public ListEx<Vector3> PointsToWorld(ListEx<Vector3> points, bool ignoreZValue = false)
        {
            ListEx<Vector3> list = new ListEx<Vector3>();
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 vec = points[i];
                Vector3 newPt = new Vector3();
                double zValue = 0;
                // As in PointToWorld, the z component is dropped when ignoreZValue is set, and a
                // new point is built, so the input list is not modified.
                if (vec != null && !ignoreZValue)
                {
                    zValue = vec.Z;
                }
                newPt.Set(vec.X, vec.Y, zValue);
                if (!this.MatrixIsIdentity)
                {
                    newPt.ApplyMatrix4(this.TransMat);
                }
                list.Push(newPt);
            }
            return list;
        }
    }
}
