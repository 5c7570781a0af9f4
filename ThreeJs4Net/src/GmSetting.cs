/*
 * Holds tessellation settings, chiefly the detail level. getLevelCount turns a radius into a
 * segment count for a full circle, and getDivAngles steps through an arc at 2π divided by that
 * count.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;



namespace ThreeJs4Net
{
    // 几何数据构建配置
    public class GmSetting
    {
        // config
        public double arcSegLength;
        public double arcSegMaxAngle;
        public GmDetailLevel DetailLevel;
        public const double PI2 = Math.PI * 2;
        public const double PI = Math.PI;
        public const double ExtLength = 1000;
        public const double DivUnitLength = 10;
        internal GmSetting(GmDetailLevel level)
        {
            this.DetailLevel = level;
        }
        public static Dictionary<string, ListEx<Vector3>> sameLines;
        // 按半径计算弧所有面数以及面数角度
        // 输入startAngle 和endAngle
        internal ListEx<double> getDivAngles(double startAngle, double endAngle, double radius, ref int divCount,bool clockwise = false)
        {
            // The step is negated for clockwise arcs. Example: start 0, end π, radius 10 at Low
            // detail gives 6 segments, a step of π/3, and angles 0, π/3, 2π/3, π.
            var lc = this.getLevelCount(radius);
            // 每个小面对应的角度
            var divAngle = PI2 / lc;
            var angles = new ListEx<double>();

            double ang = startAngle;
            var sign = clockwise ? -1 : 1;
            divAngle *= sign;

            while (true)
            {
                angles.Push(ang);
                if (!clockwise && MathEx.FloatGE(ang + divAngle, endAngle)) break;
                if (clockwise && MathEx.FloatLE(ang + divAngle, endAngle)) break;
                // The first interior angle snaps to the next multiple of the step, in the walking
                // direction, so arcs with different starts share one grid. If it lands on the
                // start, one more step is taken.
                if (ang == startAngle)
                {
                    ang = Math.Ceiling(startAngle / divAngle) * divAngle;
                    if (MathEx.FloatEQ(ang, startAngle, 10E-9))
                    {
                        ang += divAngle;
                    }
                }
                else
                {
                    ang += divAngle;
                }
            }
             // The end angle is skipped for a full turn, where it would repeat the start, so a
             // full circle yields exactly lc angles.
             if (!MathEx.FloatEQ(startAngle + PI2 * sign, endAngle, 10E-9 ))
                angles.Push(endAngle);
            return angles;
        }

        internal GmSetting setDetailLevel(GmDetailLevel level)
        {
            return this;
        }

        // 根据半径计算圆的分割面数
        // 面数分级，根据实际大小给出
        internal int getLevelCount(double radius)
        {
            // Each detail level has its own table, and any level other than Low, Middle or High
            // uses the last one; e.g. radius 120 at Middle gives 24.
            if (this.DetailLevel == GmDetailLevel.Low)
            {
                if (radius <= 20) return 6;
                if (radius <= 50) return 10;
                if (radius <= 100) return 12;
                if (radius <= 150) return 14;
                if (radius <= 200) return 16;
                if (radius <= 250) return 18;
                if (radius <= 300) return 20;
                return 26;
            }
            else if (this.DetailLevel == GmDetailLevel.Middle)
            {
                if (radius <= 20) return 10;
                if (radius <= 50) return 16;
                if (radius <= 100) return 20;
                if (radius <= 150) return 24;
                if (radius <= 200) return 30;
                if (radius <= 250) return 32;
                if (radius <= 300) return 36;
                return 40;
            }
            else if (this.DetailLevel == GmDetailLevel.High)
            {
                if (radius <= 20) return 14;
                if (radius <= 50) return 24;
                if (radius <= 100) return 32;
                if (radius <= 150) return 34;
                if (radius <= 200) return 48;
                if (radius <= 250) return 50;
                if (radius <= 300) return 64;
                return 70;
            }
            else
            {
                if (radius <= 20) return 20;
                if (radius <= 50) return 32;
                if (radius <= 100) return 48;
                if (radius <= 150) return 50;
                if (radius <= 200) return 60;
                if (radius <= 250) return 60;
                if (radius <= 300) return 70;
                return 80;
            }
        }

    }
}
