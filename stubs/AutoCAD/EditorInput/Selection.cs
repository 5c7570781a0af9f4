// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.EditorInput:
// selection sets and selection filters. A filter is a list of typed values (entity type, layer, and the
// -4 operators <AND <OR <NOT <XOR with their closing forms) matched against the entities of the drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SelectionMethod
    {
        NonGraphical = 0,
        PickPoint = 1,
        Window = 2,
        Crossing = 3,
        Fence = 4,
        SubEntity = 5,
        Unavailable = -1,
    }

    public class SelectedObject
    {
        public SelectedObject(ObjectId id, SelectionMethod method, IntPtr gsMarker)
        {
            ObjectId = id;
            SelectionMethod = method;
        }

        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod { get; }
    }

    public class SelectionSet : Runtime.DisposableWrapper, IEnumerable
    {
        readonly ObjectId[] _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToArray(); }

        public int Count => _ids.Length;
        public SelectedObject this[int index] => new SelectedObject(_ids[index], SelectionMethod.NonGraphical, IntPtr.Zero);
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < _ids.Length; i++) yield return this[i];
        }
    }

    public sealed class SelectionFilter
    {
        readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value) { _values = value ?? throw new ArgumentNullException(nameof(value)); }

        /// <summary>True when the entity passes the filter (the values are an implicit AND).</summary>
        internal bool Matches(Entity entity)
        {
            int index = 0;
            var result = Group(entity, ref index, null);
            if (index < _values.Length) throw new ArgumentException("Unbalanced -4 operator in the selection filter.");
            return result;
        }

        /// <summary>Evaluates values until the closing operator <paramref name="close"/> (or the end when null).</summary>
        bool Group(Entity entity, ref int index, string close)
        {
            var op = close == null ? "AND" : close.Substring(0, close.Length - 1);
            var results = new List<bool>();
            while (index < _values.Length)
            {
                var value = _values[index];
                if (value.TypeCode == (short)DxfCode.Operator)
                {
                    var text = (Convert.ToString(value.Value) ?? "").Trim().ToUpperInvariant();
                    index++;
                    if (text.StartsWith("<", StringComparison.Ordinal))
                    {
                        results.Add(Group(entity, ref index, text.Substring(1) + ">"));
                        continue;
                    }
                    if (text == close) break;
                    throw new ArgumentException("Unexpected -4 operator \"" + value.Value + "\" in the selection filter.");
                }
                results.Add(Test(entity, value));
                index++;
            }
            switch (op)
            {
                case "AND": return results.All(r => r);
                case "OR": return results.Any(r => r);
                case "NOT": return !results.All(r => r);
                case "XOR": return results.Count(r => r) == 1;
                default: throw new ArgumentException("Unknown -4 operator <" + op + " in the selection filter.");
            }
        }

        static bool Test(Entity entity, TypedValue value)
        {
            var pattern = Convert.ToString(value.Value) ?? "";
            switch (value.TypeCode)
            {
                case 0: return WildcardMatch(entity.GetRXClass().DxfName, pattern);
                case 8: return WildcardMatch(entity.Layer, pattern);
                case 62: return entity.ColorIndex == Convert.ToInt32(value.Value);
                default: throw new NotSupportedException("The stand-in's selection filter does not test group code " + value.TypeCode + ".");
            }
        }

        /// <summary>Matches a name against a comma-separated list of patterns with * and ? (case does not matter;
        /// a pattern starting with ~ matches what the rest does not).</summary>
        internal static bool WildcardMatch(string name, string patterns)
        {
            foreach (var raw in patterns.Split(','))
            {
                var pattern = raw.Trim();
                var negate = pattern.StartsWith("~", StringComparison.Ordinal);
                if (negate) pattern = pattern.Substring(1);
                var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(name ?? "", regex, RegexOptions.IgnoreCase) != negate) return true;
            }
            return false;
        }
    }
}
