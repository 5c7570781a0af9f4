/*
 * Turns a text string into 2D outline profiles in millimetres: GDI+ lays out each character, the
 * glyph path is read back as polylines, and its loops are sorted into outer boundaries and holes.
 * ExtractTextProfiles2D drives the flow. It converts the millimetre height to a pixel font size at
 * 96 DPI, adds each non-blank character to its own GraphicsPath at a running x offset, and applies
 * the width factor and oblique shear. ConvertPathToProfiles2D then splits the path into figures,
 * converts points back to millimetres with y flipped, and builds Line2d loops. OptimizeProfiles
 * can afterwards merge touching collinear segments. GDI+ failures are caught and produce fewer or
 * no profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AlbeDor.Core.Utils
{
    public static class TextPathExtractor
    {
        /// <summary>
        /// 从文本字符串中提取2D轮廓路径
        /// </summary>
        /// <param name="text">要转换的文本</param>
        /// <param name="textStyle">文字样式</param>
        /// <returns>轮廓路径列表</returns>
        public static List<Profile2d> ExtractTextProfiles2D(string text, LcTextStyle textStyle, double height, double widthFactor = 1.0, double oblique = 0.0)
        {
            var profiles2D = new List<Profile2d>();

            // Null or empty text returns an empty list without touching GDI+.
            if (string.IsNullOrEmpty(text))
                return profiles2D;

            // The 1×1 bitmap only provides a Graphics for MeasureString; nothing is drawn on it.
            // An exception anywhere below ends the loop, and any profiles already appended are
            // still returned.
            try
            {
                // 使用GDI+进行文本处理
                using (var bitmap = new Bitmap(1, 1))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    using (var path = new GraphicsPath())
                    {
                        // 获取字体信息
                        var fontFamily = GetFontFamily(textStyle);
                        var fontStyle = GetFontStyle(textStyle);
                        // Converts millimetres to pixels at 96 DPI: a height of 10 gives 10 × 96 /
                        // 25.4 ≈ 37.8 px. ConvertPointToVector2 applies the inverse.
                        var fontSize = (float)(height * 96 / 25.4);

                        using (var font = new Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Pixel))
                        {
                            // 设置文本渲染参数
                            var format = StringFormat.GenericTypographic;
                            // Without MeasureTrailingSpaces, a lone space would measure as zero
                            // width in the space branch below. NoWrap keeps each measured string
                            // on one line.
                            format.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip | StringFormatFlags.MeasureTrailingSpaces;

                            // 逐个字符处理，确保准确的字间距
                            float currentX = 0;

                            // currentX is in pixels and only grows, so all characters sit on one
                            // baseline left to right. Line breaks count as whitespace and just
                            // advance the pen.
                            for (int i = 0; i < text.Length; i++)
                            {
                                var charStr = text[i].ToString();
                                // Whitespace advances the pen by a space's width and makes no
                                // outline.
                                if (char.IsWhiteSpace(text[i]))
                                {
                                    // 空格按固定宽度处理
                                    var spaceWidth = graphics.MeasureString(" ", font, int.MaxValue, format).Width;
                                    currentX += spaceWidth;
                                }
                                else
                                {
                                    // Giving each character its own path lets its outline be
                                    // transformed and converted independently of the others.
                                    using (var charPath = new GraphicsPath())
                                    {
                                        // 添加单个字符到路径
                                        charPath.AddString(charStr, fontFamily, (int)fontStyle,
                                                         fontSize, new PointF(currentX, 0), format);

                                        // 应用宽度系数和倾斜角度
                                        ApplyTextTransformations(charPath, widthFactor, oblique);

                                        // 将字符路径转换为轮廓
                                        var charProfiles = ConvertPathToProfiles2D(charPath);
                                        // ConvertPathToProfiles2D builds a fresh list per
                                        // character, so a hole can attach only to an outline of
                                        // the same character.
                                        profiles2D.AddRange(charProfiles);

                                        // 计算下一个字符的位置（应用width系数）
                                        var charWidth = graphics.MeasureString(charStr, font, int.MaxValue, format).Width;
                                        // The advance stays unscaled because the glyph offset is
                                        // scaled by widthFactor together with the outline itself.
                                        currentX += charWidth;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 如果GDI+方法失败，返回空列表
            }

            // The result is an empty list, never null, when nothing was produced.
            return profiles2D;
        }

        /// <summary>
        /// 从SVG路径数据提取轮廓
        /// </summary>
        /// <param name="svgPathData">SVG路径数据</param>
        /// <returns>轮廓路径列表</returns>
        public static List<Profile2d> ExtractProfilesFromSvgPath(string svgPathData)
        {
            var profiles2D = new List<Profile2d>();

            if (string.IsNullOrEmpty(svgPathData))
                return profiles2D;

            return profiles2D;
        }

        #region 私有辅助方法

        /// <summary>
        /// 获取字体族
        /// </summary>
        private static FontFamily GetFontFamily(LcTextStyle textStyle)
        {
            // The named family is used only when the style exists, is not flagged as missing its
            // font and names a file. Otherwise, or when the FontFamily constructor throws for an
            // unknown name, the generic sans-serif family is returned.
            try
            {
                if (textStyle != null && !textStyle.IsFontMiss)
                {
                    // 尝试使用指定的字体文件名
                    var fontFileName = textStyle.FontFileName;
                    if (!string.IsNullOrEmpty(fontFileName))
                    {
                        // 移除扩展名
                        if (fontFileName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                        {
                            // A name ending in .ttf, in any case, is cut to the file name without
                            // extension, e.g. "Foo.ttf" becomes "Foo", and used as the family
                            // name. Other names are passed through unchanged.
                            return new FontFamily(Path.GetFileNameWithoutExtension(fontFileName));
                        }
                        return new FontFamily(fontFileName);
                    }
                }
            }
            catch { }

            // 默认字体
            return FontFamily.GenericSansSerif;
        }

        /// <summary>
        /// 获取字体样式
        /// </summary>
        private static FontStyle GetFontStyle(LcTextStyle textStyle)
        {
            // This is System.Drawing.FontStyle, built from the style's Bold and Italic flags. A
            // null style gives Regular.
            var style = FontStyle.Regular;

            if (textStyle != null)
            {
                if (textStyle.Bold)
                    style |= FontStyle.Bold;
                if (textStyle.Italic)
                    style |= FontStyle.Italic;
            }

            return style;
        }

        /// <summary>
        /// 应用文本变换（宽度系数和倾斜角度）
        /// </summary>
        private static void ApplyTextTransformations(GraphicsPath path, double widthFactor, double oblique)
        {
            // Values within 1e-6 of neutral (width factor 1, oblique 0) add no transform, and an
            // identity matrix leaves the path untouched.
            using (var matrix = new Matrix())
            {
                // 应用宽度系数
                if (Math.Abs(widthFactor - 1.0) > 0.000001)
                {
                    matrix.Scale((float)widthFactor, 1.0f);
                }

                // 应用倾斜角度
                if (Math.Abs(oblique) > 0.000001)
                {
                    // oblique is in radians; shearing x by -tan(oblique) times y slants glyphs
                    // (GDI+ y grows downward), e.g. 0.2618 rad gives a shear of about -0.268.
                    matrix.Shear(-(float)Math.Tan(oblique), 0.0f);
                }

                if (!matrix.IsIdentity)
                {
                    path.Transform(matrix);
                }
            }
        }

        /// <summary>
        /// 将GraphicsPath转换为轮廓曲线
        /// </summary>
        private static List<Profile2d> ConvertPathToProfiles2D(GraphicsPath path)
        {
            var profiles2D = new List<Profile2d>();

            try
            {
                // PathData holds the path's points and type bytes. From here on every point is
                // taken as a polyline vertex, whatever its segment type.
                var pathData = path.PathData;

                // A path with no points, as for a character that has no outline, yields no
                // profiles.
                if (pathData.Points == null || pathData.Points.Length == 0)
                    return profiles2D;

                // 基于路径类型提取子路径
                var figures = ExtractFigures(pathData);

                foreach (var figure in figures)
                {
                    // Figures with fewer than three points cannot enclose an area and are dropped.
                    if (figure.Count < 3)
                        continue;

                    // 将点转换为曲线
                    var figureCurves = ConvertPointsToCurves(figure);
                    if (figureCurves.Count > 0)
                    {
                        // Area is computed from the flipped millimetre points, so
                        // counter-clockwise figures are positive. For (0,0),(1,0),(1,1),(0,1) the
                        // shoelace sum is 2 and the area is 1, so that figure becomes an outer
                        // boundary.
                        bool isOuterBoundary = CalculatePolygonArea(figure) > 0;// 面积大于0则为外轮廓，否则为内轮廓

                        // Zero or negative area marks a hole, which attaches to the most recently
                        // added outer profile. A hole seen before any outer profile is skipped.
                        if (isOuterBoundary)
                        {
                            // 外轮廓 → Profile2d
                            var newProfile = new Profile2d()
                            {
                                Outloop = figureCurves,
                            };
                            profiles2D.Add(newProfile);
                        }
                        else if (profiles2D.Count > 0)
                        {
                            // 内圆（如 O 的内孔）→ 加入最后一个Profile的Innerloops
                            var lastProfile = profiles2D.Last();
                            // Innerloops is created on the first hole only.
                            if (lastProfile.Innerloops == null)
                                lastProfile.Innerloops = new List<List<Curve2d>>();
                            lastProfile.Innerloops.Add(figureCurves);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 处理转换失败的情况
            }

            return profiles2D;
        }

        /// <summary>
        /// 从路径数据中提取所有子路径（figures）
        /// </summary>
        private static List<List<Vector2>> ExtractFigures(PathData pathData)
        {
            var figures = new List<List<Vector2>>();
            var currentFigure = new List<Vector2>();

            for (int i = 0; i < pathData.Points.Length; i++)
            {
                var point = ConvertPointToVector2(pathData.Points[i]);
                var type = pathData.Types[i];

                // 检查是否为新子路径的开始（MoveTo操作）
                bool isMoveTo = (type & 0x07) == 0; // 0 = MoveTo
                // Low three bits of 0 mark a start point, and the 0x80 bit marks the last point of
                // a closed figure. Example: types 0,1,1,0x81 give one four-point figure, and the
                // next start point opens a new one.
                bool isCloseFigure = (type & 0x80) != 0; // CloseFigure标志

                // The count check keeps an empty figure from being saved when a start point
                // directly follows a closed figure.
                if (isMoveTo && currentFigure.Count > 0)
                {
                    // 保存当前子路径并开始新的
                    figures.Add(currentFigure);
                    currentFigure = new List<Vector2>();
                }

                currentFigure.Add(point);

                // 如果遇到CloseFigure，保存当前子路径
                if (isCloseFigure && currentFigure.Count > 0)
                {
                    figures.Add(currentFigure);
                    currentFigure = new List<Vector2>();
                }
            }

            // 添加最后一个子路径
            if (currentFigure.Count > 0)
            {
                // A trailing figure without a close flag is still kept.
                figures.Add(currentFigure);
            }

            return figures;
        }

        /// <summary>
        /// 将点集合转换为曲线集合
        /// </summary>
        private static List<Curve2d> ConvertPointsToCurves(List<Vector2> points)
        {
            var curves = new List<Curve2d>();

            // 连接相邻点为直线段
            for (int i = 0; i < points.Count - 1; i++)
            {
                var start = points[i];
                var end = points[i + 1];

                // 避免过短的线段
                if (start.DistanceTo(end) > 1e-6)
                {
                    // Segments of 1e-6 mm or shorter are dropped, so repeated points produce no
                    // zero-length lines.
                    curves.Add(new Line2d(start, end));
                }
            }

            // 闭合子路径（如果首尾点不同）
            if (points.Count > 2)
            {
                // The closing segment from the last point back to the first is added unless the
                // two already coincide.
                var firstPoint = points.First();
                var lastPoint = points.Last();
                if (lastPoint.DistanceTo(firstPoint) > 1e-6)
                {
                    curves.Add(new Line2d(lastPoint, firstPoint));
                }
            }

            return curves;
        }

        /// <summary>
        /// 将PointF转换为Vector2（考虑坐标系统差异）
        /// </summary>
        private static Vector2 ConvertPointToVector2(PointF point)
        {
            // GDI+使用左上角原点，CAD使用左下角原点
            // 这里需要转换Y坐标系统并应用DPI缩放
            var x = point.X * 25.4 / 96; // 转换为毫米
            // Example: pixel (96, 48) becomes (25.4, −12.7) mm. Negating y turns GDI+'s downward y
            // axis into an upward one.
            var y = -point.Y * 25.4 / 96; // Y轴翻转并转换为毫米

            return new Vector2(x, y);
        }

        /// <summary>
        /// 计算多边形面积（用于判断轮廓方向）
        /// </summary>
        private static double CalculatePolygonArea(List<Vector2> points)
        {
            double area = 0;
            int n = points.Count;

            for (int i = 0; i < n; i++)
            {
                // j wraps to 0 on the last point, closing the polygon without the caller repeating
                // the first point.
                int j = (i + 1) % n;
                area += points[i].X * points[j].Y;
                area -= points[j].X * points[i].Y;
            }

            return area / 2.0;
        }

        /// <summary>
        /// 优化生成的轮廓（简化过于复杂的线条）
        /// </summary>
        public static List<Profile2d> OptimizeProfiles(List<Profile2d> profiles, double tolerance = 1e-6)
        {
            // New Profile2d objects are built and the inputs are left unmodified. Innerloops stays
            // null when the source has none, and null inner loops are skipped.
            var optimizedProfiles = new List<Profile2d>();

            foreach (var profile in profiles)
            {
                var optimizedProfile = new Profile2d();
                if (profile != null)
                    optimizedProfile.Outloop = OptimizeCurves(profile.Outloop, tolerance);
                if (profile.Innerloops != null)
                {
                    optimizedProfile.Innerloops = new List<List<Curve2d>>();
                    foreach (var innerloop in profile.Innerloops)
                    {
                        if (innerloop != null)
                        {
                            optimizedProfile.Innerloops.Add(OptimizeCurves(innerloop, tolerance));
                        }
                    }
                }
                optimizedProfiles.Add(optimizedProfile);
            }

            return optimizedProfiles;
        }

        /// <summary>
        /// 优化单条轮廓（合并共线线段）
        /// </summary>
        private static List<Curve2d> OptimizeCurves(List<Curve2d> curves, double tolerance)
        {
            // Null or empty input returns a new empty list.
            if (curves == null || curves.Count == 0)
                return new List<Curve2d>();

            var optimizedCurves = new List<Curve2d>();
            Curve2d current = null;

            foreach (var curve in curves)
            {
                if (curve is Line2d currentLine)
                {
                    // A run of connected collinear lines collapses into one line from the run's
                    // first start to its latest end. E.g. (0,0)-(1,0) followed by (1,0)-(2,0)
                    // becomes (0,0)-(2,0).
                    if (current is Line2d lastLine && AreCollinear(lastLine, currentLine, tolerance))
                    {
                        // 合并共线线段
                        current = new Line2d(lastLine.Start, currentLine.End);
                    }
                    else
                    {
                        if (current != null)
                            optimizedCurves.Add(current);
                        current = currentLine;
                    }
                }
                else
                {
                    // A curve that is not a line ends the current run and is kept unchanged.
                    if (current != null)
                    {
                        optimizedCurves.Add(current);
                        current = null;
                    }
                    optimizedCurves.Add(curve);
                }
            }

            // This flushes the last run. A loop's final segment and its first segment are never
            // merged with each other.
            if (current != null)
                optimizedCurves.Add(current);

            return optimizedCurves;
        }

        /// <summary>
        /// 检查两条线段是否共线
        /// </summary>
        private static bool AreCollinear(Line2d line1, Line2d line2, double tolerance)
        {
            // 检查端点是否足够接近
            if (line1.End.DistanceTo(line2.Start) > tolerance)
                return false;

            // 检查方向是否相同
            var dir1 = line1.Dir.Normalize();
            // Both directions are normalized, so the cross product is the sine of the angle
            // between them, and tolerance bounds that angle as well as the endpoint gap.
            var dir2 = line2.Dir.Normalize();

            var cross = dir1.Cross(dir2);
            return Math.Abs(cross) < tolerance;
        }

        #endregion
    }
}
