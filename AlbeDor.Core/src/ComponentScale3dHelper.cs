/*
 * Reads and writes per-axis scale on an element's Transform3d and builds 2D shapes with an
 * instance's X/Y scale applied. Setters check every supplied axis before writing a changed clone
 * back. GetShapesToDraw takes the scaled path only for an LcComponentInstance that also implements
 * IComponentScale3d, and that path applies the world matrix divided by a sign-only copy of the
 * transform to copied shapes.
 */
using System;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public static class ComponentScale3dHelper
    {
        /// <summary>
        /// Each getter falls back to 1.0 when the owner, its transform or its scales are null.
        /// </summary>
        public static double GetScaleX(this IElement3d owner) => owner?.Transform3d?.Scales?.X ?? 1.0;
        public static double GetScaleY(this IElement3d owner) => owner?.Transform3d?.Scales?.Y ?? 1.0;
        public static double GetScaleZ(this IElement3d owner) => owner?.Transform3d?.Scales?.Z ?? 1.0;

        /// <summary>
        /// A null argument leaves that axis untouched, so SetScale3d(owner, 2.0) changes only X.
        /// </summary>
        public static void SetScale3d(this IElement3d owner, double? scaleX = null, double? scaleY = null, double? scaleZ = null)
        {
            if (owner == null) { return; }

            // 统一拦截；只要该轴非法
            // 就“不覆盖旧值，也不执行其他编辑
            if (!IsValidScaleValue(scaleX) || !IsValidScaleValue(scaleY) || !IsValidScaleValue(scaleZ))
            {
                return;
            }

            var clone = owner.Transform3d?.Clone() ?? new Transform3d();

            if (scaleX.HasValue)
            {
                clone.Scales.X = scaleX.Value;
            }

            if (scaleY.HasValue)
            {
                clone.Scales.Y = scaleY.Value;
            }

            if (scaleZ.HasValue)
            {
                clone.Scales.Z = scaleZ.Value;
            }

            owner.Transform3d = clone;
        }

        public static double GetXYZScale(IComponentScale3d owner)
        {
            if (owner == null) return double.NaN;//由于是数值比较，只要是NaN，任何比较都为false

            // Only a uniform scale yields a number: (2, 2, 2) returns 2, while (2, 2, 3) returns
            // NaN.
            if (MathEx.FloatEQ(owner.ScaleX, owner.ScaleY) && MathEx.FloatEQ(owner.ScaleX, owner.ScaleZ))
                return owner.ScaleX;

            return double.NaN;
        }

        public static void SetXYZScale(IElement3d owner, double scale)
        {
            // An invalid scale such as 0 aborts the whole call and leaves all three axes as they
            // were.
            SetScale3d(owner, scale, scale, scale);
        }

        public static bool IsValidScaleValue(double? value)
        {
            // Null is valid because it means leave the axis alone; negative values pass, and only
            // 0, NaN and infinities fail.
            if (!value.HasValue) return true;

            return value.Value != 0
                && !double.IsNaN(value.Value)
                && !double.IsInfinity(value.Value);
        }

        public static Curve2dGroupCollection GetShapesToDraw(IComponentInstance component)
        {
            if (component is IComponentScale3d scaleOwner
                && component is LcComponentInstance instance)
            {
                return GetScaledShapesToDraw(instance, scaleOwner);
            }

            return component.GetShapesToDraw();
        }

        public static Curve2dGroupCollection GetScaledShapesToDraw(
            this LcComponentInstance instance,
            IComponentScale3d scaleOwner)
        {
            var groups = instance.GetShapesToDraw();
            if (groups == null) return groups;

            // The matrix is only tested for null here, as a check that |X| or |Y| differs from 1;
            // the matrix applied below is built from the transforms.
            var scaleMatrix = GetScale2dMatrix(scaleOwner);
            if (scaleMatrix == null) return groups;//不需要缩放

            var scaledGroups = groups.Clone();

            // 2D 视图只处理 X/Y 平面缩放
            var appliedScaleSignMatrix = CloneTransformWithoutScale(instance.Transform3d)?.Matrix ?? new Matrix4();
            var thisWorldMatrix = instance.Transform3d?.Matrix ?? appliedScaleSignMatrix;
            var combineMatrix4 = thisWorldMatrix.Clone().Multiply(appliedScaleSignMatrix.Clone().Invert());
            // Indices 0, 4, 12 and 1, 5, 13 are the X and Y rows of a column-major 4x4, linear
            // terms plus translation; Z is dropped.
            Matrix3 combinedMatrix = CreateMatrix3FromMatrix4KeepTranslation(combineMatrix4);
            ApplyMatrix(scaledGroups, combinedMatrix);
            return scaledGroups;
        }

        public static Matrix3 GetScale2dMatrix(IComponentScale3d scaleOwner)
        {
            if (scaleOwner == null) return null;

            // Absolute values keep a pure mirror of -1 from counting as a scale.
            var absScaleX = Math.Abs(scaleOwner.ScaleX);
            var absScaleY = Math.Abs(scaleOwner.ScaleY);
            if (MathEx.FloatEQ(absScaleX, 1.0) && MathEx.FloatEQ(absScaleY, 1.0))
            {
                return null;
            }

            return Matrix3.GetScale(new Vector2(), absScaleX, absScaleY);
        }
        
        public static void ApplyMatrix(Curve2dGroupCollection groups, Matrix3 matrix)
        {
            if (groups == null || matrix == null) return;

            foreach (var group in groups)
            {
                // Null groups, lists and items are skipped; each remaining shape is transformed in
                // place.
                group?.Curve2ds?.ForEach(curve => curve?.ApplyMatrix(matrix));
                group?.Elements?.ForEach(element => element?.ApplyMatrix(matrix));
                group?.Hatchs?.ForEach(hatch => hatch?.ApplyMatrix(matrix));
            }
        }

        private static Matrix3 CreateMatrix3FromMatrix4KeepTranslation(Matrix4 matrix4)
        {
            var e = matrix4.Elements;
            return new Matrix3(
                e[0], e[4], e[12],
                e[1], e[5], e[13],
                0, 0, 1);
        }

        // 只去掉实例自身的 para.Scales，保留旋转和平移
        private static Transform3d CloneTransformWithoutScale(Transform3d transform)
        {
            if (transform == null) return new Transform3d();//默认的构造函数，会给一个scale等于1的值

            var clone = transform.Clone();
            // Math.Sign turns -2.5 into -1 and 2 into 1, so mirroring is kept while magnitude is
            // removed; Update runs before the clone's Matrix is read.
            clone.Scales.Set(Math.Sign(clone.Scales.X), Math.Sign(clone.Scales.Y), Math.Sign(clone.Scales.Z));
            clone.Update();
            return clone;
        }
    }
}
