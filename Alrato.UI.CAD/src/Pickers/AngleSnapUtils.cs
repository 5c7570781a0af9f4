/*
 * Converts between radians and degrees, folds any angle into 0 to 360, and turns a screen offset
 * from a centre into a counterclockwise angle with 0 pointing right. It can also pull an angle
 * onto the nearest multiple of a step when it lies within a tolerance of it. PointToDegrees and
 * ApplySnap both pass their results through the normalising helpers.
 */
using System;

namespace Alrato.UI.CAD.Pickers
{
    /// <summary>
    /// 角度吸附公用工具类。
    /// </summary>
    public static class AngleSnapUtils
    {
        /// <summary>
        /// 将弧度转换为角度（0-360）。
        /// </summary>
        public static double RadiansToDegrees(double radians)
        {
            var degrees = radians * (180 / Math.PI) % 360;
            // The remainder keeps the sign of the input, so negatives are shifted up: -π/2 gives
            // -90, then 270.
            if (degrees < 0) degrees += 360;
            return degrees;
        }

        /// <summary>
        /// 将角度转换为弧度（输入支持任意范围，输出弧度）。
        /// </summary>
        public static double DegreesToRadians(double degrees)
        {
            var n = degrees % 360;
            if (n < 0) n += 360;
            return n * (Math.PI / 180.0);
        }

        /// <summary>
        /// 计算以中心点为基准、屏幕鼠标/点击位置偏移后的角度（返回 0-360，0 度向右）。
        /// </summary>
        public static double PointToDegrees(double dx, double screenDy)
        {
            // 屏幕向下为 Y 增加，取反后按数学坐标系计算：
            // 0 度向右，逆时针递增（向上 90 度，向下 270 度）
            var screenDyInWpf = -screenDy;
            // Example: a point 10 px straight above the centre has screenDy -10, which is flipped
            // to 10, so Atan2(10, 0) is π/2 and the result is 90.
            var rad = Math.Atan2(screenDyInWpf, dx);
            return RadiansToDegrees(rad);
        }

        /// <summary>
        /// 对角度应用步进吸附，带有容差带宽。
        /// </summary>
        /// <param name="angleDegrees">原始角度（0-360）</param>
        /// <param name="snapInterval">吸附步进间隔，默认 15 度</param>
        /// <param name="tolerance">吸附容差带，默认为 3.5 度</param>
        public static double ApplySnap(double angleDegrees, double snapInterval = 15.0, double tolerance = 3.5)
        {
            if (snapInterval <= 0 || tolerance <= 0)
            {
                return NormalizeAngle(angleDegrees);
            }

            var normalized = NormalizeAngle(angleDegrees);
            // Nearest multiple of the step. For 357 with step 15 this is Round(23.8) * 15 = 360;
            // the diff of 3 is within 3.5, and the 360 is folded to 0 on return.
            var snappedStep = Math.Round(normalized / snapInterval) * snapInterval;
            
            // 计算与最近的吸附步数之差（处理 360 与 0 的环形特性）
            var diff = Math.Abs(normalized - snappedStep);
            if (diff > snapInterval / 2)
            {
                diff = Math.Abs(diff - snapInterval);
            }

            // Outside the band the angle passes through unchanged: 20 with step 15 rounds to 15,
            // but the diff of 5 exceeds 3.5, so 20 is returned.
            if (diff <= tolerance)
            {
                return NormalizeAngle(snappedStep);
            }

            return normalized;
        }

        /// <summary>
        /// 标准化角度计算到 [0, 360) 之间。
        /// </summary>
        public static double NormalizeAngle(double degrees)
        {
            var angle = degrees % 360;
            if (angle < 0) angle += 360;
            // Values a hair below 360, such as -1e-12 shifted up, are folded onto 0 so the range
            // stays half-open.
            if (Math.Abs(angle - 360) < 1e-9) angle = 0;
            return angle;
        }
    }
}
