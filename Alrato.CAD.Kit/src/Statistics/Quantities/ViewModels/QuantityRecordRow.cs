/*
 * Wraps one quantity record as a bindable row and turns its request, summary and diagnostics into
 * display strings: kind, input source, local time, status, formatted value and a multi-line detail
 * text. The derived strings are computed from the current record on each read. Assigning a new
 * record or changing the stale flag is what raises the change notifications.
 */
using System;using System.Linq;
namespace Alrato.CAD.Kit.Statistics.Quantities.ViewModels{
    internal sealed class QuantityRecordRow:StatisticsObservable{private bool _selected;private bool _stale;private Models.QuantityRecord _record;
        /// <summary>
        /// Assigning a record marks the row as current again and raises a single notification for
        /// the whole row rather than one per property.
        /// </summary>
        internal QuantityRecordRow(Models.QuantityRecord record)=>_record=record; public Models.QuantityRecord Record{get=>_record; internal set{_record=value;_stale=false;Raise("");}}
        /// <summary>
        /// Status depends on the stale flag, so it is raised as well whenever Set reports that the
        /// flag changed.
        /// </summary>
        public bool IsSelected{get=>_selected; set=>Set(ref _selected,value);} public bool IsStale{get=>_stale; internal set{if(Set(ref _stale,value))Raise(nameof(Status));}}
        public string Kind=>Record.Request.Kind switch{Models.QuantityKind.Length=>"长度",Models.QuantityKind.Area=>Calculation.QuantityRules.AreaModeName(Record.Request.AreaMode),_=>"块数量"};
        public string Source=>Record.Request.Input switch{"space"=>"明确空间","point"=>"点取区域","polygon"=>"手绘范围",_=>"选中对象"};
        public string Time=>Record.CreatedUtc.ToLocalTime().ToString("HH:mm:ss",System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// The checks run in a fixed order: an unusable record wins over staleness, and staleness
        /// wins over diagnostics.
        /// </summary>
        public string Status=>!Record.IsUsable?"拒绝":IsStale?"待重算":Record.Diagnostics.Count>0?"部分结果":"有效";
        /// <summary>
        /// Summarizes only this record. Blocks use 0 decimals, areas use AreaDigits and lengths use
        /// LengthDigits. For example, an area with AreaDigits 2 and value 3.456 gives "3.46",
        /// followed by the unit name and "²".
        /// </summary>
        public string Value=>!Record.IsUsable?"—":((Func<string>)(()=>{var s=Calculation.QuantityRules.Summarize(new[]{Record});var o=Record.Request.Options;var digits=s.Kind==Models.QuantityKind.Blocks?0:s.Kind==Models.QuantityKind.Area?o.AreaDigits:o.LengthDigits;return s.Value.ToString("F"+digits,System.Globalization.CultureInfo.CurrentCulture)+(s.Kind==Models.QuantityKind.Blocks?" 个":" "+s.TargetUnit.Name+(s.Kind==Models.QuantityKind.Area?"²":""));}))();
        /// <summary>
        /// Raw numbers use the "R" format with invariant culture, so they round-trip unrounded,
        /// unlike the culture-formatted Value.
        /// </summary>
        public string Detail=>"记录："+Record.Id+System.Environment.NewLine+(Record.Request.Kind==Models.QuantityKind.Area?"口径："+Calculation.QuantityRules.AreaModeName(Record.Request.AreaMode)+System.Environment.NewLine:"")+string.Join(System.Environment.NewLine,Record.Items.Select(x=>x.SourceKey+"  "+x.Group+"  原始值="+x.RawValue.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+(x.Fields.Count==0?"":" ["+string.Join(", ",x.Fields.Select(f=>f.Name+"="+f.Value+" {"+f.Type+"/"+f.Units+"}"))+"]")))+(Record.Loops.Count==0?"":System.Environment.NewLine+string.Join(System.Environment.NewLine,Record.Loops.Select(x=>x.SourceKey+"  原始面积="+x.RawArea.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"  原始边界长="+x.RawPerimeter.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"  父环="+x.ParentIndex)))+System.Environment.NewLine+string.Join(System.Environment.NewLine,Record.Diagnostics);
    }
}
