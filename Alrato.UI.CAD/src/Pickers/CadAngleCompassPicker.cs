/*
 * A square dial that lets the user pick an angle by pressing and dragging, and that draws itself
 * in OnRender. Mouse positions become counterclockwise degrees through AngleSnapUtils, are
 * optionally snapped, and are written to AngleDegrees. The degree and radian properties mirror
 * each other through their change callbacks, which a flag guards against re-entry. Both properties
 * bind two-way by default and affect rendering, so any change redraws the fan, pointer and label.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Alrato.UI.CAD.Pickers
{
    /// <summary>
    /// 表示一个操作精致的 CAD 圆心角度拾取拨盘（罗盘）控件。
    /// </summary>
    public class CadAngleCompassPicker : FrameworkElement
    {
        /// <summary>
        /// 标识 <see cref="AngleDegrees"/> 依赖属性。
        /// </summary>
        public static readonly DependencyProperty AngleDegreesProperty =
            DependencyProperty.Register(nameof(AngleDegrees), typeof(double), typeof(CadAngleCompassPicker),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender, OnAngleDegreesChanged));

        /// <summary>
        /// 标识 <see cref="AngleRadians"/> 依赖属性。
        /// </summary>
        public static readonly DependencyProperty AngleRadiansProperty =
            DependencyProperty.Register(nameof(AngleRadians), typeof(double), typeof(CadAngleCompassPicker),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender, OnAngleRadiansChanged));

        /// <summary>
        /// 标识 <see cref="SnapInterval"/> 依赖属性。
        /// </summary>
        public static readonly DependencyProperty SnapIntervalProperty =
            DependencyProperty.Register(nameof(SnapInterval), typeof(double), typeof(CadAngleCompassPicker), new PropertyMetadata(15.0));

        /// <summary>
        /// 标识 <see cref="SnapTolerance"/> 依赖属性。
        /// </summary>
        public static readonly DependencyProperty SnapToleranceProperty =
            DependencyProperty.Register(nameof(SnapTolerance), typeof(double), typeof(CadAngleCompassPicker), new PropertyMetadata(3.5));

        /// <summary>
        /// 标识 <see cref="IsSnapEnabled"/> 依赖属性。
        /// </summary>
        public static readonly DependencyProperty IsSnapEnabledProperty =
            DependencyProperty.Register(nameof(IsSnapEnabled), typeof(bool), typeof(CadAngleCompassPicker), new PropertyMetadata(true));

        /// <summary>
        /// True only between a left press on the control and its release; mouse moves change the
        /// angle only while this is set.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set while one angle callback writes the other property, so the second callback returns
        /// at once instead of writing back again.
        /// </summary>
        private bool _isInternalUpdating;

        public CadAngleCompassPicker()
        {
            // The default 110 x 110 size gives a dial radius of 110 / 2 - 6 = 49 in OnRender.
            Width = 110;
            Height = 110;
            Cursor = System.Windows.Input.Cursors.Hand;
            Focusable = true;
        }

        /// <summary>
        /// 获取或设置当前角度（0-360 度，3点（正右方）为 0 度，逆时针方向递增）。
        /// </summary>
        public double AngleDegrees
        {
            get => (double)GetValue(AngleDegreesProperty);
            set => SetValue(AngleDegreesProperty, value);
        }

        /// <summary>
        /// 获取或设置当前角度的弧度值（3点（正右方）为 0 弧度）。
        /// </summary>
        public double AngleRadians
        {
            get => (double)GetValue(AngleRadiansProperty);
            set => SetValue(AngleRadiansProperty, value);
        }

        /// <summary>
        /// 获取或设置角度的吸附步进角度（单位：度，默认 15 度）。
        /// </summary>
        public double SnapInterval
        {
            get => (double)GetValue(SnapIntervalProperty);
            set => SetValue(SnapIntervalProperty, value);
        }

        /// <summary>
        /// 获取或设置判定吸附的角度容差值（单位：度，默认 3.5 度）。
        /// </summary>
        public double SnapTolerance
        {
            get => (double)GetValue(SnapToleranceProperty);
            set => SetValue(SnapToleranceProperty, value);
        }

        /// <summary>
        /// 获取或设置是否启用角度吸附（默认为 True）。
        /// </summary>
        public bool IsSnapEnabled
        {
            get => (bool)GetValue(IsSnapEnabledProperty);
            set => SetValue(IsSnapEnabledProperty, value);
        }

        private static void OnAngleDegreesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadAngleCompassPicker picker && !picker._isInternalUpdating)
            {
                picker._isInternalUpdating = true;
                try
                {
                    var degrees = (double)e.NewValue;
                    // Only the radian mirror is normalised: setting 370 degrees stores the radians
                    // for 10 degrees while AngleDegrees keeps 370. SetCurrentValue leaves any
                    // binding on AngleRadians in place.
                    picker.SetCurrentValue(AngleRadiansProperty, AngleSnapUtils.DegreesToRadians(degrees));
                }
                finally
                {
                    picker._isInternalUpdating = false;
                }
            }
        }

        private static void OnAngleRadiansChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadAngleCompassPicker picker && !picker._isInternalUpdating)
            {
                picker._isInternalUpdating = true;
                try
                {
                    var radians = (double)e.NewValue;
                    // Negative radians come back positive: -π/2 becomes 270 degrees.
                    picker.SetCurrentValue(AngleDegreesProperty, AngleSnapUtils.RadiansToDegrees(radians));
                }
                finally
                {
                    picker._isInternalUpdating = false;
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the control, so a drag can sweep around the dial freely.
            CaptureMouse();
            _isDragging = true;
            // The press itself already sets an angle, so a single click picks a value without
            // dragging.
            UpdateAngleFromMouse(e.GetPosition(this));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging)
            {
                UpdateAngleFromMouse(e.GetPosition(this));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
            }
        }

        private void UpdateAngleFromMouse(Point pos)
        {
            // The centre comes from the laid-out size, matching the centre OnRender uses once the
            // actual size is positive.
            var cx = ActualWidth / 2.0;
            var cy = ActualHeight / 2.0;

            var dx = pos.X - cx;
            var dy = pos.Y - cy;

            // 防止鼠标在正中心死点问题
            if (Math.Sqrt(dx * dx + dy * dy) < 4.0)
            {
                return;
            }

            var rawDegrees = AngleSnapUtils.PointToDegrees(dx, dy);

            // 按住 Ctrl 时暂时禁用吸附
            bool snapActive = IsSnapEnabled && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control;

            // Holding Ctrl bypasses snapping only for this update; moving again without Ctrl snaps
            // as usual.
            var finalDegrees = rawDegrees;
            if (snapActive)
            {
                finalDegrees = AngleSnapUtils.ApplySnap(rawDegrees, SnapInterval, SnapTolerance);
            }

            // Rounding to two decimals keeps dragged values short. The write runs
            // OnAngleDegreesChanged, which updates AngleRadians, and AffectsRender triggers a
            // redraw.
            SetCurrentValue(AngleDegreesProperty, Math.Round(finalDegrees, 2));
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Before the first layout the actual size is 0, so the Width and Height set in the
            // constructor are used instead.
            var actualWidth = ActualWidth > 0 ? ActualWidth : Width;
            var actualHeight = ActualHeight > 0 ? ActualHeight : Height;

            if (actualWidth <= 0 || actualHeight <= 0) return;

            var center = new Point(actualWidth / 2.0, actualHeight / 2.0);
            // The 6 px margin keeps the border and the pointer cap inside the bounds, since the
            // cap has radius 4.5 and is drawn at radius - 2.
            var radius = Math.Min(actualWidth, actualHeight) / 2.0 - 6;

            // Nothing is drawn when the smaller side is 32 or less, because side / 2 - 6 must
            // exceed 10.
            if (radius <= 10) return;

            // 背景圆盘
            var bgBrush = new SolidColorBrush(Color.FromRgb(252, 253, 255));
            var borderPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 110, 125, 145)), 1.2);
            borderPen.Freeze();
            dc.DrawEllipse(bgBrush, borderPen, center, radius, radius);

            // 绘制已选择角度的扇形高亮区
            var degrees = AngleSnapUtils.NormalizeAngle(AngleDegrees);
            // Near 0 or 360 the start and end points of the fan coincide, so the highlight is
            // skipped below 0.1 and above 359.9.
            if (degrees > 0.1 && degrees < 359.9)
            {
                var fanGeometry = CreateFanGeometry(center, radius, degrees);
                var fanBrush = new SolidColorBrush(Color.FromArgb(40, 30, 120, 240));
                fanBrush.Freeze();
                dc.DrawGeometry(fanBrush, null, fanGeometry);
            }

            // 绘制刻度
            var majorPen = new Pen(new SolidColorBrush(Color.FromArgb(120, 90, 105, 125)), 1.2);
            var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 130, 145, 160)), 0.8);
            majorPen.Freeze();
            minorPen.Freeze();

            // Draws 24 ticks at 15-degree steps. Multiples of 90 are 6 long and other multiples of
            // 45 are 4.5, both with the darker pen; the rest are 2.5 with the lighter pen.
            for (int d = 0; d < 360; d += 15)
            {
                var rRad = d * (Math.PI / 180.0);
                var rCos = Math.Cos(rRad);
                var rSin = Math.Sin(rRad);

                // 屏幕坐标：X = center.X + r * cos(threeOClockRad)，Y = center.Y - r * sin(threeOClockRad)
                var isMajor90 = (d % 90 == 0);
                var isMajor45 = (d % 45 == 0);

                var tickLength = isMajor90 ? 6.0 : (isMajor45 ? 4.5 : 2.5);
                var pen = isMajor45 ? majorPen : minorPen;

                // Each tick runs inward from the rim by its length.
                var outer = new Point(center.X + rCos * radius, center.Y - rSin * radius);
                var inner = new Point(center.X + rCos * (radius - tickLength), center.Y - rSin * (radius - tickLength));

                dc.DrawLine(pen, outer, inner);
            }

            // 绘制拨盘指针
            var currentRad = degrees * (Math.PI / 180.0);
            // The pointer uses the normalised angle, so 370 and 10 point the same way.
            var pCos = Math.Cos(currentRad);
            var pSin = Math.Sin(currentRad);

            // The tip stops 2 px inside the rim and carries the round cap drawn below.
            var pointerTip = new Point(center.X + pCos * (radius - 2), center.Y - pSin * (radius - 2));
            var pointerPen = new Pen(new SolidColorBrush(Color.FromRgb(24, 110, 225)), 2.0);
            pointerPen.Freeze();
            dc.DrawLine(pointerPen, center, pointerTip);

            // 指针头部圆球
            var capBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var capPen = new Pen(new SolidColorBrush(Color.FromRgb(20, 100, 220)), 2.0);
            capBrush.Freeze();
            capPen.Freeze();
            dc.DrawEllipse(capBrush, capPen, pointerTip, 4.5, 4.5);

            // 中心基座
            var centerBrush = new SolidColorBrush(Color.FromRgb(30, 40, 60));
            centerBrush.Freeze();
            dc.DrawEllipse(centerBrush, null, center, 2.5, 2.5);

            // 渲染中心文字
            var valueText = $"{degrees:0.#}°";
            // The label shows the normalised angle with at most one decimal, so 45.26 becomes
            // 45.3. It is scaled for the control's DPI.
            var ftext = new FormattedText(
                valueText,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                10.5,
                new SolidColorBrush(Color.FromRgb(40, 50, 70)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Centred horizontally and placed 0.38 of the radius below the centre, clear of the
            // centre base.
            var textPos = new Point(center.X - ftext.Width / 2.0, center.Y + radius * 0.38 - ftext.Height / 2.0);
            dc.DrawText(ftext, textPos);
        }

        /// <summary>
        /// Builds a closed, filled pie slice from the centre to the 3 o'clock rim point, then along
        /// the arc counterclockwise to the given angle. The geometry is frozen before it is
        /// returned.
        /// </summary>
        private static StreamGeometry CreateFanGeometry(Point center, double radius, double degrees)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(center, true, true);
                
                // 绘制起点指向 3 点钟方向（0度）
                var startPoint = new Point(center.X + radius, center.Y);
                ctx.LineTo(startPoint, false, false);

                // 计算终点坐标
                var rad = degrees * (Math.PI / 180.0);
                // Example: 90 degrees gives (center.X, center.Y - radius), which is the top of the
                // dial, because screen Y grows downward.
                var endPoint = new Point(center.X + Math.Cos(rad) * radius, center.Y - Math.Sin(rad) * radius);

                // 判断弧线是否为大于 180 度的优弧
                bool isLargeArc = degrees > 180;
                
                // 在屏幕坐标中按逆时针方向绘制圆弧
                ctx.ArcTo(endPoint, new Size(radius, radius), 0, isLargeArc, SweepDirection.Counterclockwise, false, false);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
