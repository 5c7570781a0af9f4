/*
 * Opens a borderless, transparent WPF window over the current AutoCAD view, lets the user draw
 * freehand or shape strokes on an InkCanvas, and on save turns the ink into a NoteDraft that holds
 * both serialized ink and polygon outlines in drawing coordinates. Frame.Read gives the window
 * rectangle, the drawing units per DIP and a world-to-canvas matrix. Wheel zoom and middle-button
 * pan change the AutoCAD view, then reread the frame and remap the strokes and all history through
 * ApplyFrame, so the ink stays put on the drawing. Input errors, a cancelled token or a failed
 * current() check are stored and rethrown once the dialog closes. Finish runs only after a true
 * dialog result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Point = System.Windows.Point;
using static Alrato.CAD.Kit.Review.Annotations.Interaction.NoteCapture;
using static Alrato.CAD.Kit.Review.Annotations.Calculation.NoteInkGeometry;

namespace Alrato.CAD.Kit.Review.Annotations.Views;

/// <remarks>手写限制为平面单视口；关闭后再转换为批注。</remarks>
internal static class NoteInkEditor
{
    /// <summary>
    /// FlatteningTolerance is in canvas DIPs, because strokes are flattened before they are mapped
    /// back to world coordinates. WheelFactor is the zoom ratio for one 120-unit wheel notch. The
    /// pen width limits bound the DIP width that PenDipWidth may produce.
    /// </summary>
    private const double FlatteningTolerance = 0.15,
                         WheelFactor = 1.2,
                         DefaultPenDipWidth = 4,
                         MinimumPenDipWidth = .01,
                         MaximumPenDipWidth = 5_000,
                         BroadPenAspect = 4;
    private const byte BroadPenOpacity = 128;
    /// <summary>
    /// Skewed tip transform for the "斜笔" tip, so the stroke's thickness depends on its direction.
    /// </summary>
    private static readonly Matrix CalligraphyTip = new(1, 1.5, 2.2, 1, 0, 0);
    /// <summary>
    /// UndoLimit caps the number of stored snapshots. ContextPollMilliseconds is the interval at
    /// which the background timer rechecks the token and the current() predicate.
    /// </summary>
    private const int UndoLimit = 30,
                      ContextPollMilliseconds = 150;

    /// <summary>
    /// Blocks in a modal dialog. It returns the updated draft on save and null on cancel or on a
    /// document switch. It throws if input handling failed or if the context is no longer valid
    /// when Finish runs.
    /// </summary>
    internal static NoteDraft? Capture(
        Document document, Window owner, NoteDraft draft, CancellationToken token, Func<bool> current)
    {
        RequirePlane(document);
        // Frame is reassigned by ApplyFrame, and every closure below reads the latest value.
        var frame = Frame.Read(document, owner);
        var dialog = new Window
        {
            Title = "手写批注", WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false,
            Left = frame.Left, Top = frame.Top, Width = frame.Width,
            Height = frame.Height, Owner = owner
        };
        var root = new Grid();
        dialog.Content = root;
        // Alpha 1 rather than fully transparent, so the layered window's pixels are not zero-alpha
        // and still take mouse input while looking clear.
        var canvas = new InkCanvas { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
        // Pen width is kept in drawing units, so zooming leaves line thickness fixed on the
        // drawing. For example, 4 DIP at 0.5 units per DIP is 2 units.
        var basePenWorldWidth = DefaultPenDipWidth * frame.UnitsPerDip;
        canvas.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Colors.Red,
            Width = DefaultPenDipWidth,
            Height = DefaultPenDipWidth,
            IgnorePressure = false,
            FitToCurve = true,
        };
        Debug.WriteLine($"[Alrato.CAD.Kit.Note][ink frame] rect={frame.Left:R},{frame.Top:R},{frame.Width:R},{frame.Height:R},unitPerDip={frame.UnitsPerDip:R},matrix={frame.WorldToCanvas}");
        root.Children.Add(canvas);
        var shapePath = new System.Windows.Shapes.Path { IsHitTestVisible = false };
        root.Children.Add(shapePath);
        var tools = new WrapPanel { Background = Brushes.WhiteSmoke, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8), MaxWidth = 900 };
        root.Children.Add(tools);
        // Undo holds full stroke snapshots, and its last entry is always the current state. Redo
        // holds the snapshots that undo popped.
        var undo = new List<StrokeCollection>();
        var redo = new Stack<StrokeCollection>();
        // replacing keeps Commit from recording the programmatic swaps made by undo and redo.
        // dirty makes closing ask the user first. allowClose skips that prompt for closes the code
        // starts itself.
        var replacing = false; var dirty = false; var allowClose = false;
        NoteInkShape? shape = null; Point? shapeStart = null; Stroke? shapePreview = null;
        Point? pan = null;
        var previousEditingMode = InkCanvasEditingMode.Ink;
        var penWorldWidth = basePenWorldWidth;
        var tip = "圆笔";
        var penColor = Colors.Red;
        var pressure = new CheckBox { Content = "压感", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        Exception? inputFailure = null;
        // Converts a drawing-unit width to DIPs, clamped to 0.01–5000. At 0.25 units per DIP, 2
        // units gives 8 DIP.
        double PenDipWidth(double world) =>
            Math.Max(MinimumPenDipWidth, Math.Min(MaximumPenDipWidth, world / frame.UnitsPerDip));
        // Rebuilds the default attributes from the chosen tip, colour, width and pressure box. The
        // "宽头笔" tip is four times taller, rectangular, half transparent and ignores pressure. This
        // must rerun whenever units per DIP changes.
        void UpdatePen()
        {
            var attributes = canvas.DefaultDrawingAttributes;
            attributes.Width = PenDipWidth(penWorldWidth);
            attributes.Height = PenDipWidth(penWorldWidth * (tip == "宽头笔" ? BroadPenAspect : 1));
            attributes.StylusTip = tip == "宽头笔" ? StylusTip.Rectangle : StylusTip.Ellipse;
            attributes.StylusTipTransform = tip == "斜笔"
                ? CalligraphyTip : Matrix.Identity;
            attributes.IgnorePressure = tip == "宽头笔" || !(pressure.IsChecked ?? false);
            attributes.Color = Color.FromArgb(tip == "宽头笔" ? BroadPenOpacity : (byte)255,
                penColor.R, penColor.G, penColor.B);
        }
        // Shared guard: a cancelled token or a false current() aborts the action with
        // OperationCanceledException.
        void EnsureActive()
        {
            token.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException("手写所属图纸、空间或 UCS 已改变。");
        }
        // Wraps canvas input and timer ticks. Any exception, cancellation included, is stored and
        // ends the dialog with a false result, and Capture rethrows it after ShowDialog returns.
        void Input(Action action)
        {
            try { EnsureActive(); action(); }
            catch (Exception error)
            {
                // WPF 输入可能被宿主吞掉；显式保留失败并按取消处理。
                inputFailure = error; Debug.WriteLine("[Alrato.CAD.Kit.Note][ink input] " + error);
                allowClose = true; dialog.DialogResult = false;
            }
        }
        // Records a new undo step after each collected, erased or cleared edit. Past 30 entries
        // the oldest is dropped, and any new edit empties redo.
        void Commit()
        {
            if (replacing) return;
            dirty = true; undo.Add(canvas.Strokes.Clone());
            if (undo.Count > UndoLimit) undo.RemoveAt(0);
            redo.Clear();
        }
        // Swaps the whole stroke collection under the replacing flag, so the swap itself never
        // becomes an undo step.
        void ReplaceStrokes(StrokeCollection strokes)
        {
            replacing = true;
            try { canvas.Strokes = strokes; dirty = true; }
            finally { replacing = false; }
        }
        // Toolbar buttons show errors in a message box and keep the dialog open, unlike canvas
        // input, which closes it.
        void Command(string title, Action action)
        {
            var button = new Button { Content = title, Margin = new Thickness(2), Padding = new Thickness(7, 4, 7, 4) };
            button.Click += (_, _) =>
            {
                try { EnsureActive(); action(); }
                catch (Exception error) { MessageBox.Show(dialog, error.Message, "手写批注"); }
            };
            tools.Children.Add(button);
        }
        void UsePen()
        {
            shape = null; canvas.EditingMode = InkCanvasEditingMode.Ink;
            canvas.DefaultDrawingAttributes.FitToCurve = true;
        }
        void UseEraser()
        {
            shape = null; canvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
        }
        // Stored ink is in coordinates relative to the draft's first boundary point. Shifting by
        // that point and then applying WorldToCanvas reverses the local mapping that Finish saves.
        if (draft.InkData.Length != 0)
        {
            using var stored = new MemoryStream(draft.InkData, false);
            var loaded = new StrokeCollection(stored);
            var placementOrigin = draft.Boundary[0];
            var placement = Matrix.Identity;
            placement.Translate(placementOrigin.X, placementOrigin.Y);
            placement.Append(frame.WorldToCanvas);
            loaded.Transform(placement, true);
            canvas.Strokes = loaded;
        }
        // The baseline snapshot, so the first undo has a state to return to. The undo button needs
        // at least two entries.
        undo.Add(canvas.Strokes.Clone());
        Command("自由笔", UsePen);
        foreach (var tool in new[] { ("直线", NoteInkShape.Line), ("矩形", NoteInkShape.Rectangle), ("椭圆", NoteInkShape.Ellipse) })
        {
            Command(tool.Item1, () =>
            {
                shape = tool.Item2; canvas.EditingMode = InkCanvasEditingMode.None;
            });
        }
        Command("橡皮擦", UseEraser);
        foreach (var value in new[] { ("红", Colors.Red), ("黄", Colors.Yellow), ("绿", Colors.Green), ("青", Colors.Cyan), ("蓝", Colors.Blue), ("品红", Colors.Magenta), ("黑", Colors.Black) })
        {
            Command(value.Item1, () => { penColor = value.Item2; UpdatePen(); });
        }
        foreach (var value in new[] { "圆笔", "宽头笔", "斜笔" })
        {
            Command(value, () => { tip = value; UpdatePen(); });
        }
        tools.Children.Add(pressure);
        pressure.Checked += (_, _) => UpdatePen(); pressure.Unchecked += (_, _) => UpdatePen();
        // Widths are multiples of the default world width, so "细" at 0.5 units per DIP is 1 unit,
        // which is 2 DIP.
        Command("细", () => { penWorldWidth = basePenWorldWidth / 2; UpdatePen(); });
        Command("中", () => { penWorldWidth = basePenWorldWidth; UpdatePen(); });
        Command("粗", () => { penWorldWidth = basePenWorldWidth * 2; UpdatePen(); });
        // Moves the current snapshot to redo and restores a clone of the one below it. The clone
        // keeps later canvas edits from changing the stored history.
        Command("撤销", () =>
        {
            if (undo.Count < 2) return;
            redo.Push(undo[^1]); undo.RemoveAt(undo.Count - 1);
            ReplaceStrokes(undo[^1].Clone());
        });
        // The popped snapshot becomes the current undo entry again, and a separate clone goes onto
        // the canvas.
        Command("重做", () =>
        {
            if (redo.Count == 0) return;
            var value = redo.Pop(); undo.Add(value.Clone()); ReplaceStrokes(value.Clone());
        });
        // Clear is recorded like any other edit, so it can be undone.
        Command("清空", () => { canvas.Strokes.Clear(); Commit(); });
        // Saving needs at least one stroke. The thrown message is shown by the Command wrapper.
        Command("保存笔迹", () =>
        {
            if (canvas.Strokes.Count == 0) throw new ArgumentException("没有可保存的笔迹。");
            allowClose = true; dialog.DialogResult = true;
        });
        Command("取消", () => dialog.Close());
        // Closes made by the user while there are unsaved edits go through the choice prompt.
        // Continue keeps editing, Save closes with a true result only if strokes exist, and any
        // other answer lets the close go ahead.
        dialog.Closing += (_, args) =>
        {
            if (allowClose || !dirty) return;
            var result = NoteCloseChoice.Ask(dialog, true);
            if (result == NoteCloseDecision.Continue) args.Cancel = true;
            else if (result == NoteCloseDecision.Save)
            {
                args.Cancel = true;
                if (canvas.Strokes.Count > 0)
                {
                    allowClose = true;
                    // The true result is set later through the dispatcher, because the current
                    // close has just been cancelled inside Closing.
                    dialog.Dispatcher.BeginInvoke(new Action(() => dialog.DialogResult = true));
                }
                else MessageBox.Show(dialog, "笔迹为空，无法保存；可选择放弃并关闭或继续编辑。", "手写批注");
            }
        };
        // Escape goes through Closing, so unsaved edits still prompt. Ctrl+Enter saves at once,
        // but only when strokes exist.
        dialog.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) { args.Handled = true; dialog.Close(); }
            else if (args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (canvas.Strokes.Count > 0) { allowClose = true; dialog.DialogResult = true; }
            }
        };
        // Builds the canvas-to-canvas change from the old frame to the new one. It applies that
        // change to the visible strokes and to every undo and redo snapshot, so later undos match
        // the new view.
        void ApplyFrame(Frame next)
        {
            var mapping = frame.WorldToCanvas; mapping.Invert(); mapping.Append(next.WorldToCanvas);
            canvas.Strokes.Transform(mapping, true);
            foreach (var value in undo) value.Transform(mapping, true);
            foreach (var value in redo) value.Transform(mapping, true);
            // The pen width in drawing units stays the same, but its DIP width has to be worked
            // out again for the new scale.
            frame = next; UpdatePen();
            dialog.Left = next.Left; dialog.Top = next.Top; dialog.Width = next.Width; dialog.Height = next.Height;
        }
        canvas.StrokeCollected += (_, _) => Commit();
        canvas.StrokeErased += (_, _) => Commit();
        // Builds a non-smoothed stroke from the geometry helper's points between the press point
        // and the cursor. It is drawn only in the overlay path until the mouse is released.
        void UpdateShapePreview(Point last)
        {
            if (shapeStart is not { } start || shape is not { } kind) return;
            var points = Shape(kind,
                new NotePoint(start.X, start.Y, 0), new NotePoint(last.X, last.Y, 0));
            var attributes = canvas.DefaultDrawingAttributes.Clone();
            attributes.FitToCurve = false;
            shapePreview = new Stroke(
                new StylusPointCollection(points.Select(p => new StylusPoint(p.X, p.Y))), attributes);
            // GetGeometry returns the stroke's outline, so the preview is filled rather than
            // stroked.
            shapePath.Data = shapePreview.GetGeometry();
            shapePath.Fill = new SolidColorBrush(attributes.Color);
        }
        void CancelShapePreview()
        {
            shapeStart = null; shapePreview = null; shapePath.Data = null;
        }
        canvas.PreviewMouseWheel += (_, args) => Input(() =>
        {
            args.Handled = true;
            // WPF 的 InkCanvas 可先吞掉滚轮；捕获后自己围绕鼠标点缩放。
            if (args.LeftButton == MouseButtonState.Pressed || pan.HasValue) return;
            // Converts the cursor's canvas point back to world coordinates, so zoom can centre on
            // it.
            var screen = args.GetPosition(canvas);
            var mapping = frame.WorldToCanvas; mapping.Invert();
            var world = mapping.Transform(screen);
            using var view = document.Editor.GetCurrentView();
            // One notch forward (Delta 120) gives 1.2^-1 ≈ 0.833, which zooms in; one notch back
            // gives 1.2.
            var factor = Math.Pow(WheelFactor, -args.Delta / 120d);
            // The world offset from the view target is rotated by ViewTwist into view-plane
            // coordinates. This is the inverse of At in Frame.Read.
            var offsetX = world.X - view.Target.X;
            var offsetY = world.Y - view.Target.Y;
            var cos = Math.Cos(view.ViewTwist);
            var sin = Math.Sin(view.ViewTwist);
            // CenterPoint 位于目标镜头平面；二维视口现在允许非零 ViewTwist。
            var target = new Point2d(
                offsetX * cos - offsetY * sin,
                offsetX * sin + offsetY * cos);
            // New centre = C + (P − C)(1 − f). Together with width and height scaled by f, this
            // keeps point P at the same fraction of the window. For example, C=0, P=10, f=0.8
            // moves the centre to 2.
            view.CenterPoint = new Point2d(
                view.CenterPoint.X + (target.X - view.CenterPoint.X) * (1 - factor),
                view.CenterPoint.Y + (target.Y - view.CenterPoint.Y) * (1 - factor));
            // 保持屏幕上的图纸长宽比；只接受当前 CAD 程序自己解出的投影。
            view.Width *= factor; view.Height *= factor;
            document.Editor.SetCurrentView(view);
            ApplyFrame(Frame.Read(document, owner));
        });
        // Middle button starts a pan and saves the editing mode, so inking pauses until release.
        // Left button with a shape tool starts a shape preview instead of ink.
        canvas.PreviewMouseDown += (_, args) => Input(() =>
        {
            if (args.ChangedButton == MouseButton.Middle)
            {
                CancelShapePreview();
                pan = args.GetPosition(canvas);
                previousEditingMode = canvas.EditingMode;
                canvas.EditingMode = InkCanvasEditingMode.None;
                canvas.CaptureMouse();
                args.Handled = true;
            }
            else if (args.ChangedButton == MouseButton.Left && shape.HasValue)
            {
                shapeStart = args.GetPosition(canvas);
                UpdateShapePreview(shapeStart.Value);
                canvas.CaptureMouse(); args.Handled = true;
            }
        });
        canvas.PreviewMouseMove += (_, args) => Input(() =>
        {
            // A shape drag takes precedence over panning.
            if (shapeStart is { } && args.LeftButton == MouseButtonState.Pressed)
            {
                UpdateShapePreview(args.GetPosition(canvas));
                args.Handled = true; return;
            }
            if (pan is not { } start || args.MiddleButton != MouseButtonState.Pressed) return;
            var screen = args.GetPosition(canvas);
            // The difference is in DIPs and is scaled to drawing units. X is subtracted and Y
            // added because screen Y runs downward.
            var delta = screen - start;
            using var view = document.Editor.GetCurrentView();
            view.CenterPoint = new Point2d(
                view.CenterPoint.X - delta.X * frame.UnitsPerDip,
                view.CenterPoint.Y + delta.Y * frame.UnitsPerDip);
            document.Editor.SetCurrentView(view);
            ApplyFrame(Frame.Read(document, owner));
            // The pan anchor is moved each step, so the next delta is incremental rather than
            // counted from the original press.
            pan = screen;
        });
        // Middle release restores the saved editing mode. Left release with an active shape
        // recomputes the final preview, adds it as a real stroke and commits it.
        canvas.PreviewMouseUp += (_, args) => Input(() =>
        {
            if (args.ChangedButton == MouseButton.Middle)
            {
                pan = null; canvas.EditingMode = previousEditingMode;
                canvas.ReleaseMouseCapture(); args.Handled = true;
            }
            else if (args.ChangedButton == MouseButton.Left && shapeStart.HasValue)
            {
                UpdateShapePreview(args.GetPosition(canvas));
                if (shapePreview is not null)
                {
                    canvas.Strokes.Add(shapePreview); Commit();
                }
                CancelShapePreview();
                canvas.ReleaseMouseCapture(); args.Handled = true;
            }
        });
        // 另一个 WPF/AutoCAD/ActiveX 交互会夺走捕获时，结束半途几何，不遗留无按键画布。
        canvas.LostMouseCapture += (_, _) =>
        {
            // This also fires on the ordinary releases above. By then the preview has been added
            // or cleared and pan is null, so only the harmless reset runs.
            CancelShapePreview();
            if (pan is null) return;
            pan = null; canvas.EditingMode = previousEditingMode;
        };
        // Switching to another document closes the dialog with a false result, so Capture returns
        // null instead of throwing.
        DocumentCollectionEventHandler contextChanged = (_, args) =>
        {
            if (args.Document != document)
            {
                allowClose = true; dialog.DialogResult = false;
            }
        };
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += contextChanged;
        var contextPoll = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(ContextPollMilliseconds)
        };
        // The empty action exists only so Input runs EnsureActive on each tick. A failed check
        // ends the dialog through the stored-failure path.
        contextPoll.Tick += (_, _) => Input(() => { /* reuses EnsureActive only */ });
        bool? dialogResult;
        // The timer is stopped and the handler removed even when ShowDialog throws, so neither
        // outlives the dialog.
        try { contextPoll.Start(); dialogResult = dialog.ShowDialog(); }
        finally { contextPoll.Stop();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= contextChanged;
        }
        // Any stored failure, including token cancellation caught by Input, surfaces here as
        // InvalidOperationException and no draft is returned.
        if (inputFailure is not null)
            throw new InvalidOperationException("手写输入已停止，未写入批注：" + inputFailure.Message, inputFailure);
        return dialogResult == true ? Finish() : null;
        NoteDraft? Finish()
        {
            // 对话框关闭后仍必须确认图纸上下文没有改变。
            EnsureActive();
            // 自由笔、直线、矩形、椭圆全部落入同一 DWG 友好的 Polyline。
            var inverse = frame.WorldToCanvas; inverse.Invert();
            // The anchor is the world point under the canvas top-left corner, and its Z comes from
            // the current UCS origin.
            var origin = inverse.Transform(new Point(0, 0));
            // 图纸局部目标 Z 必须随文档/UCS 解析。
            var anchor = new NotePoint(
                origin.X, origin.Y, document.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Origin.Z);
            var strokes = new List<NoteStroke>();
            foreach (var stroke in canvas.Strokes)
            {
                // Each stroke's filled outline is flattened at 0.15 DIP in canvas space before
                // points are mapped to world coordinates.
                var geometry = stroke.GetGeometry().GetFlattenedPathGeometry(
                    FlatteningTolerance, ToleranceType.Absolute);
                var outlines = new List<NotePoint[]>();
                foreach (var figure in geometry.Figures)
                {
                    var points = new List<Point> { figure.StartPoint };
                    // Only line-type segments add points. Other segment types add nothing to the
                    // outline.
                    foreach (var segment in figure.Segments)
                        if (segment is PolyLineSegment line) points.AddRange(line.Points);
                        else if (segment is LineSegment single) points.Add(single.Point);
                    var valid = points.Select(inverse.Transform).Select(p => new NotePoint(p.X, p.Y, anchor.Z)).ToArray();
                    // Figures under three points cannot form an area and are dropped. A stroke
                    // left with no figures is missing from Strokes but stays in the serialized
                    // ink.
                    if (valid.Length >= 3) outlines.Add(valid);
                }
                if (outlines.Count > 0)
                {
                    var color = stroke.DrawingAttributes.Color;
                    // Colour is packed as 0xRRGGBB with alpha kept apart. For example, red
                    // (255,0,0) gives 16711680, and the "宽头笔" tip keeps alpha 128.
                    strokes.Add(new NoteStroke(
                        outlines.ToArray(), (color.R << 16) | (color.G << 8) | color.B,
                        color.A));
                }
            }
            var saved = canvas.Strokes.Clone();
            // 外部交互保存的是局部坐标；预览变换不能泄漏进 DWG 真源。
            var localMapping = inverse; localMapping.Translate(-anchor.X, -anchor.Y);
            // Maps canvas to world and then subtracts the anchor, so the saved ink is relative to
            // Boundary[0]. Loading reverses this exactly.
            saved.Transform(localMapping, true);
            using var written = new MemoryStream();
            saved.Save(written);
            Debug.WriteLine($"[Alrato.CAD.Kit.Note][ink captured] strokes={canvas.Strokes.Count},outlines={strokes.Count},bytes={written.Length}");
            return draft with
            {
                Kind = NoteKind.Ink,
                Boundary = [anchor],
                Text = "", TextPosition = anchor,
                Attachments = [], InkData = written.ToArray(),
                Strokes = strokes.ToArray()
            };
        }
    }

    /// <summary>
    /// Window placement in DIPs, drawing units per DIP, and the affine map from world XY to canvas
    /// DIPs for the current view.
    /// </summary>
    private sealed record Frame(
        double Left, double Top, double Width, double Height,
        double UnitsPerDip, Matrix WorldToCanvas)
    {
        internal static Frame Read(Document document, Window owner)
        {
            using var view = document.Editor.GetCurrentView();
            // Current viewport number passed to PointToScreen; the device-to-DIP transform falls
            // back to identity when the owner has no presentation source.
            var viewport = System.Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"), CultureInfo.InvariantCulture);
            // CAD 屏幕像素不是 WPF Dip，必须换算。
            var scale = System.Windows.PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            Point Project(Point3d p)
            {
                var screen = document.Editor.PointToScreen(p, viewport);
                return scale.Transform(new Point(screen.X, screen.Y));
            }
            var c = Math.Cos(view.ViewTwist); var s = Math.Sin(view.ViewTwist);
            // Maps view-plane coordinates to world coordinates around the view target, rotated by
            // ViewTwist, at the UCS-origin Z.
            Point3d At(double x, double y) => new(
                view.Target.X + x * c + y * s,
                view.Target.Y - x * s + y * c,
                document.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Origin.Z);
            var topLeft = Project(At(view.CenterPoint.X - view.Width / 2, view.CenterPoint.Y + view.Height / 2));
            var bottomRight = Project(At(view.CenterPoint.X + view.Width / 2, view.CenterPoint.Y - view.Height / 2));
            var origin = At(view.CenterPoint.X, view.CenterPoint.Y);
            var center = Project(origin);
            // Projects points one hundredth of the view width along world X and Y. Dividing the
            // screen change by that step gives the DIP change per drawing unit along each axis.
            var sample = view.Width / 100;
            var xAxis = Project(origin + Vector3d.XAxis * sample);
            var yAxis = Project(origin + Vector3d.YAxis * sample);
            var xa = (xAxis.X - center.X) / sample;
            var xb = (yAxis.X - center.X) / sample;
            var ya = (xAxis.Y - center.Y) / sample;
            var yb = (yAxis.Y - center.Y) / sample;
            // 世界坐标系统一没有屏幕 Y 翻转；无论 CAD PLAN Y 是否翻转都闭合。
            var mapping = new Matrix(xa, ya, xb, yb,
                center.X - origin.X * xa - origin.Y * xb - topLeft.X,
                center.Y - origin.X * ya - origin.Y * yb - topLeft.Y);
            // Units per DIP is the view width over the window width, for example 500 units across
            // 1000 DIP gives 0.5. Windows narrower or shorter than 100 DIP are rejected, so a
            // returned value has a positive width.
            var unit = view.Width / (bottomRight.X - topLeft.X);
            if ((bottomRight.X - topLeft.X) < 100 || (bottomRight.Y - topLeft.Y) < 100 || !mapping.HasInverse)
                throw new InvalidOperationException("无法建立手写视口与图纸坐标的可靠映射。");
            return new Frame(
                topLeft.X, topLeft.Y, bottomRight.X - topLeft.X,
                bottomRight.Y - topLeft.Y, unit, mapping);
        }
    }
}
