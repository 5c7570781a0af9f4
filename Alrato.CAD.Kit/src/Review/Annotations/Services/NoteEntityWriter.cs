/*
 * Builds an anonymous, non-explodable block definition holding the entities that draw one note,
 * chosen by its kind, inside the caller's transaction. Every entity goes through the local Add,
 * which puts it on layer 0 with by-block color and lineweight and appends it to the block. Poly
 * turns note points into a lightweight polyline.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Text.Editing.Calculation;

namespace Alrato.CAD.Kit.Review.Annotations.Services;

internal static class NoteEntityWriter
{
    internal static BlockTableRecord Create(Database db, Transaction tr, NoteDraft d)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // The "*U" name makes the block table generate a fresh anonymous name on Add, so repeated
        // calls do not clash.
        BlockTableRecord definition = new();
        definition.Name = "*U";
        definition.Explodable = false;
        table.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);

        var o = d.Options;
        // The first boundary point anchors glyphs and sets ink hatch elevation, so Boundary must
        // be non-empty for every kind.
        var start = d.Boundary[0];
        var se = o.SymbolSize;
        switch (d.Kind)
        {
            case NoteKind.Rectangle:
            case NoteKind.Polygon:
            case NoteKind.Cloud:
                // A rectangle or polygon gets a cloud outline only when CloudBorder is on, while a
                // cloud kind always does, using one bulge for all vertices.
                if (o.CloudBorder || d.Kind == NoteKind.Cloud)
                {
                    var (cloudPoints, cloudBulge) = NoteGeometry.Cloud(d.Boundary, o.ArcLength);
                    Add(Poly(cloudPoints, true, cloudBulge));
                }
                else Add(Poly(d.Boundary, true));
                // The leader runs from the boundary point nearest the text position to the text
                // position.
                if (!string.IsNullOrWhiteSpace(d.Text))
                    Add(new Line(NoteCad.Point(NoteGeometry.Closest(d.Boundary, d.TextPosition)), NoteCad.Point(d.TextPosition)));
                break;
            case NoteKind.Tick: case NoteKind.Cross: case NoteKind.Question: case NoteKind.Image:
                foreach (var part in NoteGlyph.Build(d.Kind, start, se, o.Rotation))
                {
                    var p = Poly(part.Points, part.Closed);
                    // Poly applies a single bulge, so glyph arcs are set afterwards per vertex,
                    // and Bulges must be at least as long as Points.
                    for (var i = 0; i < part.Points.Length; i++) p.SetBulgeAt(i, part.Bulges[i]);
                    Add(p);
                }
                break;
            case NoteKind.Ink:
                foreach (var s in d.Strokes)
                {
                    var h = new Hatch();
                    Add(h, s.Rgb);
                    h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    // Set after Add, because Add writes a fixed transparency that would otherwise
                    // replace the stroke's opacity.
                    h.Transparency = new Transparency(s.Opacity);
                    h.HatchStyle = HatchStyle.Normal;
                    h.Associative = false;
                    foreach (var loop in s.Contours)
                    {
                        var points = new Point2dCollection(loop.Select(p => new Point2d(p.X, p.Y)).ToArray());
                        // Loops are straight-edged, so each gets an all-zero bulge array of
                        // matching length.
                        var bulges = new DoubleCollection(new double[loop.Length]);
                        h.AppendLoop(HatchLoopTypes.Polyline, points, bulges);
                    }
                    h.Elevation = start.Z;
                    h.EvaluateHatch(true);
                }
                break;
        }
        if (!string.IsNullOrWhiteSpace(d.Text))
        {
            MText text = new()
            {
                Contents = TextSyntax.Encode(d.Text, true),
                TextStyleId = NoteCad.Style(db, tr, o.TextStyle),
                TextHeight = o.Height,
                Location = NoteCad.Point(d.TextPosition),
                Rotation = o.Rotation,
                Attachment = AttachmentPoint.TopLeft, Width = 0
            };
            Add(text);
            // Style and height are written again after Add, so the option values are what remain
            // after SetDatabaseDefaults.
            text.TextStyleId = NoteCad.Style(db, tr, o.TextStyle);
            text.TextHeight = o.Height;
            if (d.Kind == NoteKind.Text)
            {
                // With top-left attachment the text grows along the rotation and downward. For
                // rotation 0, height 3, anchor (0,0) and actual size 10 by 3, the margin is 1 and
                // the frame corners are (-1,1), (11,1), (11,-4) and (-1,-4).
                var margin = o.Height / 3;
                var across = new Vector3d(Math.Cos(o.Rotation), Math.Sin(o.Rotation), 0);
                var up = new Vector3d(-Math.Sin(o.Rotation), Math.Cos(o.Rotation), 0);
                var anchor = text.Location;
                Add(Poly([NoteCad.Point(anchor - across * margin + up * margin),
                    NoteCad.Point(anchor + across * (text.ActualWidth + margin) + up * margin),
                    NoteCad.Point(anchor + across * (text.ActualWidth + margin) - up * (text.ActualHeight + margin)),
                    NoteCad.Point(anchor - across * margin - up * (text.ActualHeight + margin))], true));
            }
        }
        return definition;

        void Add(Entity entity, int? rgb = null)
        {
            entity.SetDatabaseDefaults(db);
            entity.LayerId = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["0"];
            // Color index 0 is ByBlock, so the entity follows the block reference's color unless
            // an RGB is given.
            entity.ColorIndex = 0;
            entity.LinetypeId = db.ContinuousLinetype;
            entity.LineWeight = LineWeight.ByBlock;
            entity.LinetypeScale = 1;
            entity.Transparency = new Transparency(255);
            // The RGB is packed as 0xRRGGBB and each byte cast keeps the low eight bits, so
            // 0xFF8000 gives 255, 128, 0.
            if (rgb.HasValue) entity.Color = Color.FromRgb((byte)(rgb.Value >> 16), (byte)(rgb.Value >> 8), (byte)rgb.Value);
            definition.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
        }
    }
    internal static Polyline Poly(NotePoint[] points, bool closed, double bulge = 0)
    {
        // Elevation comes from the first point, so points must be non-empty, and every vertex gets
        // the same bulge and zero widths.
        Polyline polyline = new() { Closed = closed, Elevation = points[0].Z };
        for (var i = 0; i < points.Length; i++) polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), bulge, 0, 0);
        return polyline;
    }
}
