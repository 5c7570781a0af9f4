/*
 * Builds a pair of rotation matrices: one turns world space so that a given projection ray
 * direction becomes (0, -1, 0), and the other turns it back. FromRayDirection is the only way to
 * create an instance. It rejects null and zero vectors, normalizes a copy, finds the rotation that
 * takes that direction onto -Y, and inverts a clone of the matrix to get the reverse mapping.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection
{
    internal sealed class ProjectionDirectionTransform
    {
        private ProjectionDirectionTransform(Matrix4 worldToProjectionSpace, Matrix4 projectionSpaceToWorld)
        {
            WorldToProjectionSpace = worldToProjectionSpace;
            ProjectionSpaceToWorld = projectionSpaceToWorld;
        }

        /// <summary>
        /// 世界坐标系到投影坐标系的变换矩阵，
        /// 投影坐标系下向下投影，
        /// 投影光线为(0,-1,0)
        /// </summary>
        public Matrix4 WorldToProjectionSpace { get; }

        /// <summary>
        /// 投影坐标系到世界坐标系的矩阵变换
        /// </summary>
        public Matrix4 ProjectionSpaceToWorld { get; }

        public static ProjectionDirectionTransform FromRayDirection(Vector3 projectionRayDirection)
        {
            if (projectionRayDirection == null)
                throw new ArgumentNullException(nameof(projectionRayDirection));

            // The direction is cloned so that the in-place Normalize below does not change the
            // caller's vector.
            Vector3 projectionRayDirectionNormalized = projectionRayDirection.Clone();
            // A zero vector has no direction and cannot be normalized, so it is rejected.
            if (projectionRayDirectionNormalized.LengthSq() == 0)
                throw new ArgumentException("Projection ray direction cannot be zero", nameof(projectionRayDirection));

            projectionRayDirectionNormalized.Normalize();

            // Projection space uses -Y as view direction.
            Vector3 targetRayDirection = Vector3.YAxis.Negate();

            // SetFromUnitVectors needs both vectors to have unit length. For example, a ray (0, 0,
            // -1) is turned onto (0, -1, 0).
            Quaternion rotationQuaternion = new Quaternion(0, 0, 0, 1)
                .SetFromUnitVectors(projectionRayDirectionNormalized, targetRayDirection);

            // From: https://math.stackexchange.com/a/3173751 , thanks!
            Matrix4 worldToProjectionSpace = new Matrix4().MakeRotationFromQuaternion(rotationQuaternion);
            // The matrix is cloned first because Invert works in place and would otherwise turn
            // the forward matrix into its inverse.
            Matrix4 projectionSpaceToWorld = worldToProjectionSpace.Clone().Invert();

            return new ProjectionDirectionTransform(worldToProjectionSpace, projectionSpaceToWorld);
        }
    }
}
