/*
 * Checks, after CAD regeneration, that the drawing matches an avoidance plan, and throws
 * InvalidOperationException at the first mismatch. Verify compares counts and key sets first. It
 * then checks each snapshot's text position, dimension line and boxes against the plan's target.
 * Finally, every collision in the regenerated snapshots must be one the plan listed as remaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Calculation;

/// <summary>CAD 再生成后的执行后验证；任何超出文字位置/碰撞变化的动作都会拒绝提交。</summary>
public static class TextAvoidanceVerifier
{
    /// <summary>
    /// Scales the plan's geometry tolerance; for example, a tolerance of 0.001 allows 0.016 of
    /// drift per axis.
    /// </summary>
    private const double RenderPrecisionMargin = 16d;

    public static void Verify(
        IReadOnlyList<DimensionTextSnapshot> before,
        IReadOnlyList<DimensionTextSnapshot> actual,
        TextAvoidanceResult plan,
        TextAvoidanceOptions options)
    {
        // Keys are compared as sorted sequences, so their order may differ between before and
        // actual.
        if (before.Count != actual.Count || plan.Items.Count != before.Count ||
            !before.Select(s => s.Key).OrderBy(k => k).SequenceEqual(actual.Select(s => s.Key).OrderBy(k => k)))
            throw new InvalidOperationException("重生成后的对象集合与计划不一致。");

        IReadOnlyList<TextCollision> expectedCollisions = TextAvoidancePlanner.GetCollisions(actual, options);
        // 执行后再生成已被所选 AutoCAD 程序移动的文字坐标；只允许很小的渲染误差。
        // 真正的未解决碰撞仍必须完全属于本次计划已明确标记的残余碰撞。
        double tolerance = plan.GeometryTolerance * RenderPrecisionMargin;

        foreach (DimensionTextSnapshot original in before)
        {
            TextAvoidanceItem item = plan.Items.Single(i => i.Key == original.Key);
            DimensionTextSnapshot updated = actual.Single(s => s.Key == original.Key);
            TextPoint? targetPosition = item.TargetPosition;
            if (!targetPosition.HasValue ||
                !Near(updated.TextPosition, targetPosition.Value, tolerance) ||
                Math.Abs(updated.DimensionLineY - original.DimensionLineY) > tolerance)
                throw new InvalidOperationException("CAD 未保留计划文字位置或尺寸线位置。");
            TextPoint target = targetPosition.Value;

            // Expected boxes are the original boxes shifted by how far the text moved; for
            // example, text at (10, 5) planned at (12, 5) shifts every box by (2, 0).
            var expected = original.Boxes
                .Select(box => box.Translate(target.X - original.TextPosition.X, target.Y - original.TextPosition.Y))
                .ToList();
            if (updated.Boxes.Count != expected.Count)
                throw new InvalidOperationException("重生成改变了文字片段数量，已拒绝本次修改。");
            foreach (TextBox box in updated.Boxes)
            {
                // Corners must match in the same order.
                int index = expected.FindIndex(candidate => candidate.Corners.Zip(box.Corners, (a, b) => Near(a, b, tolerance)).All(equal => equal));
                if (index < 0) throw new InvalidOperationException("重生成改变了文字框形状、旋转或排布，已拒绝本次修改。");
                // Removing each matched box keeps two updated boxes from claiming the same
                // expected box.
                expected.RemoveAt(index);
            }
        }

        // Planned remaining collisions that no longer occur are accepted; only collisions outside
        // the plan fail.
        var allowed = new HashSet<TextCollision>(plan.RemainingCollisions);
        if (expectedCollisions.Any(collision => !allowed.Contains(collision)))
            throw new InvalidOperationException("重生成后的文字出现了计划之外的碰撞。");
    }

    private static bool Near(
        TextPoint first,
        TextPoint second,
        double tolerance)
    {
        // Each axis is compared separately, so a point may be off by the full tolerance in both X
        // and Y at once.
        return Math.Abs(first.X - second.X) <= tolerance &&
            Math.Abs(first.Y - second.Y) <= tolerance;
    }
}
