// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.EditorInput:
// the editor of a document. Every prompt is written to the command line and blocks on its next answer
// (ApplicationServices/CommandLine.cs: text queued by SendStringToExecute, then the host's script):
// a point "x,y[,z]" (or "@dx,dy[,dz]" from the last point), a number, a string, a keyword, an entity by its
// handle (hex), a selection as handles or ALL; an empty answer is Enter, "*CANCEL*" (or no more input) cancels.
// There is no screen: views are kept as values, regen and screen updates do nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>Returned by StartUserInteraction; disposing it ends the interaction.</summary>
    public sealed class EditorUserInteraction : Runtime.DisposableWrapper
    {
        internal EditorUserInteraction() { }
        public void End() => Dispose();
    }

    public sealed class Editor
    {
        readonly ViewTableRecord _view = new ViewTableRecord();
        ObjectId[] _implied = new ObjectId[0];
        Point3d _lastPoint;

        internal Editor(Document document) { Document = document; }

        public Document Document { get; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>The paper-space viewport that is current, or null in model space.</summary>
        public ObjectId CurrentViewportObjectId { get; internal set; }

        public bool IsQuiescent => Document.CommandInProgress.Length == 0;

        /// <summary>Set when a prompt of the running command was cancelled (stand-in only).</summary>
        internal bool CancelledInCommand { get; set; }

        static CommandLine Line => CommandLine.Current;

        // ---- messages -----------------------------------------------------------------------------------

        public void WriteMessage(string message) => Line.Write(message);

        public void WriteMessage(string message, params object[] parameter) =>
            Line.Write(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));

        // ---- the one place answers are read -------------------------------------------------------------

        /// <summary>Shows the prompt and reads its answer; null means cancelled (or no more input).</summary>
        string Ask(string prompt, bool allowSpaces)
        {
            Line.WritePrompt(prompt);
            var answer = Line.Read(allowSpaces);
            if (answer == null || string.Equals(answer.Trim(), CommandLine.Cancel, StringComparison.OrdinalIgnoreCase))
            {
                Line.WriteAnswer("*Cancel*");
                CancelledInCommand = true;
                return null;
            }
            Line.WriteAnswer(answer);
            return allowSpaces ? answer : answer.Trim();
        }

        void Reject(string message) => Line.WriteLine(message);

        static PromptStatus? EmptyAnswer(KeywordCollection keywords, bool allowNone, out string keyword)
        {
            keyword = "";
            if (!string.IsNullOrEmpty(keywords.Default)) { keyword = keywords.Default; return PromptStatus.Keyword; }
            if (allowNone) return PromptStatus.None;
            return null;
        }

        // ---- points and numbers -------------------------------------------------------------------------

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) =>
            AcquirePoint(options, options.UseBasePoint ? options.BasePoint : (Point3d?)null, options.AllowNone);

        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));

        public PromptPointResult GetCorner(PromptCornerOptions options) => AcquirePoint(options, options.BasePoint, options.AllowNone);

        internal PromptPointResult AcquirePoint(PromptOptions options, Point3d? basePoint, bool allowNone)
        {
            while (true)
            {
                var answer = Ask(options.Format(null), false);
                if (answer == null) return new PromptPointResult(PromptStatus.Cancel, "", default);
                if (answer.Length == 0)
                {
                    var status = EmptyAnswer(options.Keywords, allowNone, out var keyword);
                    if (status != null) return new PromptPointResult(status.Value, keyword, default);
                    Reject("Point or option keyword required.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptPointResult(PromptStatus.Keyword, match.GlobalName, default);
                if (TryPoint(answer, out var point))
                {
                    _lastPoint = point;
                    return new PromptPointResult(PromptStatus.OK, "", point);
                }
                Reject("Invalid point.");
            }
        }

        /// <summary>A distance typed as a number, or as a point whose distance from the base point is taken.</summary>
        internal PromptDoubleResult AcquireDistance(PromptOptions options, Point3d? basePoint, bool allowNone, bool allowZero, bool allowNegative)
        {
            while (true)
            {
                var answer = Ask(options.Format(null), false);
                if (answer == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (answer.Length == 0)
                {
                    var status = EmptyAnswer(options.Keywords, allowNone, out var keyword);
                    if (status != null) return new PromptDoubleResult(status.Value, keyword, 0);
                    Reject("Requires a distance or option keyword.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptDoubleResult(PromptStatus.Keyword, match.GlobalName, 0);
                double value;
                if (!TryNumber(answer, out value))
                {
                    if (basePoint == null || !TryPoint(answer, out var point)) { Reject("Requires a distance, a point or option keyword."); continue; }
                    value = basePoint.Value.DistanceTo(point);
                }
                if (value == 0 && !allowZero) { Reject("Value must be nonzero."); continue; }
                if (value < 0 && !allowNegative) { Reject("Value must be positive."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, "", value);
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var shownDefault = options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
            while (true)
            {
                var answer = Ask(options.Format(shownDefault), false);
                if (answer == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (answer.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                    var status = EmptyAnswer(options.Keywords, options.AllowNone, out var keyword);
                    if (status != null) return new PromptDoubleResult(status.Value, keyword, 0);
                    Reject("Requires numeric value.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptDoubleResult(PromptStatus.Keyword, match.GlobalName, 0);
                if (!TryNumber(answer, out var value)) { Reject("Requires numeric value."); continue; }
                if (value == 0 && !options.AllowZero) { Reject("Value must be nonzero."); continue; }
                if (value < 0 && !options.AllowNegative) { Reject("Value must be positive."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, "", value);
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var shownDefault = options.UseDefaultValue ? options.DefaultValue.ToString(CultureInfo.InvariantCulture) : null;
            while (true)
            {
                var answer = Ask(options.Format(shownDefault), false);
                if (answer == null) return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
                if (answer.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue);
                    var status = EmptyAnswer(options.Keywords, options.AllowNone, out var keyword);
                    if (status != null) return new PromptIntegerResult(status.Value, keyword, 0);
                    Reject("Requires an integer value.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptIntegerResult(PromptStatus.Keyword, match.GlobalName, 0);
                if (!int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) { Reject("Requires an integer value."); continue; }
                if (value == 0 && !options.AllowZero) { Reject("Value must be nonzero."); continue; }
                if (value < 0 && !options.AllowNegative) { Reject("Value must be positive."); continue; }
                if (value < options.LowerLimit || value > options.UpperLimit)
                {
                    Reject("Value must be between " + options.LowerLimit + " and " + options.UpperLimit + ".");
                    continue;
                }
                return new PromptIntegerResult(PromptStatus.OK, "", value);
            }
        }

        // ---- strings and keywords -----------------------------------------------------------------------

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            var answer = Ask(options.Format(options.UseDefaultValue ? options.DefaultValue : null), options.AllowSpaces);
            if (answer == null) return new PromptResult(PromptStatus.Cancel, "");
            if (answer.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            var match = answer.Length == 0 ? null : options.Keywords.Match(answer);
            if (match != null) return new PromptResult(PromptStatus.Keyword, match.GlobalName);
            return new PromptResult(PromptStatus.OK, answer);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var options = new PromptKeywordOptions(message);
            foreach (var keyword in globalKeywords) options.Keywords.Add(keyword);
            return GetKeywords(options);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var keywords = options.Keywords;
            var shownDefault = string.IsNullOrEmpty(keywords.Default) ? null : keywords.DisplayOf(keywords.Default);
            while (true)
            {
                var answer = Ask(options.Format(shownDefault), false);
                if (answer == null) return new PromptResult(PromptStatus.Cancel, "");
                if (answer.Length == 0)
                {
                    if (!string.IsNullOrEmpty(keywords.Default)) return new PromptResult(PromptStatus.OK, keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    Reject("Invalid option keyword.");
                    continue;
                }
                var match = keywords.Match(answer);
                if (match != null) return new PromptResult(PromptStatus.OK, match.GlobalName);
                Reject("Invalid option keyword.");
            }
        }

        // ---- entities -----------------------------------------------------------------------------------

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var answer = Ask(options.Format(null), false);
                if (answer == null) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default);
                if (answer.Length == 0)
                {
                    var status = EmptyAnswer(options.Keywords, options.AllowNone, out var keyword);
                    if (status != null) return new PromptEntityResult(status.Value, keyword, ObjectId.Null, default);
                    Reject("Select an object by its handle.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptEntityResult(PromptStatus.Keyword, match.GlobalName, ObjectId.Null, default);
                if (!TryEntity(answer, out var id, out var entity)) { Reject("No entity has handle " + answer + "."); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Value ? entity.GetType() == a.Key : a.Key.IsInstanceOfType(entity)))
                {
                    Reject(options.RejectMessage);
                    continue;
                }
                return new PromptEntityResult(PromptStatus.OK, "", id, PickPoint(entity));
            }
        }

        public PromptNestedEntityResult GetNestedEntity(string message) => GetNestedEntity(new PromptNestedEntityOptions(message));

        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            while (true)
            {
                var answer = Ask(options.Format(null), false);
                if (answer == null) return new PromptNestedEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default);
                if (answer.Length == 0)
                {
                    var status = EmptyAnswer(options.Keywords, options.AllowNone, out var keyword);
                    if (status != null) return new PromptNestedEntityResult(status.Value, keyword, ObjectId.Null, default);
                    Reject("Select an object by its handle.");
                    continue;
                }
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptNestedEntityResult(PromptStatus.Keyword, match.GlobalName, ObjectId.Null, default);
                if (!TryEntity(answer, out var id, out var entity)) { Reject("No entity has handle " + answer + "."); continue; }
                var picked = PickPoint(entity);
                return new PromptNestedEntityResult(PromptStatus.OK, "", id, picked);
            }
        }

        /// <summary>The point a pick would have hit: a point of a curve, else the entity's position.</summary>
        static Point3d PickPoint(Entity entity)
        {
            try
            {
                if (entity is Curve curve) return curve.StartPoint;
                var extents = entity.GeometricExtents;
                return extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2;
            }
            catch (System.Exception) { return Point3d.Origin; }
        }

        // ---- selection ----------------------------------------------------------------------------------

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>One answer gives the whole selection: handles (spaces or commas between them) or ALL.
        /// Entities the filter rejects are left out; an empty selection ends with the status Error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            options = options ?? new PromptSelectionOptions();
            var selected = new List<ObjectId>();
            while (true)
            {
                var prompt = string.IsNullOrEmpty(options.MessageForAdding) ? "Select objects:" : options.MessageForAdding;
                var answer = Ask(prompt.TrimEnd() + " ", false);
                if (answer == null) return new PromptSelectionResult(PromptStatus.Cancel, "", null);
                if (answer.Length == 0) break;
                var match = options.Keywords.Match(answer);
                if (match != null) return new PromptSelectionResult(PromptStatus.Keyword, match.GlobalName, null);
                var tokens = answer.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 1 && string.Equals(tokens[0], "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var id in EntitiesOfCurrentSpace()) Add(selected, id, filter, options);
                }
                else
                {
                    var bad = tokens.FirstOrDefault(t => !TryEntity(t, out _, out _));
                    if (bad != null) { Reject("No entity has handle " + bad + "."); continue; }
                    foreach (var token in tokens)
                    {
                        TryEntity(token, out var id, out _);
                        Add(selected, id, filter, options);
                    }
                }
                break;
            }
            Line.WriteLine(selected.Count + " found");
            return selected.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, "", null)
                : new PromptSelectionResult(PromptStatus.OK, "", new SelectionSet(selected));
        }

        void Add(List<ObjectId> selected, ObjectId id, SelectionFilter filter, PromptSelectionOptions options)
        {
            var entity = id.GetObject(OpenMode.ForRead) as Entity;
            if (entity == null) return;
            if (filter != null && !filter.Matches(entity)) return;
            if (options.RejectObjectsFromNonCurrentSpace && entity.OwnerId != Document.Database.CurrentSpaceId) return;
            if (!options.AllowDuplicates && selected.Contains(id)) return;
            selected.Add(id);
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = EntitiesOfCurrentSpace().Where(id => filter == null || filter.Matches((Entity)id.GetObject(OpenMode.ForRead))).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, "", null) : new PromptSelectionResult(PromptStatus.OK, "", new SelectionSet(ids));
        }

        /// <summary>The pickfirst set: what was selected before the command started (status Error when empty).</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, "", null) : new PromptSelectionResult(PromptStatus.OK, "", new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects == null ? new ObjectId[0] : (ObjectId[])selectedObjects.Clone();

        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());

        IEnumerable<ObjectId> EntitiesOfCurrentSpace()
        {
            var db = Document.Database;
            var space = (BlockTableRecord)db.TransactionManager.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
                if (!id.IsErased) yield return id;
        }

        bool TryEntity(string text, out ObjectId id, out Entity entity)
        {
            id = ObjectId.Null;
            entity = null;
            if (!long.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
            if (!Document.Database.TryGetObjectId(new Handle(value), out id) || id.IsErased) return false;
            entity = id.GetObject(OpenMode.ForRead) as Entity;
            return entity != null;
        }

        // ---- files --------------------------------------------------------------------------------------

        public PromptFileNameResult GetFileNameForOpen(string message) => GetFileNameForOpen(new PromptOpenFileOptions(message));

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options) => GetFileName(options);

        public PromptFileNameResult GetFileNameForSave(string message) => GetFileNameForSave(new PromptSaveFileOptions(message));

        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options) => GetFileName(options);

        /// <summary>No file dialog: the file name is typed on the command line.</summary>
        PromptFileNameResult GetFileName(PromptFileOptions options)
        {
            var answer = Ask(options.Format(string.IsNullOrEmpty(options.InitialFileName) ? null : options.InitialFileName), true);
            if (answer == null) return new PromptFileNameResult(PromptStatus.Cancel, "");
            if (answer.Length == 0)
                return string.IsNullOrEmpty(options.InitialFileName)
                    ? new PromptFileNameResult(PromptStatus.None, "")
                    : new PromptFileNameResult(PromptStatus.OK, options.InitialFileName);
            return new PromptFileNameResult(PromptStatus.OK, answer.Trim().Trim('"'));
        }

        // ---- jigs ---------------------------------------------------------------------------------------

        /// <summary>One sample: the jig's sampler reads one answer, the jig shows itself once, and that answer
        /// ends the drag (a keyword, Enter or a cancel end it with their own status).</summary>
        public PromptResult Drag(Jig jig)
        {
            if (jig == null) throw new ArgumentNullException(nameof(jig));
            var prompts = new JigPrompts(this);
            var sampled = jig.Sampler(prompts);
            var input = prompts.Last;
            if (input != null && input.Status != PromptStatus.OK) return new PromptResult(input.Status, input.StringResult);
            if (sampled == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, "");
            jig.Show();
            return new PromptResult(PromptStatus.OK, "");
        }

        // ---- views and spaces (no screen) ---------------------------------------------------------------

        public ViewTableRecord GetCurrentView()
        {
            var copy = new ViewTableRecord();
            CopyView(_view, copy);
            return copy;
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            CopyView(value, _view);
        }

        static void CopyView(AbstractViewTableRecord from, AbstractViewTableRecord to)
        {
            to.CenterPoint = from.CenterPoint;
            to.Height = from.Height;
            to.Width = from.Width;
            to.Target = from.Target;
            to.ViewDirection = from.ViewDirection;
            to.ViewTwist = from.ViewTwist;
            to.LensLength = from.LensLength;
            to.PerspectiveEnabled = from.PerspectiveEnabled;
            to.FrontClipEnabled = from.FrontClipEnabled;
            to.BackClipEnabled = from.BackClipEnabled;
            to.FrontClipDistance = from.FrontClipDistance;
            to.BackClipDistance = from.BackClipDistance;
            to.FrontClipAtEye = from.FrontClipAtEye;
        }

        /// <summary>Maps a point to a screen 1000 pixels high showing the current view (y grows downwards).</summary>
        public System.Windows.Point PointToScreen(Point3d pt, int viewportNumber)
        {
            var scale = _view.Height > 0 ? 1000 / _view.Height : 1;
            var center = _view.CenterPoint;
            return new System.Windows.Point((pt.X - center.X) * scale + _view.Width * scale / 2, (center.Y - pt.Y) * scale + 500);
        }

        public void Regen() { }
        public void UpdateScreen() { }

        public void SwitchToModelSpace()
        {
            if (Document.Database.TileMode) return;
            ApplicationServices.Core.Application.SetSystemVariable("CVPORT", (short)2);
        }

        public void SwitchToPaperSpace()
        {
            if (Document.Database.TileMode) return;
            ApplicationServices.Core.Application.SetSystemVariable("CVPORT", (short)1);
            CurrentViewportObjectId = ObjectId.Null;
        }

        /// <summary>No window to hand the user over to: the interaction starts and ends at once.</summary>
        public EditorUserInteraction StartUserInteraction(System.Windows.Window modalForm) => new EditorUserInteraction();
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new EditorUserInteraction();

        // ---- boundaries ---------------------------------------------------------------------------------

        /// <summary>The smallest closed curve of the current space around the seed point, as a new curve
        /// (islands are not traced); empty when none encloses it.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            var result = new DBObjectCollection();
            var seed = seedPoint.TransformBy(CurrentUserCoordinateSystem);
            Curve best = null;
            double bestArea = double.MaxValue;
            foreach (var id in EntitiesOfCurrentSpace())
            {
                if (!(id.GetObject(OpenMode.ForRead) is Curve curve) || !curve.Closed) continue;
                var outline = Outline(curve);
                if (outline.Count < 3 || !Inside(outline, seed)) continue;
                var area = Math.Abs(Area(outline));
                if (area < bestArea) { bestArea = area; best = curve; }
            }
            if (best != null) result.Add((DBObject)best.Clone());
            return result;
        }

        static List<Point3d> Outline(Curve curve)
        {
            var points = new List<Point3d>();
            double start = curve.StartParam, end = curve.EndParam;
            int steps = Math.Max(64, (int)Math.Ceiling((end - start) * 32));
            for (int i = 0; i < steps; i++) points.Add(curve.GetPointAtParameter(start + (end - start) * i / steps));
            return points;
        }

        static bool Inside(List<Point3d> polygon, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        static double Area(List<Point3d> polygon)
        {
            double sum = 0;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++) sum += (polygon[j].X - polygon[i].X) * (polygon[j].Y + polygon[i].Y);
            return sum / 2;
        }

        // ---- parsing ------------------------------------------------------------------------------------

        static bool TryNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        bool TryPoint(string text, out Point3d point)
        {
            point = default;
            var relative = text.StartsWith("@", StringComparison.Ordinal);
            var parts = (relative ? text.Substring(1) : text).Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!TryNumber(parts[i].Trim(), out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            if (relative) point = new Point3d(_lastPoint.X + point.X, _lastPoint.Y + point.Y, _lastPoint.Z + point.Z);
            return true;
        }
    }
}
