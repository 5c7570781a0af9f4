/*
 * Captures review-note geometry in AutoCAD by running point jigs. Capture collects either one
 * placement point for text, image and symbol notes, or a closed boundary for rectangle, polygon
 * and cloud notes. When the draft carries text, it then passes the result to PlaceText. Both entry
 * points first call RequirePlane, snapshot the UCS and current space, and wrap the caller's
 * predicate so a jig stops being current once either changes. Previews come from DrawBoundary,
 * DrawText and DrawMarker, which build temporary entities only to hand them to WorldDraw.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Review.Annotations.Services;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>Captures and saves standardized annotation geometry.</summary>
internal static class NoteCapture
{
    internal static void RequirePlane(Document document)
    {
        using ViewTableRecord view = document.Editor.GetCurrentView();
        if (!view.PerspectiveEnabled)
        {
            Vector3d direction = view.ViewDirection.GetNormal();
            // A top view alone is not enough: the UCS Z axis is then checked too, so this returns
            // only when both the view direction and the UCS Z axis equal world Z; a tilted view or
            // tilted UCS falls through to the throw.
            if (direction.IsEqualTo(Vector3d.ZAxis))
                direction = document.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis;
            if (direction.IsEqualTo(Vector3d.ZAxis)) return;
        }
        throw new InvalidOperationException("批注当前支持正向二维平面，请先切换到平面视图和同向 UCS。");
    }
    internal static NoteDraft Capture(Document document, NoteDraft draft, CancellationToken token, Func<bool> current)
    {
        RequirePlane(document);
        Editor editor = document.Editor;
        Matrix3d ucs = editor.CurrentUserCoordinateSystem;
        ObjectId space = document.Database.CurrentSpaceId;
        // The caller's predicate is copied first because the lambda below reassigns current;
        // referring to current inside it would make the lambda call itself.
        Func<bool> checkCurrent = current;
        current = () => checkCurrent() && space == document.Database.CurrentSpaceId && ucs.Equals(editor.CurrentUserCoordinateSystem);
        // RequirePlane has forced the UCS Z axis onto world Z, so every captured point lies on the
        // plane z = UCS origin Z, and Point replaces each picked Z with that elevation.
        double elevation = ucs.CoordinateSystem3d.Origin.Z;
        NotePoint Point(Point3d value) => new(value.X, value.Y, elevation);
        NoteOptions options = draft.Options;
        // The negated view twist is stored as the note rotation, so text and symbols counter the
        // twist of the current view.
        using (ViewTableRecord view = editor.GetCurrentView()) options = options with { Rotation = -view.ViewTwist };
        NoteKind kind = draft.Kind;
        // Anything other than an area kind is placed with a single point; the loop repeats only
        // when a symbol keyword switches the kind.
        if (kind is not (NoteKind.Rectangle or NoteKind.Polygon or NoteKind.Cloud))
        {
            while (true)
            {
                bool compact = kind is NoteKind.Tick or NoteKind.Cross or NoteKind.Question;
                JigPromptPointOptions prompt = Options(compact ? "\n指定符号放置点 [勾号(T)/叉号(C)/问号(Q)]：" :
                    kind == NoteKind.Image ? "\n指定图片标记放置点；Esc 取消：" : "\n指定文字批注放置点；Esc 取消：");
                if (compact)
                {
                    prompt.Keywords.Add("Tick", "T", "勾号(T)");
                    prompt.Keywords.Add("Cross", "C", "叉号(C)");
                    prompt.Keywords.Add("Question", "Q", "问号(Q)");
                }
                NotePointJig jig = new(prompt, (draw, point) =>
                {
                    draw.SubEntityTraits.Color = (short)options.Color;
                    if (kind == NoteKind.Text) DrawText(document.Database, options, draft.Text, NoteCad.Point(Point(point)), draw);
                    else DrawMarker(draw, Point(point), options, kind);
                }, token, current);
                PromptStatus result = jig.Run(editor);
                if (result == PromptStatus.Keyword)
                {
                    kind = jig.Keyword switch
                    {
                        "Tick" => NoteKind.Tick,
                        "Cross" => NoteKind.Cross,
                        "Question" => NoteKind.Question,
                        _ => kind
                    };
                    // Switching symbols replaces the colour with the new kind's default,
                    // discarding any colour the draft carried.
                    options = options with { Color = NoteKinds.DefaultColor(kind) };
                    continue;
                }
                // Esc, cancellation or any other non-OK status yields null, which is how callers
                // see an aborted capture.
                if (result != PromptStatus.OK) return null;
                NotePoint marker = Point(jig.Point);
                // A point note stores its one point as a one-element boundary and also as the text
                // position.
                return draft with { Kind = kind, Options = options, Boundary = [marker], TextPosition = marker };
            }
        }
        List<NotePoint> points = [];
        // The cloud border can come from the draft options or from the Cloud kind; the polygon
        // loop may toggle it later.
        bool cloud = options.CloudBorder || kind == NoteKind.Cloud;
        if (kind == NoteKind.Cloud)
        {
            PromptPointResult first = editor.GetPoint("\n指定连续云线起点：");
            if (first.Status != PromptStatus.OK) return null;
            // Editor.GetPoint returns UCS coordinates, so the start point is transformed to world
            // before it is stored.
            points.Add(Point(first.Value.TransformBy(ucs)));
            NotePointJig jig = new(Options("\n沿云线路径移动光标，单击结束并闭合；Esc 取消："),
                (draw, point) => DrawBoundary(draw, [.. points, Point(point)], options with { CloudBorder = true }), token, current,
                point => { NotePoint value = Point(point); if (value.Distance(points[^1]) >= options.ArcLength / 2) { if (points.Count >= 20000) throw new InvalidOperationException("采样点过多，请增大云弧长后重画。"); points.Add(value); } });
            if (jig.Run(editor) != PromptStatus.OK) return null;
            // The click that ends the jig is added as the final vertex, closing the freehand path.
            points.Add(Point(jig.Point));
        }
        else
        {
            bool rectangle = kind == NoteKind.Rectangle;
            while (true)
            {
                JigPromptPointOptions prompt = Options(points.Count == 0 ? "\n指定范围起点 [矩形(R)/多边形(P)/折线或云线(C)]：" : "\n指定下一点；回车闭合 [撤回(U)/矩形(R)/多边形(P)/折线或云线(C)]：");
                prompt.Keywords.Add("Rectangle", "R", "矩形(R)");
                prompt.Keywords.Add("Polygon", "P", "多边形(P)");
                prompt.Keywords.Add("Cloud", "C", "折线或云线(C)");
                prompt.Keywords.Add("Undo", "U", "撤回(U)");
                // Enter is accepted only in polygon mode once three points exist, the minimum for
                // a closed area.
                if (!rectangle && points.Count >= 3) prompt.UserInputControls |= UserInputControls.NullResponseAccepted;
                NotePointJig jig = new(prompt, (draw, point) =>
                {
                    NotePoint next = Point(point);
                    // With one rectangle corner picked, the preview shows all four corners rather
                    // than a single segment.
                    NotePoint[] preview = rectangle && points.Count == 1 ? Rectangle(points[0], next, ucs) : [.. points, next];
                    DrawBoundary(draw, preview, options with { CloudBorder = cloud });
                }, token, current);
                PromptStatus result = jig.Run(editor);
                if (result == PromptStatus.Keyword)
                {
                    // Cloud only toggles the border style and keeps the points, Undo drops the
                    // last point, and switching between rectangle and polygon discards all points.
                    if (jig.Keyword == "Cloud") cloud = !cloud;
                    else if (jig.Keyword == "Undo") { if (points.Count > 0) points.RemoveAt(points.Count - 1); }
                    else { rectangle = jig.Keyword == "Rectangle"; points.Clear(); }
                    continue;
                }
                if (result == PromptStatus.None && !rectangle && points.Count >= 3) break;
                if (result != PromptStatus.OK) return null;
                points.Add(Point(jig.Point));
                // The second rectangle corner ends input at once, expanding the two picks into
                // four vertices.
                if (rectangle && points.Count == 2) { points = [.. Rectangle(points[0], points[1], ucs)]; break; }
                if (points.Count >= 20000) throw new InvalidOperationException("范围点过多。");
            }
            // This branch yields only Rectangle or Polygon; a cloud look chosen here is kept as
            // the CloudBorder option.
            kind = rectangle ? NoteKind.Rectangle : NoteKind.Polygon;
        }
        // The text position defaults to the first cleaned vertex until PlaceText moves it.
        NotePoint[] boundary = NoteGeometry.Clean(points);
        NoteDraft captured = draft with { Kind = kind, Options = options with { CloudBorder = cloud }, Boundary = boundary, TextPosition = boundary[0] };
        // Without text the draft is validated and returned directly; with text the user also
        // places the label.
        if (string.IsNullOrWhiteSpace(draft.Text)) { NoteGeometry.Validate(captured); return captured; }
        return PlaceText(document, captured, token, current);
    }
    internal static NoteDraft PlaceText(Document document, NoteDraft draft, CancellationToken token, Func<bool> current)
    {
        RequirePlane(document);
        // The label is kept on the boundary's plane by reusing the first vertex's Z for the cursor
        // position.
        double z = draft.Boundary[0].Z;
        Matrix3d ucs = document.Editor.CurrentUserCoordinateSystem;
        ObjectId space = document.Database.CurrentSpaceId;
        Func<bool> check = current;
        current = () => check() && space == document.Database.CurrentSpaceId && ucs.Equals(document.Editor.CurrentUserCoordinateSystem);
        NotePointJig jig = new(Options("\n指定批注文字位置；Esc 保留原批注："), (draw, point) =>
        {
            Point3d location = new(point.X, point.Y, z);
            DrawBoundary(draw, draft.Boundary, draft.Options with { CloudBorder = draft.Kind == NoteKind.Cloud || draft.Options.CloudBorder });
            // Area notes preview a leader from the boundary point nearest the cursor to the label
            // position.
            if (draft.Kind is NoteKind.Rectangle or NoteKind.Polygon or NoteKind.Cloud)
                draw.Geometry.WorldLine(NoteCad.Point(NoteGeometry.Closest(draft.Boundary, NoteCad.Point(location))), location);
            DrawText(document.Database, draft.Options, draft.Text, location, draw);
        }, token, current);
        return jig.Run(document.Editor) == PromptStatus.OK ? draft with { TextPosition = new(jig.Point.X, jig.Point.Y, z) } : null;
    }
    private static JigPromptPointOptions Options(string text)
    {
        // Accept3dCoordinates lets typed input include a Z value; Point later overrides it with
        // the elevation.
        return new(text) { UserInputControls = UserInputControls.Accept3dCoordinates };
    }
    /// <summary>
    /// Both corners are mapped into UCS space, squared up there using the first corner's Z, and
    /// mapped back, so the rectangle follows the UCS axes. For example, UCS corners (0,0) and (4,2)
    /// give (0,0), (4,0), (4,2), (0,2).
    /// </summary>
    private static NotePoint[] Rectangle(NotePoint first, NotePoint second, Matrix3d ucs)
    {
        Point3d a = NoteCad.Point(first).TransformBy(ucs.Inverse());
        Point3d b = NoteCad.Point(second).TransformBy(ucs.Inverse());
        return new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z) }
            .Select(point => NoteCad.Point(point.TransformBy(ucs))).ToArray();
    }
    /// <summary>
    /// Fewer than two cleaned points draw nothing, and two points draw an open segment because
    /// Closed needs three. The cloud form is applied only with at least three points and a non-zero
    /// signed area. NoteGeometry.Cloud returns new vertices plus one bulge that every vertex then
    /// shares.
    /// </summary>
    internal static void DrawBoundary(WorldDraw draw, NotePoint[] points, NoteOptions options)
    {
        if (points.Length < 2) return;
        draw.SubEntityTraits.Color = (short)options.Color;
        NotePoint[] source = NoteGeometry.Clean(points);
        if (source.Length < 2) return;
        double bulge = 0;
        if (options.CloudBorder && source.Length >= 3 && Math.Abs(NoteGeometry.SignedArea(source)) > 1e-16)
        {
            (source, bulge) = NoteGeometry.Cloud(source, options.ArcLength);
        }
        using Polyline polyline = new() { Closed = source.Length >= 3, Elevation = source[0].Z };
        for (int i = 0; i < source.Length; i++) polyline.AddVertexAt(i, new Point2d(source[i].X, source[i].Y), bulge, 0, 0);
        draw.Geometry.Draw(polyline);
    }
    /// <summary>
    /// A transaction is opened only to resolve the text style id. The MText is never added to the
    /// database, and its TopLeft attachment makes the location its top-left corner.
    /// </summary>
    private static void DrawText(Database db, NoteOptions options, string text, Point3d location, WorldDraw draw)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        using Transaction tx = db.TransactionManager.StartTransaction();
        ObjectId style = NoteCad.Style(db, tx, options.TextStyle);
        using MText mtext = new() { TextStyleId = style, Contents = TextSyntax.Encode(text, true), TextHeight = options.Height, Location = location, Rotation = options.Rotation, Attachment = AttachmentPoint.TopLeft };
        draw.SubEntityTraits.Color = (short)options.Color;
        draw.Geometry.Draw(mtext);
    }
    private static void DrawMarker(WorldDraw draw, NotePoint point, NoteOptions options, NoteKind kind)
    {
        // Each glyph path becomes its own polyline, with a per-vertex bulge taken from the path,
        // at the marker's elevation.
        foreach (NoteGlyphPath path in NoteGlyph.Build(kind, point, options.SymbolSize, options.Rotation))
        {
            using Polyline polyline = new() { Closed = path.Closed, Elevation = point.Z };
            for (int i = 0; i < path.Points.Length; i++) polyline.AddVertexAt(i, new Point2d(path.Points[i].X, path.Points[i].Y), path.Bulges[i], 0, 0);
            draw.Geometry.Draw(polyline);
        }
    }
}
