// Host example for the AutoCAD .NET API stand-in (not the real host): the few drawing commands of its own
// that make input for plug-in commands (LINE, CIRCLE, ARC, PLINE, TEXT, LAYER) and LIST, which prints every
// entity of model space with its handle, type, layer and geometry. They prompt through the stand-in's editor.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    public static class HostCommands
    {
        static Document Doc => Application.DocumentManager.MdiActiveDocument;

        /// <summary>A point answered in the user coordinate system, in world coordinates.</summary>
        static Point3d World(Point3d ucs) => ucs.TransformBy(Doc.Editor.CurrentUserCoordinateSystem);

        /// <summary>Adds the entity to the current space on the current layer and prints its handle.</summary>
        static void Append(Entity entity)
        {
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                entity.SetDatabaseDefaults(db);
                space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                tr.Commit();
            }
            Doc.Editor.WriteMessage("\n" + Name(entity) + " " + entity.Handle + " created.\n");
        }

        [CommandMethod("LINE")]
        public static void Line()
        {
            var ed = Doc.Editor;
            var first = ed.GetPoint("\nSpecify first point: ");
            if (first.Status != PromptStatus.OK) return;
            var previous = first.Value;
            while (true)
            {
                var next = ed.GetPoint(new PromptPointOptions("\nSpecify next point: ") { BasePoint = previous, UseBasePoint = true, AllowNone = true });
                if (next.Status != PromptStatus.OK) return;
                Append(new Line(World(previous), World(next.Value)));
                previous = next.Value;
            }
        }

        [CommandMethod("CIRCLE")]
        public static void Circle()
        {
            var ed = Doc.Editor;
            var center = ed.GetPoint("\nSpecify center point for circle: ");
            if (center.Status != PromptStatus.OK) return;
            var radius = ed.GetDouble(new PromptDoubleOptions("\nSpecify radius of circle: ") { AllowZero = false, AllowNegative = false });
            if (radius.Status != PromptStatus.OK) return;
            Append(new Circle(World(center.Value), Vector3d.ZAxis, radius.Value));
        }

        /// <summary>An arc through three points: start, a second point on the arc, end.</summary>
        [CommandMethod("ARC")]
        public static void Arc()
        {
            var ed = Doc.Editor;
            var start = ed.GetPoint("\nSpecify start point of arc: ");
            if (start.Status != PromptStatus.OK) return;
            var second = ed.GetPoint("\nSpecify second point of arc: ");
            if (second.Status != PromptStatus.OK) return;
            var end = ed.GetPoint("\nSpecify end point of arc: ");
            if (end.Status != PromptStatus.OK) return;
            Point3d a = World(start.Value), b = World(second.Value), c = World(end.Value);
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-12) throw new ArgumentException("The three points of the arc lie on one line.");
            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
            var center = new Point3d((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d, a.Z);
            double angleA = Math.Atan2(a.Y - center.Y, a.X - center.X), angleC = Math.Atan2(c.Y - center.Y, c.X - center.X);
            // Arcs run counter-clockwise: a clockwise pick (d < 0) swaps start and end.
            if (d < 0) { var t = angleA; angleA = angleC; angleC = t; }
            Append(new Arc(center, Vector3d.ZAxis, center.DistanceTo(a), Normalize(angleA), Normalize(angleC)));
        }

        static double Normalize(double angle) => angle < 0 ? angle + 2 * Math.PI : angle;

        [CommandMethod("PLINE")]
        public static void Pline()
        {
            var ed = Doc.Editor;
            var first = ed.GetPoint("\nSpecify start point: ");
            if (first.Status != PromptStatus.OK) return;
            var polyline = new Polyline();
            var p = World(first.Value);
            polyline.AddVertexAt(0, new Point2d(p.X, p.Y), 0, 0, 0);
            polyline.Elevation = p.Z;
            var previous = first.Value;
            while (true)
            {
                var options = new PromptPointOptions("\nSpecify next point: ") { BasePoint = previous, UseBasePoint = true, AllowNone = true };
                if (polyline.NumberOfVertices > 2) options.Keywords.Add("Close");
                var next = ed.GetPoint(options);
                if (next.Status == PromptStatus.Keyword) { polyline.Closed = true; break; }
                if (next.Status == PromptStatus.Cancel) return;
                if (next.Status != PromptStatus.OK) break;
                p = World(next.Value);
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
                previous = next.Value;
            }
            if (polyline.NumberOfVertices < 2) return;
            Append(polyline);
        }

        [CommandMethod("TEXT")]
        public static void Text()
        {
            var ed = Doc.Editor;
            var start = ed.GetPoint("\nSpecify start point of text: ");
            if (start.Status != PromptStatus.OK) return;
            var height = ed.GetDouble(new PromptDoubleOptions("\nSpecify height: ") { DefaultValue = 2.5, AllowZero = false, AllowNegative = false });
            if (height.Status != PromptStatus.OK) return;
            var rotation = ed.GetDouble(new PromptDoubleOptions("\nSpecify rotation angle of text: ") { DefaultValue = 0 });
            if (rotation.Status != PromptStatus.OK) return;
            var content = ed.GetString(new PromptStringOptions("\nEnter text: ") { AllowSpaces = true });
            if (content.Status != PromptStatus.OK || content.StringResult.Length == 0) return;
            Append(new DBText
            {
                Position = World(start.Value),
                Height = height.Value,
                Rotation = rotation.Value * Math.PI / 180,
                TextString = content.StringResult,
            });
        }

        /// <summary>Makes the layer (when it is new) and sets it current.</summary>
        [CommandMethod("LAYER")]
        public static void Layer()
        {
            var ed = Doc.Editor;
            var name = ed.GetString(new PromptStringOptions("\nEnter layer name to make current: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK || name.StringResult.Trim().Length == 0) return;
            var layerName = name.StringResult.Trim();
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                ObjectId id;
                if (layers.Has(layerName)) id = layers[layerName];
                else
                {
                    SymbolUtilityServices.ValidateSymbolName(layerName, false);
                    layers.UpgradeOpen();
                    var record = new LayerTableRecord { Name = layerName };
                    id = layers.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                    ed.WriteMessage("\nLayer " + layerName + " created.");
                }
                db.Clayer = id;
                tr.Commit();
            }
            ed.WriteMessage("\nCurrent layer: " + layerName + "\n");
        }

        [CommandMethod("LIST")]
        public static void List()
        {
            var ed = Doc.Editor;
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                int count = 0;
                foreach (ObjectId id in model)
                {
                    var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    ed.WriteMessage("\n" + Describe(entity));
                    count++;
                }
                ed.WriteMessage("\n" + count + " entities in model space.\n");
                tr.Commit();
            }
        }

        static string Name(Entity entity) => entity.GetRXClass().DxfName;

        /// <summary>One line: handle, type, layer and the geometry of the entity.</summary>
        internal static string Describe(Entity entity)
        {
            var head = entity.Handle + " " + Name(entity) + " layer=" + entity.Layer + " ";
            switch (entity)
            {
                case Line line:
                    return head + "from " + P(line.StartPoint) + " to " + P(line.EndPoint);
                case Circle circle:
                    return head + "center " + P(circle.Center) + " radius " + N(circle.Radius);
                case Arc arc:
                    return head + "center " + P(arc.Center) + " radius " + N(arc.Radius) +
                        " start " + N(arc.StartAngle * 180 / Math.PI) + "° end " + N(arc.EndAngle * 180 / Math.PI) + "°";
                case Polyline polyline:
                    var vertices = Enumerable.Range(0, polyline.NumberOfVertices).Select(i =>
                    {
                        var v = polyline.GetPoint2dAt(i);
                        var bulge = polyline.GetBulgeAt(i);
                        return "(" + N(v.X) + "," + N(v.Y) + (bulge == 0 ? "" : " bulge " + N(bulge)) + ")";
                    });
                    return head + (polyline.Closed ? "closed " : "open ") + string.Join(" ", vertices);
                case DBText text:
                    return head + "at " + P(text.Position) + " height " + N(text.Height) + " rotation " +
                        N(text.Rotation * 180 / Math.PI) + "° \"" + text.TextString + "\"";
                default:
                    try
                    {
                        var extents = entity.GeometricExtents;
                        return head + "extents " + P(extents.MinPoint) + " to " + P(extents.MaxPoint);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { return head.TrimEnd(); }
            }
        }

        static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
        static string P(Point3d p) => N(p.X) + "," + N(p.Y) + "," + N(p.Z);
    }
}
