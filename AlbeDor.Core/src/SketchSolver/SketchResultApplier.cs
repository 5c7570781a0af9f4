/*
 * Writes solved sketch values back onto the existing curve elements rather than creating new ones.
 * Apply walks the problem's entity-to-element map and hands each pair to a writer chosen by both
 * types: line, reference line or arc. Solver coordinates are local 2D, so each point gets z = 0
 * and goes through the problem's forward transform. Each writer then sets the element's geometry
 * fields and finishes by assigning Curve3d from a clone of the element's Line or Arc.
 */
using System;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 求解结果回写器
    /// </summary>
    /// <remarks>
    /// <para>求解完成后，将求解参数值回写到原始 SLT 元素（不创建新对象）。</para>
    /// <para>支持的转换：</para>
    /// <list type="bullet">
    ///   <item><term>SolverLine → LcLine3d</term><description>更新 Start/End + Curve3d</description></item>
    ///   <item><term>SolverArc → LcArc3d</term><description>更新 Center/Radius/StartAngle/EndAngle + Curve3d</description></item>
    ///   <item><term>SolverReferenceLine → LcLine3d</term><description>同 Line 处理</description></item>
    /// </list>
    /// </remarks>
    /// <example>
    /// <code>
    /// var applier = new SketchResultApplier();
    /// if (solveResult.Converged)
    /// {
    ///     applier.Apply(problem);
    ///     layer.Modified();
    /// }
    /// </code>
    /// </example>
    public sealed class SketchResultApplier
    {
        /// <summary>
        /// 将求解结果回写到所有关联的 SLT 元素
        /// </summary>
        /// <param name="problem">已求解的 SketchProblem</param>
        /// <exception cref="ArgumentNullException"><paramref name="problem"/> 为 null</exception>
        public void Apply(SketchProblem problem)
        {
            // Checked before any element is touched, so a null problem leaves every element as it
            // was.
            if (problem == null)
                throw new ArgumentNullException(nameof(problem));

            foreach (var kvp in problem.EntityToElement)
            {
                // Every pair shares the problem's single forward transform.
                ApplyEntityToElement(kvp.Key, kvp.Value, problem.ForwardTransform);
            }
        }

        /// <summary>
        /// 将单个实体的求解参数回写到对应元素
        /// </summary>
        /// <param name="entity">求解实体</param>
        /// <param name="element">目标 SLT 元素</param>
        /// <param name="forwardTransform">局部→全局变换（用于回写时转换回全局坐标）</param>
        private static void ApplyEntityToElement(
            ISketchEntity entity, LcCurve3d element, Matrix4 forwardTransform)
        {
            // Pairs without an element are skipped.
            if (element == null)
                return;

            // A case matches only when the element's type fits too. A SolverArc paired with an
            // LcLine3d, or any other entity type, falls through with no change.
            switch (entity)
            {
                case SolverLine line when element is LcLine3d lcLine:
                    ApplyLine(line, lcLine, forwardTransform);
                    break;

                case SolverReferenceLine refLine when element is LcLine3d lcRefLine:
                    ApplyReferenceLine(refLine, lcRefLine, forwardTransform);
                    break;

                case SolverArc arc when element is LcArc3d lcArc:
                    ApplyArc(arc, lcArc, forwardTransform);
                    break;
            }
        }

        /// <summary>
        /// 将局部 2D 坐标转换回世界坐标（SolverLine/SolverReferenceLine 坐标均为局部坐标）
        /// </summary>
        private static Vector3 TransformToGlobal(Matrix4 forwardTransform, double localX, double localY)
        {
            var local = new Vector3(localX, localY, 0);
            // With no transform, the point keeps its local x and y and z = 0.
            if (forwardTransform == null)
                return local; // 无变换矩阵，视为已在全局坐标系
            return local.ApplyMatrix4(forwardTransform);
        }

        /// <summary>回写直线参数（局部→全局）</summary>
        private static void ApplyLine(SolverLine line, LcLine3d element, Matrix4 forwardTransform)
        {
            var newStart = TransformToGlobal(forwardTransform, line.P1X.Value, line.P1Y.Value);
            var newEnd = TransformToGlobal(forwardTransform, line.P2X.Value, line.P2Y.Value);

            element.Start = newStart;
            element.End = newEnd;
            // Refreshed last, after both endpoints are written.
            element.Curve3d = element.Line.Clone();
        }

        /// <summary>回写参考线参数（局部→全局，参考线不参与约束但需视觉同步）</summary>
        private static void ApplyReferenceLine(SolverReferenceLine refLine, LcLine3d element, Matrix4 forwardTransform)
        {
            var newStart = TransformToGlobal(forwardTransform, refLine.P1X.Value, refLine.P1Y.Value);
            var newEnd = TransformToGlobal(forwardTransform, refLine.P2X.Value, refLine.P2Y.Value);

            element.Start = newStart;
            element.End = newEnd;
            element.Curve3d = element.Line.Clone();
        }

        /// <summary>回写圆弧参数（局部→全局）</summary>
        private static void ApplyArc(SolverArc arc, LcArc3d element, Matrix4 forwardTransform)
        {
            // 圆心：局部 → 全局（需考虑局部偏移和旋转）
            var newCenter = TransformToGlobal(forwardTransform, arc.CenterX.Value, arc.CenterY.Value);

            // 半径始终为正值
            var newRadius = Math.Abs(arc.Radius.Value);

            // 起始角归一化到 [0, 2π)，终止角按 CCW 方向调整到 (起始角, 起始角 + 2π]
            var newStartAngle = NormalizeAngle(arc.StartAngle.Value);
            // Example: a start of -π/2 normalizes to 3π/2, and an end of 0 is not above it, so 2π
            // is added, giving 2π and a quarter-turn sweep. An end equal to the start becomes
            // start + 2π, a full circle. An end several turns ahead is pulled back to at most 2π
            // past the start.
            var newEndAngle = arc.EndAngle.Value;
            while (newEndAngle <= newStartAngle) newEndAngle += 2 * Math.PI;
            while (newEndAngle - newStartAngle > 2 * Math.PI) newEndAngle -= 2 * Math.PI;

            // Center, radius and angles are written before Curve3d is rebuilt from Arc.
            element.Center = newCenter;
            element.Radius = newRadius;
            element.StartAngle = newStartAngle;
            element.EndAngle = newEndAngle;
            element.Curve3d = element.Arc.Clone();
        }

        /// <summary>
        /// 将角度归一化到 [0, 2π)
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            // C# % keeps the dividend's sign, so -π/2 stays -π/2 and the next line lifts it to
            // 3π/2.
            angle %= (2 * Math.PI);
            if (angle < 0) angle += 2 * Math.PI;
            return angle;
        }
    }
}
