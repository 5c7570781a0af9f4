/*
 * Base for command parameter collectors: a subclass implements Build and gathers its inputs from
 * the AutoCAD editor of the given Document through the typed prompt helpers here. Most helpers
 * wrap one editor call in a lambda that returns a PromptResultWrapper, and PromptSomething runs
 * it, turns a failed prompt into a PromptException and then writes a newline. As a result a
 * cancelled prompt unwinds out of Build as an exception. PromptKeywords and PromptNullablePosition
 * instead treat an empty reply as a valid answer, and the single-entity helper can take its answer
 * from the implied selection.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Kit.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Cmds.Base
{
    /// <summary>
    /// Subclasses put their prompt sequence in Build and call these helpers in order; each helper
    /// blocks on the editor of the Document passed to the constructor.
    /// </summary>
    public abstract class ParameterBuilder
    {
        /// <summary>
        /// When true, PromptInt, PromptString and PromptPosition echo the accepted value; the
        /// constructor turns it on and subclasses may clear it. The other helpers never pass it, so
        /// they never echo.
        /// </summary>
        protected bool _logResultToConsole;

        protected ParameterBuilder(Document document)
        {
            this._logResultToConsole = true;
            this.Document = document;
        }

        public Document Document { get; }

        public abstract bool Build();

        /// <summary>
        /// With no default, DefaultValue is still set to 0 but UseDefaultValue is false, so 0 is
        /// not offered to the user.
        /// </summary>
        protected int PromptInt(string message, int? defaultValue = null)
        {
            return PromptSomething(Document, message, () =>
            {
                var editor = Document.Editor;
                var options = new PromptIntegerOptions(message)
                {
                    DefaultValue = defaultValue ?? 0,
                    UseDefaultValue = defaultValue != null
                };
                var res = editor.GetInteger(options);
                return new PromptResultWrapper<int>(res.Status, res.Value);
            }, this._logResultToConsole);
        }

        /// <summary>
        /// A null default becomes an empty string with UseDefaultValue false, so no default is
        /// offered.
        /// </summary>
        protected string PromptString(string message, string defaultValue = null)
        {
            return PromptSomething(Document, message, () =>
            {
                var res = Document.Editor.GetString(new PromptStringOptions(message)
                {
                    DefaultValue = defaultValue ?? "",
                    UseDefaultValue = defaultValue != null,
                });
                return new PromptResultWrapper<string>(res.Status, res.StringResult);
            }, this._logResultToConsole);
        }

        /// <summary>
        /// skipOptions reach only CombineEnumMessage, which builds the prompt text; PromptEnum
        /// still accepts the number of any TEnum member.
        /// </summary>
        protected TEnum PromptEnumAuto<TEnum>(TEnum defaultValue, string preMessage = null,
            IReadOnlyList<string> skipOptions = null) where TEnum : Enum
        {
            return this.PromptEnum(KeywordAttributeUtils.CombineEnumMessage(preMessage, defaultValue, skipOptions),
                defaultValue);
        }

        /// <summary>
        /// Maps every member to a number with ToPromptInt32, asks for an integer that defaults to
        /// defaultValue's number, and returns the member at the matching position. For example, if
        /// the members map to 0, 1 and 2 and the user types 5, IndexOf gives -1 and the exception
        /// lists 0,1,2. If two members share a number, the first in Enum.GetValues order wins.
        /// </summary>
        protected TEnum PromptEnum<TEnum>(string message, TEnum defaultValue) where TEnum : Enum
        {
            List<TEnum> values = Enum.GetValues(typeof(TEnum))
                .Cast<TEnum>()
                .ToList();
            List<int> ints = values.Select((TEnum p) => p.ToPromptInt32())
                .ToList();
            int defaultInt = defaultValue.ToPromptInt32();
            int value = this.PromptInt(message, defaultInt);
            int num = ints.IndexOf(value);
            if (num < 0)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "非法值, 请输入以下值中的一个：" + string.Join(",", ints));
            return values[num];
        }

        /// <summary>
        /// Any non-OK status throws PromptException. By default Z is forced to 0, so a point picked
        /// at (10, 20, 5) comes back as (10, 20, 0).
        /// </summary>
        protected Point3d PromptPosition(string message, bool convertZValueToZero = true)
        {
            Point3d res = PromptSomething(Document, message, () =>
            {
                var pointResult = Document.Editor.GetPoint(new PromptPointOptions(message));
                return new PromptResultWrapper<Point3d>(pointResult.Status, pointResult.Value);
            }, this._logResultToConsole);
            if (convertZValueToZero) return new Point3d(res.X, res.Y, 0);
            return res;
        }

        /// <summary>
        /// Empty replies are always allowed: pressing Enter gives Status None and the method
        /// returns null. Any other non-OK status throws PromptException with that actual status,
        /// unlike PromptSomething, which always reports Cancel. Nothing is echoed and no newline is
        /// written.
        /// </summary>
        protected Point3d? PromptNullablePosition(string message,
            bool convertZValueToZero = true, bool allowNone = false)
        {
            PromptPointResult promptPointResult = Document.Editor.GetPoint(new PromptPointOptions(message)
                { AllowNone = true });
            if (promptPointResult.Status != PromptStatus.None)
            {
                if (promptPointResult.Status != PromptStatus.OK)
                    throw new PromptException(promptPointResult.Status, message);
                if (convertZValueToZero)
                    return new Point3d(promptPointResult.Value.X, promptPointResult.Value.Y,
                        0);
                return promptPointResult.Value;
            }

            return null;
        }

        /// <summary>
        /// The default parameter is 0.0, so a default of 0 is offered unless the caller passes null
        /// explicitly.
        /// </summary>
        protected double PromptDouble(string message, double? defaultValue = 0.0)
        {
            return PromptSomething(Document, message, () =>
            {
                var editor = Document.Editor;
                var options = new PromptDoubleOptions(message)
                {
                    DefaultValue = defaultValue ?? 0,
                    UseDefaultValue = defaultValue != null
                };
                var res = editor.GetDouble(options);
                return new PromptResultWrapper<double>(res.Status, res.Value);
            });
        }

        protected string PromptKeywords(
            string message,
            string defaultKeyword,
            params string[] keywords)
        {
            return PromptSomething(Document, message,
                () =>
                {
                    PromptKeywordOptions promptKeywordOptions =
                        new PromptKeywordOptions(message) { AllowNone = true };
                    foreach (string keyword in keywords)
                        promptKeywordOptions.Keywords.Add(keyword);
                    promptKeywordOptions.Keywords.Default = defaultKeyword;
                    PromptResult keywordResult = Document.Editor.GetKeywords(promptKeywordOptions);
                    // Enter, Esc or an empty reply all fall back to defaultKeyword reported as OK,
                    // so cancelling here never throws; only other non-OK statuses reach the
                    // exception in PromptSomething.
                    if (keywordResult.Status == PromptStatus.None || keywordResult.Status == PromptStatus.Cancel ||
                        string.IsNullOrEmpty(keywordResult.StringResult))
                        return new PromptResultWrapper<string>(PromptStatus.OK, defaultKeyword);
                    return new PromptResultWrapper<string>(keywordResult.Status, keywordResult.StringResult);
                });
        }

        protected IReadOnlyList<ObjectId> PromptSelection(
            SelectionFilter filter = null,
            string msg = null)
        {
            // The fallback text is used only as the exception message; the editor itself gets msg,
            // which may be null.
            return PromptSomething(Document, msg ?? "多选对象", () =>
            {
                PromptSelectionOptions opt = new PromptSelectionOptions()
                {
                    MessageForAdding = msg
                };
                PromptSelectionResult selectionResult = filter == null
                    ? Document.Editor.GetSelection(opt)
                    : Document.Editor.GetSelection(opt, filter);
                // A missing selection set becomes an empty array, but a non-OK status still throws
                // in PromptSomething.
                return new PromptResultWrapper<ObjectId[]>(selectionResult.Status,
                    selectionResult.Value?.GetObjectIds() ?? Array.Empty<ObjectId>());
            });
        }

        protected ObjectId PromptSelectSingleEntity<TEntity>(
            string message,
            string rejectMessage = null,
            bool allowPreSelect = false) where TEntity : Entity
        {
            // A pickfirst set holding exactly one object of TEntity or a derived class is returned
            // without prompting; zero or several matches fall through to the prompt.
            if (allowPreSelect)
            {
                IReadOnlyList<ObjectId> objects = this.GetPreSelectObjects<TEntity>();
                if (objects != null && objects.Count == 1)
                    return objects[0];
            }

            return PromptSomething(Document, message, () =>
            {
                PromptEntityOptions promptEntityOptions = new PromptEntityOptions(message);
                promptEntityOptions.SetRejectMessage(rejectMessage ?? "请选择正确的实体类型！");
                // Passing false turns off exact matching, so classes derived from TEntity are also
                // accepted.
                promptEntityOptions.AddAllowedClass(typeof(TEntity), false);
                PromptEntityResult promptEntityResult = Document.Editor.GetEntity(promptEntityOptions);
                return new PromptResultWrapper<ObjectId>(promptEntityResult.Status,
                    promptEntityResult.ObjectId);
            });
        }

        /// <summary>
        /// Reads the implied (pickfirst) selection and keeps the ids whose runtime class derives
        /// from TEntity's RXClass. Returns null rather than an empty list when there is no
        /// selection or nothing matches.
        /// </summary>
        protected IReadOnlyList<ObjectId> GetPreSelectObjects<TEntity>() where TEntity : Entity
        {
            Autodesk.AutoCAD.Runtime.RXClass rxClass =
                Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(TEntity));
            ObjectId[] objectIds = Document.Editor.SelectImplied()?.Value?.GetObjectIds();
            if (objectIds == null) return null;
            ObjectId[] array = (objectIds)
                .Where(id => id.ObjectClass.IsDerivedFrom(rxClass)).ToArray();
            if (array.Length == 0)
                return null;
            return array;
        }

        /// <summary>
        /// Each type in allowTypes is added with exact matching off, so subclasses of the listed
        /// types pass too.
        /// </summary>
        protected ObjectId PromptSelectSingleEntity(string message, string rejectMessage = null,
            params Type[] allowTypes)
        {
            return PromptSomething(Document, message, () =>
            {
                var entityOptions = new PromptEntityOptions(message);
                entityOptions.SetRejectMessage(rejectMessage ?? "请选择正确的实体类型！");
                foreach (var allowType in allowTypes)
                {
                    entityOptions.AddAllowedClass(allowType, false);
                }

                var entityResult = Document.Editor.GetEntity(entityOptions);
                return new PromptResultWrapper<ObjectId>(entityResult.Status, entityResult.ObjectId);
            });
        }

        /// <summary>
        /// Runs the editor call and throws PromptException with status Cancel for every non-OK
        /// result, whether Error, None or Cancel, so callers only ever see successful values. On
        /// success it may echo the value, and it always writes a newline so the next prompt starts
        /// on a fresh line.
        /// </summary>
        private static TValue PromptSomething<TValue>(Document document, string message,
            Func<PromptResultWrapper<TValue>> getFunc, bool logResultToConsole = false)
        {
            PromptResultWrapper<TValue> res = getFunc();
            if (res.Status != PromptStatus.OK)
                throw new PromptException(PromptStatus.Cancel, message);
            if (logResultToConsole)
                document.Editor.WriteMessage(res.ToString());
            document.Editor.WriteMessage("\n");
            return res.Value;
        }
    }

    /// <summary>
    /// Carries status and value out of each prompt lambda, so PromptSomething checks one shape for
    /// every editor result type.
    /// </summary>
    public sealed class PromptResultWrapper<TValue>
    {
        public PromptResultWrapper(PromptStatus status, TValue value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public TValue Value { get; }

        /// <summary>
        /// Used for the console echo, so the echoed text is whatever the value's own ToString
        /// produces.
        /// </summary>
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
