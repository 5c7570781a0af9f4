/*
 * Shows a dependency audit report in a WPF window as a filterable, read-only grid with a text
 * detail pane underneath. Each report entry is wrapped in a Row record inside a ListCollectionView
 * whose filter reads the kind, status and name controls. Changing any filter calls Refresh, which
 * re-runs the filter, keeps a row selected, and updates the count line and the detail text.
 * Changing the grid selection calls UpdateDetail, which writes the selected entry's paths and
 * direct references as plain lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.UI.Wpf.Controls;
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;
namespace Alrato.CAD.Kit.Delivery.Dependencies.Views;
internal sealed class DependencyAuditWindow : FsWindow {
    private readonly DependencyAuditReport _report;
    private readonly ListCollectionView _rows;
    private readonly DataGrid _table;
    private readonly ComboBox _kind;
    private readonly ComboBox _status;
    private readonly TextBox _name;
    private readonly TextBlock _count;
    private readonly TextBox _detail;

    internal DependencyAuditWindow(DependencyAuditReport report,ThemeVariant theme) {
        // The first choice in each filter has a null Value, which Matches reads as no constraint;
        // CreateFilter selects index 0, so every entry is shown at first.
        _table=new() {AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,SelectionUnit=DataGridSelectionUnit.FullRow};     _kind=CreateFilter("依赖类型",new Choice<DependencyKind>("全部类型",null),new Choice<DependencyKind>("DWG 外参",DependencyKind.Dwg),new Choice<DependencyKind>("图像",DependencyKind.Image));
        _status=CreateFilter("文件状态",new Choice<DependencyFileStatus>("全部状态",null),new Choice<DependencyFileStatus>("缺失",DependencyFileStatus.Missing),new Choice<DependencyFileStatus>("已找到",DependencyFileStatus.Found),new Choice<DependencyFileStatus>("未检查",DependencyFileStatus.NotChecked),new Choice<DependencyFileStatus>("检查失败",DependencyFileStatus.Failed),new Choice<DependencyFileStatus>("已嵌入",DependencyFileStatus.Embedded));
        // The combo boxes and name box are created before the view, because its Filter, Matches,
        // reads all three whenever the view refreshes.
        _name=new() {MinWidth=140};_count=new();_detail=ReadOnlyText();_report=report;_rows=new(report.Entries.Select(item=>new Row(item)).ToArray()) {
            Filter=Matches
        };
        // The theme dictionaries are merged and applied before the resource references are set, so
        // those keys resolve to themed values.
        Title="外部依赖检查";Width=900;Height=640;MinWidth=640;MinHeight=490;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;ShowInTaskbar=false;Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());new ThemeService().Apply(this,theme);     this.SetResourceReference(BackgroundProperty,"Alrato.UI.WindowBg");this.SetResourceReference(ForegroundProperty,"Alrato.UI.TextDark");this.SetResourceReference(FontFamilyProperty,"Alrato.UI.FontFamily");
        Content=BuildContent();
        // Escape is ignored while either filter drop-down is open, so the combo box can close its
        // list instead of the whole window closing.
        PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Escape&&!_kind.IsDropDownOpen&&!_status.IsDropDownOpen){args.Handled=true;Close();}};
        _kind.SelectionChanged+=(_,_)=>Refresh();_status.SelectionChanged+=(_,_)=>Refresh();_name.TextChanged+=(_,_)=>Refresh();
        // Handlers are wired before the first Refresh, so the first row is selected and the count
        // and detail text are filled before the window appears.
        _table.SelectionChanged+=(_,_)=>UpdateDetail();Refresh();
    }
    private System.Windows.UIElement BuildContent() {
        DockPanel panel=new();FsTitleBar title=new() {
            Title=Title,Height=44
        };title.SetResourceReference(BackgroundProperty,"Alrato.UI.TitleBarBg");title.SetResourceReference(ForegroundProperty,"Alrato.UI.TextDark");DockPanel.SetDock(title,System.Windows.Controls.Dock.Top);panel.Children.Add(title);DockPanel body=new() {
            Margin=new(16,12,16,16)
        };panel.Children.Add(body);StackPanel header=new() {
            Margin=new(0,0,0,10)
        };
        // Without a saved drawing path the header shows a notice with no tooltip; otherwise the
        // path is trimmed with an ellipsis and shown in full as a tooltip.
        header.Children.Add(new TextBlock {Text=_report.IsNamedDrawing?_report.DrawingFile:"当前图纸没有可用的已保存 DWG 路径基准。",TextTrimming=System.Windows.TextTrimming.CharacterEllipsis,ToolTip=_report.IsNamedDrawing?_report.DrawingFile:null});
        WrapPanel toolbar=new() {
            Margin=new(0,8,0,4)
        };toolbar.Children.Add(_kind);toolbar.Children.Add(_status);Label label=new() {
            Content="名称",Target=_name
        };toolbar.Children.Add(label);toolbar.Children.Add(_name);header.Children.Add(toolbar);header.Children.Add(_count);DockPanel.SetDock(header,System.Windows.Controls.Dock.Top);body.Children.Add(header);
        Button close=new() {
            Content="关闭",MinWidth=88,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new(0,10,0,0)
        };close.SetResourceReference(StyleProperty,"Alrato.UI.Button");close.Click+=(_,_)=>Close();DockPanel.SetDock(close,System.Windows.Controls.Dock.Bottom);body.Children.Add(close);
        _table.SetResourceReference(StyleProperty,"Alrato.UI.DataGrid");
        // Kind, Status and Nesting bind to Row's display strings, while Name and HostState bind
        // through to the wrapped entry; only the name column stretches, with 200 as its minimum
        // width.
        _table.Columns.Add(Column("类型","Kind",95));_table.Columns.Add(Column("名称",EntryPath("Name"),200,true));_table.Columns.Add(Column("文件状态","Status",100));_table.Columns.Add(Column("CAD 状态",EntryPath("HostState"),110));_table.Columns.Add(Column("嵌套","Nesting",75));
        _table.Columns.Add(Column("引用数","Entry.References.Count",72));
        _table.ItemsSource=_rows;
        TabControl details=new() {
            Margin=new(0,8,0,0)
        };details.Items.Add(new TabItem {Header="所选依赖与引用",Content=_detail});if(_report.Diagnostics.Count!=0){TextBox diagnostics=ReadOnlyText();diagnostics.Text=string.Join(Environment.NewLine,_report.Diagnostics);details.Items.Add(new TabItem {Header="报告读取诊断",Content=diagnostics});}
        Grid results=new();
        results.RowDefinitions.Add(new RowDefinition {Height=new(3,System.Windows.GridUnitType.Star)});
        results.RowDefinitions.Add(new RowDefinition {Height=new(2,System.Windows.GridUnitType.Star)});
        // The table stays in row 0 by default; the 3:2 star heights give it three fifths of the
        // space left after the header and the close button.
        Grid.SetRow(details,1);
        results.Children.Add(_table);
        results.Children.Add(details);
        body.Children.Add(results);return panel;
    }
    private bool Matches(object item) {
        // Kind and status must match exactly when chosen, and the trimmed name text is a
        // case-insensitive substring test; for example " ab " matches "XAB1". Empty text matches
        // every name, because IndexOf returns 0 for an empty search string.
        DependencyEntry entry=((Row)item).Entry;DependencyKind? kind=(_kind.SelectedItem as Choice<DependencyKind>)?.Value;DependencyFileStatus? status=(_status.SelectedItem as Choice<DependencyFileStatus>)?.Value;string name=_name.Text.Trim();return(!kind.HasValue||entry.Kind==kind.Value)&&(!status.HasValue||entry.File.Status==status.Value)&&entry.Name.IndexOf(name,StringComparison.OrdinalIgnoreCase)>=0;
    }
    private void Refresh() {
        // A refresh can drop the selected row from the view, leaving SelectedItem null, so the
        // first visible row is then selected; the count compares visible rows with all entries in
        // the report.
        _rows.Refresh();if(_table.SelectedItem==null&&!_rows.IsEmpty)_table.SelectedIndex=0;string status=_report.IsComplete?"读取完整":"读取不完整";_count.Text=$"显示 {_rows.Count} / {_report.Entries.Count} 项　·　{status}　·　仅扫描当前图纸";UpdateDetail();
    }
    private void UpdateDetail() {
        // With no row selected, the text says either that nothing matches or that a row should be
        // picked. Otherwise blank fields are shown as a dash, the diagnostic line appears only
        // when that text is non-empty, and each reference follows as "EntityKey / OwnerKey".
        if(_table.SelectedItem is not Row row){_detail.Text=_rows.IsEmpty?"没有符合条件的依赖。":"请选择依赖以查看详细信息。";return;}DependencyEntry entry=row.Entry;IEnumerable<string> lines=new[] {$"{row.Kind}　{entry.Name}　[{entry.DefinitionKey}]",$"CAD 状态　{entry.HostState}　·　文件状态　{row.Status}　·　{row.Nesting}","声明路径　"+Evidence(entry.StoredPath),"DWG 基准　"+Evidence(entry.DrawingDirectory),"宿主已有解析路径　"+Evidence(entry.HostResolvedPath),"文件检查路径　"+Evidence(entry.File.Path),"文件检查说明　"+Evidence(entry.File.Reason)};if(entry.Diagnostic.Length!=0)lines=lines.Append("条目读取失败　"+entry.Diagnostic);lines=lines.Append($"直接引用（实体 / 拥有者）　{entry.References.Count} 项");_detail.Text=string.Join(Environment.NewLine,lines.Concat(entry.References.Select(reference=>reference.EntityKey+" / "+reference.OwnerKey)));_detail.ScrollToHome();
    }
    private static string Evidence(string value)=>string.IsNullOrEmpty(value)?"—":value;
    private static string EntryPath(string property)=>"Entry."+property;
    /// <summary>
    /// A filling column takes a star share and uses the given width as its minimum; any other
    /// column has that fixed width.
    /// </summary>
    private static DataGridTextColumn Column(string title,string path,double width,bool fills=false)=>new() {Header=title,Binding=new Binding(path),Width=fills?new DataGridLength(1,DataGridLengthUnitType.Star):new(width),MinWidth=fills?width:0};
    private static TextBox ReadOnlyText()=>new() {IsReadOnly=true,TextWrapping=System.Windows.TextWrapping.Wrap,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Padding=new(8)};
    /// <summary>
    /// The label goes only to the automation name, since the toolbar puts no visible caption next
    /// to these combo boxes.
    /// </summary>
    private static ComboBox CreateFilter<T>(string label,params Choice<T>[] items) where T : struct {
        ComboBox control=new() {
            ItemsSource=items,DisplayMemberPath="Label",SelectedIndex=0,MinWidth=112,Margin=new(0,0,8,0)
        };System.Windows.Automation.AutomationProperties.SetName(control,label);return control;
    }
    private sealed record Row(DependencyEntry Entry) {
        public string Kind=>Entry.Kind==DependencyKind.Dwg?"DWG 外参":"图像";
        public string Nesting=>Entry.IsNested?"嵌套从属":"直接定义";
        /// <summary>
        /// NotChecked, and any status not listed here, shows the not-checked text.
        /// </summary>
        public string Status=>Entry.File.Status switch {DependencyFileStatus.Found=>"已找到",DependencyFileStatus.Missing=>"缺失",DependencyFileStatus.Failed=>"检查失败",DependencyFileStatus.Embedded=>"已嵌入",_=>"未检查"};
    }
    /// <summary>
    /// Value stays null for the "all" choice; this is how Matches tells a missing filter apart from
    /// a real enum value.
    /// </summary>
    private sealed record Choice<T>(string Label,T? Value) where T : struct;
}
