// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// dimension variables, held by dimension style records and overridden on single dimensions.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DimVars
    {
        internal static Dictionary<string, object> Defaults() => new Dictionary<string, object>
        {
            ["Dimasz"] = 2.5,
            ["Dimblk"] = ObjectId.Null,
            ["Dimblk1"] = ObjectId.Null,
            ["Dimblk2"] = ObjectId.Null,
            ["Dimdec"] = 2,
            ["Dimldrblk"] = ObjectId.Null,
            ["Dimlfac"] = 1.0,
            ["Dimltex1"] = ObjectId.Null,
            ["Dimltex2"] = ObjectId.Null,
            ["Dimltype"] = ObjectId.Null,
            ["Dimscale"] = 1.0,
            ["Dimtmove"] = 0,
            ["Dimtxsty"] = ObjectId.Null,
            ["Dimtxt"] = 2.5,
        };
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        Dictionary<string, object> _vars = DimVars.Defaults();

        internal object GetVar(string name) => _vars[name];
        internal void SetVar(string name, object value) { Touch(); _vars[name] = value; }
        internal IEnumerable<KeyValuePair<string, object>> Vars => _vars;

        internal void CopyFrom(DimStyleTableRecord other)
        {
            Touch();
            _vars = new Dictionary<string, object>(other._vars);
        }

        public double Dimasz { get => (double)GetVar("Dimasz"); set => SetVar("Dimasz", value); }
        public ObjectId Dimblk { get => (ObjectId)GetVar("Dimblk"); set => SetVar("Dimblk", value); }
        public ObjectId Dimblk1 { get => (ObjectId)GetVar("Dimblk1"); set => SetVar("Dimblk1", value); }
        public ObjectId Dimblk2 { get => (ObjectId)GetVar("Dimblk2"); set => SetVar("Dimblk2", value); }
        public ObjectId Dimldrblk { get => (ObjectId)GetVar("Dimldrblk"); set => SetVar("Dimldrblk", value); }
        public double Dimlfac { get => (double)GetVar("Dimlfac"); set => SetVar("Dimlfac", value); }
        public ObjectId Dimltex1 { get => (ObjectId)GetVar("Dimltex1"); set => SetVar("Dimltex1", value); }
        public ObjectId Dimltex2 { get => (ObjectId)GetVar("Dimltex2"); set => SetVar("Dimltex2", value); }
        public ObjectId Dimltype { get => (ObjectId)GetVar("Dimltype"); set => SetVar("Dimltype", value); }
        public double Dimscale { get => (double)GetVar("Dimscale"); set => SetVar("Dimscale", value); }
        public ObjectId Dimtxsty { get => (ObjectId)GetVar("Dimtxsty"); set => SetVar("Dimtxsty", value); }
        public double Dimtxt { get => (double)GetVar("Dimtxt"); set => SetVar("Dimtxt", value); }
    }

    public abstract partial class Dimension
    {
        Dictionary<string, object> _overrides = new Dictionary<string, object>();

        internal object GetVar(string name)
        {
            if (_overrides.TryGetValue(name, out var value)) return value;
            var style = DimensionStyle.Slot?.Object as DimStyleTableRecord;
            return style != null ? style.GetVar(name) : DimVars.Defaults()[name];
        }

        internal void SetVar(string name, object value) { Touch(); _overrides[name] = value; }

        /// <summary>The style's values with this dimension's overrides applied.</summary>
        public DimStyleTableRecord GetDimstyleData()
        {
            var record = new DimStyleTableRecord();
            if (DimensionStyle.Slot?.Object is DimStyleTableRecord style) record.CopyFrom(style);
            foreach (var o in _overrides) record.SetVar(o.Key, o.Value);
            return record;
        }

        /// <summary>Makes every value of <paramref name="record"/> an override of this dimension.</summary>
        public void SetDimstyleData(DimStyleTableRecord record)
        {
            Touch();
            _overrides = new Dictionary<string, object>();
            foreach (var v in record.Vars) _overrides[v.Key] = v.Value;
        }

        public ObjectId Dimblk { get => (ObjectId)GetVar("Dimblk"); set => SetVar("Dimblk", value); }
        public ObjectId Dimblk1 { get => (ObjectId)GetVar("Dimblk1"); set => SetVar("Dimblk1", value); }
        public ObjectId Dimblk2 { get => (ObjectId)GetVar("Dimblk2"); set => SetVar("Dimblk2", value); }
        public int Dimdec { get => (int)GetVar("Dimdec"); set => SetVar("Dimdec", value); }
        public double Dimlfac { get => (double)GetVar("Dimlfac"); set => SetVar("Dimlfac", value); }
        public double Dimscale { get => (double)GetVar("Dimscale"); set => SetVar("Dimscale", value); }
        public int Dimtmove { get => (int)GetVar("Dimtmove"); set => SetVar("Dimtmove", value); }
        public ObjectId Dimtxsty { get => (ObjectId)GetVar("Dimtxsty"); set => SetVar("Dimtxsty", value); }
        public double Dimtxt { get => (double)GetVar("Dimtxt"); set => SetVar("Dimtxt", value); }
    }
}
