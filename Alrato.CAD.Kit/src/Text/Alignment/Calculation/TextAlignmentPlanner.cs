/*
 * Computes a horizontal text-alignment plan from plain value snapshots. Inputs and options are
 * validated first. Each target box is then shifted so that its left, center or right edge matches
 * the reference's, leaving Y untouched. The result lists every non-reference target, including
 * those needing no move, with its old box, new box and shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Text.Alignment.Models;

namespace Alrato.CAD.Kit.Text.Alignment.Calculation
{
    /// <summary>
    /// 仅依赖值快照的计划入口，不包含 AutoCAD 类型；选择与写入由
    /// <see cref="Services.TextAlignmentService"/> 负责。
    /// </summary>
    public static class TextAlignmentPlanner
    {
        /// <summary>
        /// 按 Key 升序、StringComparer.Ordinal 输出计划。参考对象保持不动；
        /// 其他目标沿参考图元的水平阅读轴移动，垂直插入位置保持不变。
        /// 重复的目标 Key、与参考同 Key 但快照不同、非有限或非正宽高框、
        /// 以及数值精度无法满足容差的输入 throws ArgumentException。
        /// </summary>
        public static TextAlignmentPlan CreatePlan(
            TextAlignmentInput reference,
            IEnumerable<TextAlignmentInput> targets,
            TextAlignmentOptions options,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            if (targets == null) throw new ArgumentNullException(nameof(targets));
            ValidateOptions(options);
            ValidateInput(reference);
            cancellationToken.ThrowIfCancellationRequested();

            // Materialized once so the targets sequence is enumerated a single time for both the
            // validation pass and the planning pass.
            var candidates = targets.ToArray();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateInput(candidate);
                if (!keys.Add(candidate.Key))
                    throw new ArgumentException("目标稳定键重复。", nameof(targets));
                // The reference may also appear among the targets, but only if it compares equal
                // to the reference object; it is then skipped when planning.
                if (candidate.Key == reference.Key && candidate != reference)
                    throw new ArgumentException("同一个参考对象包含不一致的快照。", nameof(targets));
            }

            var referenceEdge = Edge(reference.Bounds, options.Mode);
            var changes = new List<TextAlignmentChange>();
            foreach (var target in candidates.OrderBy(input => input.Key, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (target.Key == reference.Key) continue;

                // In Left mode, a reference MinX of 10 and a target MinX of 7.5 give a delta of
                // 2.5, moving the target right.
                var delta = referenceEdge - Edge(target.Bounds, options.Mode);
                if (!IsFinite(delta))
                    throw new ArgumentException("对齐位移超出有限数值范围。", nameof(targets));
                // Shifts within tolerance are snapped to zero so nearly aligned text counts as
                // unchanged; with tolerance 1e-8, a delta of 5e-9 becomes 0.
                if (Math.Abs(delta) <= options.PositionTolerance) delta = 0;

                var aligned = new TextAlignmentBounds(
                    target.Bounds.MinX + delta,
                    target.Bounds.MinY,
                    target.Bounds.MaxX + delta,
                    target.Bounds.MaxY);
                // Adding the delta can overflow to infinity or, at large magnitudes, lose the
                // box's width to rounding, so the moved box is checked again.
                ValidateBounds(aligned);
                // Rounding in the additions can leave the new edge further off than the tolerance
                // when coordinates are large relative to it; such input is rejected rather than
                // planned imprecisely.
                if (Math.Abs(Edge(aligned, options.Mode) - referenceEdge) > options.PositionTolerance)
                    throw new ArgumentException("坐标精度不足以满足本次位置容差。", nameof(targets));

                changes.Add(new TextAlignmentChange(target.Key, target.Bounds, aligned, delta));
            }
            return new TextAlignmentPlan(reference, options, changes);
        }

        internal static void ValidateOptions(TextAlignmentOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (!Enum.IsDefined(typeof(TextAlignmentMode), options.Mode))
                throw new ArgumentOutOfRangeException(nameof(options), "未知的文字框对齐方式。");
            // Zero, negative, NaN or infinite tolerances are rejected; the snapping and
            // post-checks in CreatePlan rely on a positive finite value.
            if (!IsFinite(options.PositionTolerance) || options.PositionTolerance <= 0)
                throw new ArgumentOutOfRangeException(nameof(options), "位置容差必须是有限正数。");
        }

        private static void ValidateInput(TextAlignmentInput input)
        {
            if (input == null) throw new ArgumentException("文字快照不能为空。");
            if (string.IsNullOrWhiteSpace(input.Key)) throw new ArgumentException("文字稳定键不能为空。");
            ValidateBounds(input.Bounds);
        }

        private static void ValidateBounds(TextAlignmentBounds box)
        {
            if (!(IsFinite(box.MinX) && IsFinite(box.MinY) && IsFinite(box.MaxX) && IsFinite(box.MaxY))
                || box.MaxX <= box.MinX || box.MaxY <= box.MinY)
                throw new ArgumentException("文字框必须具有有限坐标和正的宽高。");
        }

        /// <summary>
        /// 按参考图元的阅读方向取水平基准线。
        /// Left = MinX / Center = (MinX+MaxX)/2 / Right = MaxX。垂直坐标永不改变。
        /// </summary>
        private static double Edge(TextAlignmentBounds box, TextAlignmentMode mode)
        {
            switch (mode)
            {
                case TextAlignmentMode.Left:
                    return box.MinX;
                case TextAlignmentMode.Center:
                    // Halving each side before adding keeps the sum finite near the limit of the
                    // double range; MinX 2 and MaxX 6 give 1 + 3 = 4.
                    return (box.MinX / 2) + (box.MaxX / 2);
                case TextAlignmentMode.Right:
                    return box.MaxX;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
