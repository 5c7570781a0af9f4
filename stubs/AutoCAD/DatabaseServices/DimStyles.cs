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
            ["Dimadec"] = 0,
            ["Dimalt"] = false,
            ["Dimaltd"] = 2,
            ["Dimaltf"] = 25.4,
            ["Dimaltrnd"] = 0.0,
            ["Dimalttd"] = 2,
            ["Dimalttz"] = 0,
            ["Dimaltu"] = 2,
            ["Dimaltz"] = 0,
            ["Dimapost"] = "",
            ["Dimarcsym"] = 0,
            ["Dimasz"] = 2.5,
            ["Dimatfit"] = 3,
            ["Dimaunit"] = 0,
            ["Dimazin"] = 0,
            ["Dimblk"] = ObjectId.Null,
            ["Dimblk1"] = ObjectId.Null,
            ["Dimblk2"] = ObjectId.Null,
            ["Dimcen"] = 2.5,
            ["Dimclrd"] = Color.FromColorIndex(ColorMethod.ByBlock, 0),
            ["Dimclre"] = Color.FromColorIndex(ColorMethod.ByBlock, 0),
            ["Dimclrt"] = Color.FromColorIndex(ColorMethod.ByBlock, 0),
            ["Dimdec"] = 2,
            ["Dimdle"] = 0.0,
            ["Dimdli"] = 3.75,
            ["Dimdsep"] = '.',
            ["Dimexe"] = 1.25,
            ["Dimexo"] = 0.625,
            ["Dimfrac"] = 0,
            ["Dimfxlen"] = 1.0,
            ["DimfxlenOn"] = false,
            ["Dimgap"] = 0.625,
            ["Dimjogang"] = Math.PI / 4,
            ["Dimjust"] = 0,
            ["Dimldrblk"] = ObjectId.Null,
            ["Dimlfac"] = 1.0,
            ["Dimlim"] = false,
            ["Dimltex1"] = ObjectId.Null,
            ["Dimltex2"] = ObjectId.Null,
            ["Dimltype"] = ObjectId.Null,
            ["Dimlunit"] = 2,
            ["Dimlwd"] = LineWeight.ByBlock,
            ["Dimlwe"] = LineWeight.ByBlock,
            ["Dimpost"] = "",
            ["Dimrnd"] = 0.0,
            ["Dimsah"] = false,
            ["Dimscale"] = 1.0,
            ["Dimsd1"] = false,
            ["Dimsd2"] = false,
            ["Dimse1"] = false,
            ["Dimse2"] = false,
            ["Dimsoxd"] = false,
            ["Dimtad"] = 1,
            ["Dimtdec"] = 2,
            ["Dimtfac"] = 1.0,
            ["Dimtfill"] = 0,
            ["Dimtfillclr"] = Color.FromColorIndex(ColorMethod.ByBlock, 0),
            ["Dimtih"] = false,
            ["Dimtix"] = false,
            ["Dimtm"] = 0.0,
            ["Dimtmove"] = 0,
            ["Dimtofl"] = true,
            ["Dimtoh"] = false,
            ["Dimtol"] = false,
            ["Dimtolj"] = 1,
            ["Dimtp"] = 0.0,
            ["Dimtsz"] = 0.0,
            ["Dimtvp"] = 0.0,
            ["Dimtxsty"] = ObjectId.Null,
            ["Dimtxt"] = 2.5,
            ["Dimtxtdirection"] = false,
            ["Dimtzin"] = 8,
            ["Dimupt"] = false,
            ["Dimzin"] = 8,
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

        public void CopyFrom(DBObject other)
        {
            if (other is DimStyleTableRecord record) CopyFrom(record);
            else throw new Runtime.Exception(Runtime.ErrorStatus.WrongObjectType);
        }

        public bool IsModifiedForRecompute => false;

        public int Dimadec { get => (int)GetVar("Dimadec"); set => SetVar("Dimadec", value); }
        public bool Dimalt { get => (bool)GetVar("Dimalt"); set => SetVar("Dimalt", value); }
        public int Dimaltd { get => (int)GetVar("Dimaltd"); set => SetVar("Dimaltd", value); }
        public double Dimaltf { get => (double)GetVar("Dimaltf"); set => SetVar("Dimaltf", value); }
        public double Dimaltrnd { get => (double)GetVar("Dimaltrnd"); set => SetVar("Dimaltrnd", value); }
        public int Dimalttd { get => (int)GetVar("Dimalttd"); set => SetVar("Dimalttd", value); }
        public int Dimalttz { get => (int)GetVar("Dimalttz"); set => SetVar("Dimalttz", value); }
        public int Dimaltu { get => (int)GetVar("Dimaltu"); set => SetVar("Dimaltu", value); }
        public int Dimaltz { get => (int)GetVar("Dimaltz"); set => SetVar("Dimaltz", value); }
        public string Dimapost { get => (string)GetVar("Dimapost"); set => SetVar("Dimapost", value); }
        public int Dimarcsym { get => (int)GetVar("Dimarcsym"); set => SetVar("Dimarcsym", value); }
        public double Dimasz { get => (double)GetVar("Dimasz"); set => SetVar("Dimasz", value); }
        public int Dimatfit { get => (int)GetVar("Dimatfit"); set => SetVar("Dimatfit", value); }
        public int Dimaunit { get => (int)GetVar("Dimaunit"); set => SetVar("Dimaunit", value); }
        public int Dimazin { get => (int)GetVar("Dimazin"); set => SetVar("Dimazin", value); }
        public ObjectId Dimblk { get => (ObjectId)GetVar("Dimblk"); set => SetVar("Dimblk", value); }
        public ObjectId Dimblk1 { get => (ObjectId)GetVar("Dimblk1"); set => SetVar("Dimblk1", value); }
        public ObjectId Dimblk2 { get => (ObjectId)GetVar("Dimblk2"); set => SetVar("Dimblk2", value); }
        public double Dimcen { get => (double)GetVar("Dimcen"); set => SetVar("Dimcen", value); }
        public Color Dimclrd { get => (Color)GetVar("Dimclrd"); set => SetVar("Dimclrd", value); }
        public Color Dimclre { get => (Color)GetVar("Dimclre"); set => SetVar("Dimclre", value); }
        public Color Dimclrt { get => (Color)GetVar("Dimclrt"); set => SetVar("Dimclrt", value); }
        public int Dimdec { get => (int)GetVar("Dimdec"); set => SetVar("Dimdec", value); }
        public double Dimdle { get => (double)GetVar("Dimdle"); set => SetVar("Dimdle", value); }
        public double Dimdli { get => (double)GetVar("Dimdli"); set => SetVar("Dimdli", value); }
        public char Dimdsep { get => (char)GetVar("Dimdsep"); set => SetVar("Dimdsep", value); }
        public double Dimexe { get => (double)GetVar("Dimexe"); set => SetVar("Dimexe", value); }
        public double Dimexo { get => (double)GetVar("Dimexo"); set => SetVar("Dimexo", value); }
        public int Dimfrac { get => (int)GetVar("Dimfrac"); set => SetVar("Dimfrac", value); }
        public double Dimfxlen { get => (double)GetVar("Dimfxlen"); set => SetVar("Dimfxlen", value); }
        public bool DimfxlenOn { get => (bool)GetVar("DimfxlenOn"); set => SetVar("DimfxlenOn", value); }
        public double Dimgap { get => (double)GetVar("Dimgap"); set => SetVar("Dimgap", value); }
        public double Dimjogang { get => (double)GetVar("Dimjogang"); set => SetVar("Dimjogang", value); }
        public int Dimjust { get => (int)GetVar("Dimjust"); set => SetVar("Dimjust", value); }
        public ObjectId Dimldrblk { get => (ObjectId)GetVar("Dimldrblk"); set => SetVar("Dimldrblk", value); }
        public double Dimlfac { get => (double)GetVar("Dimlfac"); set => SetVar("Dimlfac", value); }
        public bool Dimlim { get => (bool)GetVar("Dimlim"); set => SetVar("Dimlim", value); }
        public ObjectId Dimltex1 { get => (ObjectId)GetVar("Dimltex1"); set => SetVar("Dimltex1", value); }
        public ObjectId Dimltex2 { get => (ObjectId)GetVar("Dimltex2"); set => SetVar("Dimltex2", value); }
        public ObjectId Dimltype { get => (ObjectId)GetVar("Dimltype"); set => SetVar("Dimltype", value); }
        public int Dimlunit { get => (int)GetVar("Dimlunit"); set => SetVar("Dimlunit", value); }
        public LineWeight Dimlwd { get => (LineWeight)GetVar("Dimlwd"); set => SetVar("Dimlwd", value); }
        public LineWeight Dimlwe { get => (LineWeight)GetVar("Dimlwe"); set => SetVar("Dimlwe", value); }
        public string Dimpost { get => (string)GetVar("Dimpost"); set => SetVar("Dimpost", value); }
        public double Dimrnd { get => (double)GetVar("Dimrnd"); set => SetVar("Dimrnd", value); }
        public bool Dimsah { get => (bool)GetVar("Dimsah"); set => SetVar("Dimsah", value); }
        public double Dimscale { get => (double)GetVar("Dimscale"); set => SetVar("Dimscale", value); }
        public bool Dimsd1 { get => (bool)GetVar("Dimsd1"); set => SetVar("Dimsd1", value); }
        public bool Dimsd2 { get => (bool)GetVar("Dimsd2"); set => SetVar("Dimsd2", value); }
        public bool Dimse1 { get => (bool)GetVar("Dimse1"); set => SetVar("Dimse1", value); }
        public bool Dimse2 { get => (bool)GetVar("Dimse2"); set => SetVar("Dimse2", value); }
        public bool Dimsoxd { get => (bool)GetVar("Dimsoxd"); set => SetVar("Dimsoxd", value); }
        public int Dimtad { get => (int)GetVar("Dimtad"); set => SetVar("Dimtad", value); }
        public int Dimtdec { get => (int)GetVar("Dimtdec"); set => SetVar("Dimtdec", value); }
        public double Dimtfac { get => (double)GetVar("Dimtfac"); set => SetVar("Dimtfac", value); }
        public int Dimtfill { get => (int)GetVar("Dimtfill"); set => SetVar("Dimtfill", value); }
        public Color Dimtfillclr { get => (Color)GetVar("Dimtfillclr"); set => SetVar("Dimtfillclr", value); }
        public bool Dimtih { get => (bool)GetVar("Dimtih"); set => SetVar("Dimtih", value); }
        public bool Dimtix { get => (bool)GetVar("Dimtix"); set => SetVar("Dimtix", value); }
        public double Dimtm { get => (double)GetVar("Dimtm"); set => SetVar("Dimtm", value); }
        public int Dimtmove { get => (int)GetVar("Dimtmove"); set => SetVar("Dimtmove", value); }
        public bool Dimtofl { get => (bool)GetVar("Dimtofl"); set => SetVar("Dimtofl", value); }
        public bool Dimtoh { get => (bool)GetVar("Dimtoh"); set => SetVar("Dimtoh", value); }
        public bool Dimtol { get => (bool)GetVar("Dimtol"); set => SetVar("Dimtol", value); }
        public int Dimtolj { get => (int)GetVar("Dimtolj"); set => SetVar("Dimtolj", value); }
        public double Dimtp { get => (double)GetVar("Dimtp"); set => SetVar("Dimtp", value); }
        public double Dimtsz { get => (double)GetVar("Dimtsz"); set => SetVar("Dimtsz", value); }
        public double Dimtvp { get => (double)GetVar("Dimtvp"); set => SetVar("Dimtvp", value); }
        public ObjectId Dimtxsty { get => (ObjectId)GetVar("Dimtxsty"); set => SetVar("Dimtxsty", value); }
        public double Dimtxt { get => (double)GetVar("Dimtxt"); set => SetVar("Dimtxt", value); }
        public bool Dimtxtdirection { get => (bool)GetVar("Dimtxtdirection"); set => SetVar("Dimtxtdirection", value); }
        public int Dimtzin { get => (int)GetVar("Dimtzin"); set => SetVar("Dimtzin", value); }
        public bool Dimupt { get => (bool)GetVar("Dimupt"); set => SetVar("Dimupt", value); }
        public int Dimzin { get => (int)GetVar("Dimzin"); set => SetVar("Dimzin", value); }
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

        public int Dimadec { get => (int)GetVar("Dimadec"); set => SetVar("Dimadec", value); }
        public bool Dimalt { get => (bool)GetVar("Dimalt"); set => SetVar("Dimalt", value); }
        public int Dimaltd { get => (int)GetVar("Dimaltd"); set => SetVar("Dimaltd", value); }
        public double Dimaltf { get => (double)GetVar("Dimaltf"); set => SetVar("Dimaltf", value); }
        public double Dimaltrnd { get => (double)GetVar("Dimaltrnd"); set => SetVar("Dimaltrnd", value); }
        public int Dimalttd { get => (int)GetVar("Dimalttd"); set => SetVar("Dimalttd", value); }
        public int Dimalttz { get => (int)GetVar("Dimalttz"); set => SetVar("Dimalttz", value); }
        public int Dimaltu { get => (int)GetVar("Dimaltu"); set => SetVar("Dimaltu", value); }
        public int Dimaltz { get => (int)GetVar("Dimaltz"); set => SetVar("Dimaltz", value); }
        public string Dimapost { get => (string)GetVar("Dimapost"); set => SetVar("Dimapost", value); }
        public int Dimarcsym { get => (int)GetVar("Dimarcsym"); set => SetVar("Dimarcsym", value); }
        public double Dimasz { get => (double)GetVar("Dimasz"); set => SetVar("Dimasz", value); }
        public int Dimatfit { get => (int)GetVar("Dimatfit"); set => SetVar("Dimatfit", value); }
        public int Dimaunit { get => (int)GetVar("Dimaunit"); set => SetVar("Dimaunit", value); }
        public int Dimazin { get => (int)GetVar("Dimazin"); set => SetVar("Dimazin", value); }
        public ObjectId Dimblk { get => (ObjectId)GetVar("Dimblk"); set => SetVar("Dimblk", value); }
        public ObjectId Dimblk1 { get => (ObjectId)GetVar("Dimblk1"); set => SetVar("Dimblk1", value); }
        public ObjectId Dimblk2 { get => (ObjectId)GetVar("Dimblk2"); set => SetVar("Dimblk2", value); }
        public double Dimcen { get => (double)GetVar("Dimcen"); set => SetVar("Dimcen", value); }
        public Color Dimclrd { get => (Color)GetVar("Dimclrd"); set => SetVar("Dimclrd", value); }
        public Color Dimclre { get => (Color)GetVar("Dimclre"); set => SetVar("Dimclre", value); }
        public Color Dimclrt { get => (Color)GetVar("Dimclrt"); set => SetVar("Dimclrt", value); }
        public int Dimdec { get => (int)GetVar("Dimdec"); set => SetVar("Dimdec", value); }
        public double Dimdle { get => (double)GetVar("Dimdle"); set => SetVar("Dimdle", value); }
        public double Dimdli { get => (double)GetVar("Dimdli"); set => SetVar("Dimdli", value); }
        public char Dimdsep { get => (char)GetVar("Dimdsep"); set => SetVar("Dimdsep", value); }
        public double Dimexe { get => (double)GetVar("Dimexe"); set => SetVar("Dimexe", value); }
        public double Dimexo { get => (double)GetVar("Dimexo"); set => SetVar("Dimexo", value); }
        public int Dimfrac { get => (int)GetVar("Dimfrac"); set => SetVar("Dimfrac", value); }
        public double Dimfxlen { get => (double)GetVar("Dimfxlen"); set => SetVar("Dimfxlen", value); }
        public bool DimfxlenOn { get => (bool)GetVar("DimfxlenOn"); set => SetVar("DimfxlenOn", value); }
        public double Dimgap { get => (double)GetVar("Dimgap"); set => SetVar("Dimgap", value); }
        public double Dimjogang { get => (double)GetVar("Dimjogang"); set => SetVar("Dimjogang", value); }
        public int Dimjust { get => (int)GetVar("Dimjust"); set => SetVar("Dimjust", value); }
        public ObjectId Dimldrblk { get => (ObjectId)GetVar("Dimldrblk"); set => SetVar("Dimldrblk", value); }
        public double Dimlfac { get => (double)GetVar("Dimlfac"); set => SetVar("Dimlfac", value); }
        public bool Dimlim { get => (bool)GetVar("Dimlim"); set => SetVar("Dimlim", value); }
        public ObjectId Dimltex1 { get => (ObjectId)GetVar("Dimltex1"); set => SetVar("Dimltex1", value); }
        public ObjectId Dimltex2 { get => (ObjectId)GetVar("Dimltex2"); set => SetVar("Dimltex2", value); }
        public ObjectId Dimltype { get => (ObjectId)GetVar("Dimltype"); set => SetVar("Dimltype", value); }
        public int Dimlunit { get => (int)GetVar("Dimlunit"); set => SetVar("Dimlunit", value); }
        public LineWeight Dimlwd { get => (LineWeight)GetVar("Dimlwd"); set => SetVar("Dimlwd", value); }
        public LineWeight Dimlwe { get => (LineWeight)GetVar("Dimlwe"); set => SetVar("Dimlwe", value); }
        public string Dimpost { get => (string)GetVar("Dimpost"); set => SetVar("Dimpost", value); }
        public double Dimrnd { get => (double)GetVar("Dimrnd"); set => SetVar("Dimrnd", value); }
        public bool Dimsah { get => (bool)GetVar("Dimsah"); set => SetVar("Dimsah", value); }
        public double Dimscale { get => (double)GetVar("Dimscale"); set => SetVar("Dimscale", value); }
        public bool Dimsd1 { get => (bool)GetVar("Dimsd1"); set => SetVar("Dimsd1", value); }
        public bool Dimsd2 { get => (bool)GetVar("Dimsd2"); set => SetVar("Dimsd2", value); }
        public bool Dimse1 { get => (bool)GetVar("Dimse1"); set => SetVar("Dimse1", value); }
        public bool Dimse2 { get => (bool)GetVar("Dimse2"); set => SetVar("Dimse2", value); }
        public bool Dimsoxd { get => (bool)GetVar("Dimsoxd"); set => SetVar("Dimsoxd", value); }
        public int Dimtad { get => (int)GetVar("Dimtad"); set => SetVar("Dimtad", value); }
        public int Dimtdec { get => (int)GetVar("Dimtdec"); set => SetVar("Dimtdec", value); }
        public double Dimtfac { get => (double)GetVar("Dimtfac"); set => SetVar("Dimtfac", value); }
        public int Dimtfill { get => (int)GetVar("Dimtfill"); set => SetVar("Dimtfill", value); }
        public Color Dimtfillclr { get => (Color)GetVar("Dimtfillclr"); set => SetVar("Dimtfillclr", value); }
        public bool Dimtih { get => (bool)GetVar("Dimtih"); set => SetVar("Dimtih", value); }
        public bool Dimtix { get => (bool)GetVar("Dimtix"); set => SetVar("Dimtix", value); }
        public double Dimtm { get => (double)GetVar("Dimtm"); set => SetVar("Dimtm", value); }
        public int Dimtmove { get => (int)GetVar("Dimtmove"); set => SetVar("Dimtmove", value); }
        public bool Dimtofl { get => (bool)GetVar("Dimtofl"); set => SetVar("Dimtofl", value); }
        public bool Dimtoh { get => (bool)GetVar("Dimtoh"); set => SetVar("Dimtoh", value); }
        public bool Dimtol { get => (bool)GetVar("Dimtol"); set => SetVar("Dimtol", value); }
        public int Dimtolj { get => (int)GetVar("Dimtolj"); set => SetVar("Dimtolj", value); }
        public double Dimtp { get => (double)GetVar("Dimtp"); set => SetVar("Dimtp", value); }
        public double Dimtsz { get => (double)GetVar("Dimtsz"); set => SetVar("Dimtsz", value); }
        public double Dimtvp { get => (double)GetVar("Dimtvp"); set => SetVar("Dimtvp", value); }
        public ObjectId Dimtxsty { get => (ObjectId)GetVar("Dimtxsty"); set => SetVar("Dimtxsty", value); }
        public double Dimtxt { get => (double)GetVar("Dimtxt"); set => SetVar("Dimtxt", value); }
        public bool Dimtxtdirection { get => (bool)GetVar("Dimtxtdirection"); set => SetVar("Dimtxtdirection", value); }
        public int Dimtzin { get => (int)GetVar("Dimtzin"); set => SetVar("Dimtzin", value); }
        public bool Dimupt { get => (bool)GetVar("Dimupt"); set => SetVar("Dimupt", value); }
        public int Dimzin { get => (int)GetVar("Dimzin"); set => SetVar("Dimzin", value); }
    }
}
