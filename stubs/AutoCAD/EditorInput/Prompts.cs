// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.EditorInput:
// prompt options, keywords and prompt results. The stand-in's editor answers prompts from the command line
// (see ApplicationServices/CommandLine.cs); these classes carry what a prompt asks for and what came back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Modeless = 5027,
        Other = 5028,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName, bool visible, bool enabled)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
            Visible = visible;
            Enabled = enabled;
        }

        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
        public bool IsReadOnly => false;
    }

    public class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> _items = new List<Keyword>();

        public string Default { get; set; } = "";
        public int Count => _items.Count;
        public Keyword this[int index] => _items[index];

        public void Add(string globalName) => Add(globalName, globalName, globalName, true, true);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName, true, true);
        public void Add(string globalName, string localName, string displayName) => Add(globalName, localName, displayName, true, true);

        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
        {
            if (string.IsNullOrEmpty(globalName)) throw new ArgumentException("A keyword needs a name.", nameof(globalName));
            _items.Add(new Keyword(globalName, localName ?? globalName, displayName ?? localName ?? globalName, visible, enabled));
        }

        public void Clear() => _items.Clear();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public string GetDisplayString(bool showNoDefault)
        {
            var shown = _items.Where(k => k.Visible && k.Enabled).Select(k => k.DisplayName).ToArray();
            if (shown.Length == 0) return "";
            var text = "[" + string.Join("/", shown) + "]";
            if (!showNoDefault && !string.IsNullOrEmpty(Default)) text += " <" + DisplayOf(Default) + ">";
            return text;
        }

        internal string DisplayOf(string global) => _items.FirstOrDefault(k => k.GlobalName == global)?.DisplayName ?? global;

        /// <summary>The keyword an answer names: its global name ("_" before it is allowed), its local or
        /// display name, or a prefix of the local name that only one keyword has (case does not matter).</summary>
        internal Keyword Match(string answer)
        {
            if (string.IsNullOrEmpty(answer)) return null;
            var enabled = _items.Where(k => k.Enabled).ToList();
            var text = answer.Trim();
            if (text.StartsWith("_", StringComparison.Ordinal) && text.Length > 1)
            {
                var global = enabled.FirstOrDefault(k => string.Equals(k.GlobalName, text.Substring(1), StringComparison.OrdinalIgnoreCase));
                if (global != null) return global;
            }
            var exact = enabled.FirstOrDefault(k => string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase))
                ?? enabled.FirstOrDefault(k => string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase))
                ?? enabled.FirstOrDefault(k => string.Equals(k.DisplayName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var prefixed = enabled.Where(k => k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message ?? ""; }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords ?? "";
            foreach (var g in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(g);
        }

        /// <summary>The prompt as shown: the message, the keywords when the message does not list them,
        /// the default in angle brackets, then the colon.</summary>
        internal string Format(string defaultText)
        {
            var message = (Message ?? "").TrimEnd();
            var colon = ":";
            if (message.EndsWith(":", StringComparison.Ordinal) || message.EndsWith("：", StringComparison.Ordinal))
            {
                colon = message.Substring(message.Length - 1);
                message = message.Substring(0, message.Length - 1).TrimEnd();
            }
            if (AppendKeywordsToMessage && Keywords.Count > 0 && message.IndexOf('[') < 0)
                message += " " + Keywords.GetDisplayString(true);
            if (!string.IsNullOrEmpty(defaultText)) message += " <" + defaultText + ">";
            return message + colon + " ";
        }
    }

    public class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
        protected PromptCornerOptions(string message) : base(message) { }

        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptCornerOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base("") { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        double _default;
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get => _default; set { _default = value; UseDefaultValue = true; } }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        int _default;
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string message, int lowerLimit, int upperLimit) : base(message) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public int DefaultValue { get => _default; set { _default = value; UseDefaultValue = true; } }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public class PromptStringOptions : PromptOptions
    {
        string _default = "";
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get => _default; set { _default = value ?? ""; UseDefaultValue = true; } }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base("") { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
        internal string RejectMessage { get; private set; } = "Wrong object type.";

        public void SetRejectMessage(string message) => RejectMessage = message ?? "";

        /// <summary>Lets objects of the class (or, unless <paramref name="exactMatch"/>, its subclasses) be picked.</summary>
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects:";
        public string MessageForRemoval { get; set; } = "Remove objects:";
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public abstract class PromptFileOptions : PromptOptions
    {
        protected PromptFileOptions(string message) : base(message) { }
        public string Filter { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public string InitialFileName { get; set; } = "";
    }

    public class PromptOpenFileOptions : PromptFileOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }
    }

    public class PromptSaveFileOptions : PromptFileOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
    }

    // ---- results ----------------------------------------------------------------------------------------

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult ?? "";
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }

        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value) : base(status, stringResult) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult, double value) : base(status, stringResult) { Value = value; }
        public double Value { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult, int value) : base(status, stringResult) { Value = value; }
        public int Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId objectId, Point3d pickedPoint) : base(status, stringResult)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus status, string stringResult, ObjectId objectId, Point3d pickedPoint)
            : base(status, stringResult, objectId, pickedPoint) { }

        /// <summary>Entities are picked by handle, never through a block: no containers, no transform.</summary>
        public Matrix3d Transform => Matrix3d.Identity;
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, string stringResult, SelectionSet value) : base(status, stringResult) { Value = value; }
        public SelectionSet Value { get; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult) : base(status, stringResult) { }
        public bool ReadOnly => false;
    }
}
