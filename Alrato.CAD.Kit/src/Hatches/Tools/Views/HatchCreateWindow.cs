/*
 * Shows a modal WPF dialog that collects hatch creation settings: pattern source and name, scale,
 * OCS angle and origin, target layer, island style, associativity and boundary retention. The
 * constructor builds a two-column form through AddField and fills it from the incoming options and
 * an optional origin draft. It then wires the handlers. Browse reads a PAT file through the
 * supplied reader, and SetFile loads that file's patterns into the file combo through a
 * PatternSnapshot. Accept validates the input, derives new options from the initial ones, records
 * which button was used and closes, so callers read Action, Options and OriginDraft after the
 * window closes.
 */
using Alrato.UI.CAD.Hatch;
using Alrato.UI.CAD.Layers;
using Alrato.UI.CAD.Units;
using Alrato.UI.Wpf.Controls;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Theming;
using Alrato.CAD.Kit.Hatches.Tools.Interaction;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
namespace Alrato.CAD.Kit.Hatches.Tools.Views;
internal sealed class HatchCreateWindow:Window
{
    private readonly ComboBox _source,_islands;private readonly CadHatchComboBox _suggestions,_filePattern;private readonly TextBox _patternName;
    private readonly TextBlock _filePath,_message;private readonly FsNumberBox _scale,_originX,_originY;private readonly CadAngleBox _angle;
    private readonly CheckBox _currentLayer,_associative,_retain;private readonly CadLayerComboBox _layer;private readonly Grid _fields;
    /// <summary>
    /// _initial is the options passed in; Accept copies it with a with-expression, so fields the
    /// form does not edit pass through unchanged. _file keeps the last loaded PAT file even while
    /// another source is selected.
    /// </summary>
    private readonly HatchCreateOptions _initial;private readonly bool _pointSource;private HatchPatFile? _file;
    /// <summary>
    /// OriginDraft is set only on the pick-origin path; the constructor accepts the same type back
    /// and restores both values and any half-typed text.
    /// </summary>
    internal HatchCreateWindowAction Action{get;private set;}internal HatchCreateOptions Options{get;private set;}internal HatchCreateOriginDraft? OriginDraft{get;private set;}
    internal HatchCreateWindow(HatchCreateOptions options,bool pointSource,HatchEditCatalog catalog,ICadLayerSnapshotProvider layers,
        ThemeVariant theme,Func<string,Func<int,bool>,HatchPatFile>readFile,string? message,HatchCreateOriginDraft? originDraft)
    {
        // The index of this list is the source code used throughout: 0 built-in, 1 installed
        // custom, 2 PAT file; the selection handler and Accept compare SelectedIndex against these
        // numbers.
        _source=new(){ItemsSource=new[]{"内置图案","已安装的自定义图案","PAT 文件"}};
        _suggestions=new(){AllowMissingPattern=false};_patternName=new();
        // Disabled with an empty list until a PAT file is loaded.
        _filePattern=new(){AllowMissingPattern=false,IsEnabled=false,SnapshotProvider=new PatternSnapshot([])};
        _filePath=new(){Text="尚未选择 PAT 文件",TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center};
        _scale=Number();_angle=new(){AngleUnit=CadAngleUnit.Degrees,DecimalPlaces=6};_originX=Number();_originY=Number();
        _currentLayer=new(){Content="使用当前图层"};_layer=new();
        // Index 0 maps to Normal, 1 to Outer and 2 to Ignore, both when loading the options and in
        // Accept.
        _islands=new(){ItemsSource=new[]{"交替填充","仅最外区域","忽略内部边界"}};_associative=new(){Content="关联边界"};
        _retain=new(){Content="保留点取生成的独立边界"};_message=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,10)};
        // Options starts as the input, so closing without Accept leaves Options unchanged and
        // Action at its default.
        _fields=new();_initial=Options=options;_pointSource=pointSource;
        Title="创建填充";Width=530;MinWidth=450;MaxHeight=615;
        SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
        // Generic theme resources are merged before the theme is applied, so the resource
        // references set below can resolve.
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());new ThemeService().Apply(this,theme);
        SetResourceReference(BackgroundProperty,"Alrato.UI.WindowBg");SetResourceReference(ForegroundProperty,"Alrato.UI.TextDark");
        var root=new StackPanel{Margin=new(18)};
        root.Children.Add(new TextBlock{Text=pointSource?"边界来源：点取封闭区域":"边界来源：已选闭合对象",Margin=new(0,0,0,8)});
        // Labels get a fixed 116-unit column, and the second, star-sized column gives fields the
        // remaining width.
        _fields.ColumnDefinitions.Add(new(){Width=new(116)});_fields.ColumnDefinitions.Add(new());
        root.Children.Add(_fields);AddField("图案来源",_source);
        Button browse=new(){Content="选择 PAT 文件…",Padding=new(8,2,8,2),Margin=new(0,0,8,0)};
        browse.Click+=(_,_)=>Browse(readFile);DockPanel fileRow=new(){LastChildFill=true};
        fileRow.Children.Add(browse);fileRow.Children.Add(_filePath);
        StackPanel fileFields=new();fileFields.Children.Add(fileRow);_filePattern.Margin=new(0,6,0,0);
        fileFields.Children.Add(_filePattern);
        StackPanel pattern=new();StackPanel installedFields=new();
        _suggestions.ToolTip="选择 CAD 支持路径中的图案，也可直接输入名称。";_patternName.Margin=new(0,6,0,0);
        installedFields.Children.Add(_suggestions);installedFields.Children.Add(_patternName);
        pattern.Children.Add(installedFields);pattern.Children.Add(fileFields);AddField("图案",pattern);AddField("比例",_scale);
        AddField("OCS 角度（度）",_angle);AddField("OCS 原点 X",_originX);
        Button pickOrigin=new(){Content="在图中拾取原点",Padding=new(8,2,8,2),Margin=new(8,0,0,0)};
        pickOrigin.Click+=(_,_)=>Accept(HatchCreateWindowAction.PickOrigin);
        // With LastChildFill the last child added fills the panel, so the docked button is added
        // first and _originY takes the rest of the row.
        DockPanel originY=new(){LastChildFill=true};DockPanel.SetDock(pickOrigin,Dock.Right);
        originY.Children.Add(pickOrigin);originY.Children.Add(_originY);AddField("OCS 原点 Y",originY);
        AddField("目标图层",_currentLayer);AddField(string.Empty,_layer);AddField("孤岛样式",_islands);AddField("边界",_associative);
        // The retain box appears only for point-picked boundaries; Accept also forces
        // RetainGeneratedBoundaries to false otherwise.
        if(pointSource)AddField(string.Empty,_retain);root.Children.Add(_message);
        StackPanel actions=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        Button cancel=new(){Content="取消",IsCancel=true,Padding=new(16,4,16,4)};
        Button preview=new(){Content="在图中预览",IsDefault=true,Padding=new(16,4,16,4),Margin=new(8,0,0,0)};
        // IsCancel lets Escape close the window, and IsDefault makes Enter run the preview path
        // through Accept.
        cancel.Click+=(_,_)=>Close();preview.Click+=(_,_)=>Accept(HatchCreateWindowAction.Preview);
        actions.Children.Add(cancel);actions.Children.Add(preview);DockPanel shell=new();DockPanel.SetDock(actions,Dock.Bottom);
        actions.Margin=new(18,0,18,16);shell.Children.Add(actions);shell.Children.Add(new ScrollViewer{Content=root,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=shell;
        foreach(var box in new[]{_scale,_angle,_originX,_originY})box.SetResourceReference(StyleProperty,"Alrato.UI.NumberBox");
        // Origin precedence is draft value, then options origin, then 0; for example, no draft and
        // Origin (5, 2) gives X 5 and Y 2.
        _scale.Value=options.Scale;_angle.Value=options.AngleRadians;_originX.Value=originDraft?.X??options.Origin?.X??0;
        // The draft text is assigned after the value, so an uncommitted entry reappears in the box
        // instead of the formatted number.
        _originY.Value=originDraft?.Y??options.Origin?.Y??0;if(originDraft?.XText is{}xt)_originX.Text=xt;
        if(originDraft?.YText is{}yt)_originY.Text=yt;
        _layer.SnapshotProvider=layers;_layer.SelectedLayerName=options.LayerName??string.Empty;
        // A null LayerName means the current layer, so the checkbox and the layer combo start in
        // opposite enabled states.
        _currentLayer.IsChecked=options.LayerName is null;_layer.IsEnabled=options.LayerName is not null;
        _islands.SelectedIndex=options.IslandStyle==HatchIslandStyle.Outer?1:options.IslandStyle==HatchIslandStyle.Ignore?2:0;
        _associative.IsChecked=options.Associative;_retain.IsChecked=options.RetainGeneratedBoundaries;
        // Retain starts disabled when associative is on; the handlers wired later keep that in
        // step after load.
        _retain.IsEnabled=!options.Associative;_retain.ToolTip="关联点取时会自动生成并保留独立边界。";_patternName.Text=options.PatternName;
        if(options.PatternFile is not null)SetFile(options.PatternFile,options.PatternName);
        // Picking a suggestion only copies its name into the text box; Accept reads the text box,
        // not the combo.
        _suggestions.SelectionChanged+=(_,_)=>{if(_suggestions.SelectedItem is CadHatchPatternItem item)_patternName.Text=item.Name;};
        _source.SelectionChanged+=(_,_)=>
        {
            var file=_source.SelectedIndex==2;installedFields.Visibility=file?Visibility.Collapsed:Visibility.Visible;
            fileFields.Visibility=file?Visibility.Visible:Visibility.Collapsed;
            // Returning early keeps the installed-pattern list untouched while the PAT source is
            // shown.
            if(file)return;_suggestions.SelectedPatternName=string.Empty;
            // Index 1 uses the custom catalog and index 0 the standard one; the selected name is
            // cleared before the provider is swapped and refreshed.
            _suggestions.SnapshotProvider=_source.SelectedIndex==1?catalog.Custom:catalog.Standard;
            _suggestions.RefreshPatterns();
        };
        // Set only after the handler above is wired and after SetFile has run. The handler then
        // fixes visibility and the provider, and a loaded file opens on the PAT tab.
        _source.SelectedIndex=_file is not null?2:options.CustomPattern?1:0;
        // These handlers are attached after the initial checked states are set, so loading does
        // not fire them; afterwards they keep the enabled states in sync.
        _currentLayer.Checked+=(_,_)=>_layer.IsEnabled=false;_currentLayer.Unchecked+=(_,_)=>_layer.IsEnabled=true;
        _associative.Checked+=(_,_)=>_retain.IsEnabled=false;_associative.Unchecked+=(_,_)=>_retain.IsEnabled=true;
        // A caller-supplied message takes precedence over the default hint for the boundary
        // source.
        _message.Text=message??(pointSource?"关联点取会生成并保留独立边界。实际填充将在绘图区预览。"
            :"选中的边界将保留。实际填充将在绘图区预览。");
    }
    /// <summary>
    /// RoundValueToDecimalPlaces is off, so values keep full precision beyond the ten shown
    /// decimals.
    /// </summary>
    private static FsNumberBox Number()=>new(){DecimalPlaces=10,RoundValueToDecimalPlaces=false,InvalidInputBehavior=Alrato.UI.Wpf.Editing.NumberInvalidInputBehavior.RestoreValue};
    /// <summary>
    /// Appends one auto-height row with the label in column 0 and the field in column 1; an empty
    /// label gives an unlabelled row under the previous field. Target ties the label to the field
    /// for its access key.
    /// </summary>
    private void AddField(string text,FrameworkElement field)
    {
        int row=_fields.RowDefinitions.Count;_fields.RowDefinitions.Add(new(){Height=GridLength.Auto});
        Label label=new(){Content=text,Target=field,VerticalAlignment=VerticalAlignment.Center};
        // Math.Max keeps any larger minimum a control already sets. The floor of 27 keeps rows an
        // even height.
        field.MinHeight=Math.Max(field.MinHeight,27);field.Margin=new(0,3,0,3);Grid.SetRow(label,row);Grid.SetRow(field,row);
        Grid.SetColumn(field,1);_fields.Children.Add(label);_fields.Children.Add(field);
    }
    private void Browse(Func<string,Func<int,bool>,HatchPatFile>readFile)
    {
        // ShowDialog returns a nullable bool, and anything other than true returns without
        // touching the current state.
        OpenFileDialog dialog=new(){Filter="填充图案 (*.pat)|*.pat",CheckFileExists=true};if(dialog.ShowDialog(this)!=true)return;
        // The callback receives a code page and returns true to retry with it. The prompt defaults
        // to No.
        try{var file=readFile(dialog.FileName,codePage=>MessageBox.Show(this,$"文件无法按 UTF-8 读取。是否改用本机 ANSI（{codePage}）读取？",
            "读取 PAT",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes);
            // A file with one pattern selects it at once; with several, the name is left empty and
            // the message asks for a choice; with none, the name is empty and the message is
            // cleared.
            SetFile(file,file.Patterns.Count==1?file.Patterns[0].Name:string.Empty);_message.Text=file.Patterns.Count>1?"请选择这个 PAT 文件中的图案。":string.Empty;}
        catch(OperationCanceledException){_message.Text="已取消读取，保留之前的图案设置。";}
        catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or FormatException or NotSupportedException)
        {_message.Text="无法读取 PAT："+ex.Message;}
    }
    /// <summary>
    /// Replaces the file combo's provider with a fixed snapshot of the file's patterns, each
    /// converted to a Custom item with its line definitions, then selects the given name, refreshes
    /// the list and enables the combo.
    /// </summary>
    private void SetFile(HatchPatFile file,string pattern)
    {
        _file=file;_filePath.Text=file.Path;_filePath.ToolTip=file.Path;
        _filePattern.SnapshotProvider=new PatternSnapshot(file.Patterns.Select(item=>new CadHatchPatternItem(item.Name,item.Description,
            CadHatchPatternType.Custom,item.Lines.Select(line=>new CadHatchLineDefinition(line.AngleDegrees,line.BaseX,line.BaseY,
                line.DeltaX,line.DeltaY,line.Dashes)),false)).ToArray());
        _filePattern.SelectedPatternName=pattern;_filePattern.RefreshPatterns();_filePattern.IsEnabled=true;
    }
    private void Accept(HatchCreateWindowAction action)
    {
        // position is true for the pick-origin button and false for preview.
        var position=action==HatchCreateWindowAction.PickOrigin;
        // Picking an origin commits only scale and angle. A half-typed origin must not block the
        // pick, because it travels in OriginDraft instead.
        bool valid=position?_scale.CommitInput()&&_angle.CommitInput():InputCommitScope.TryCommit(_fields);
        if(!valid){_message.Text=position?"请检查比例与 OCS 角度。":"请检查比例、OCS 角度与原点。";return;}
        // The type pattern also rejects an empty value, and a scale of zero or below is refused.
        if(_scale.Value is not double scale||scale<=0){_message.Text="图案比例必须大于零。";_scale.Focus();return;}
        // The PAT source needs a loaded file before a pattern name can be read from it.
        bool file=_source.SelectedIndex==2;if(file&&_file is null){_message.Text="请先选择 PAT 文件。";return;}
        // A file pattern must be picked from the list. Installed patterns come from the trimmed
        // text box, so names not in the list are accepted.
        var name=file?(_filePattern.SelectedItem as CadHatchPatternItem)?.Name:_patternName.Text.Trim();
        if(string.IsNullOrWhiteSpace(name)){_message.Text="请为所选来源指定图案。";return;}
        // When the current layer is not used, the combo must hold a layer that exists and is not
        // marked missing.
        var layer=_layer.SelectedItem as CadLayerItem;if(_currentLayer.IsChecked!=true&&(layer is null||layer.IsMissing)){_message.Text="请选择当前图纸中已有的目标图层。";_layer.Focus();return;}
        if(_angle.Value is not double angle){_message.Text="请输入有效的 OCS 角度。";_angle.Focus();return;}
        // Picking keeps the initial origin and stores the raw values and uncommitted text in the
        // draft; preview requires both values and replaces the origin.
        var origin=_initial.Origin;if(position)OriginDraft=new(_originX.Value,_originY.Value,_originX.HasUncommittedText?_originX.Text:null,
            _originY.HasUncommittedText?_originY.Text:null);else
        {if(_originX.Value is not double x||_originY.Value is not double y){_message.Text="请输入有效的 OCS 原点。";return;}origin=new(x,y);}
        // CustomPattern is true for both installed custom patterns (index 1) and PAT files (index
        // 2). PatternFile is kept only for index 2, so switching away drops a loaded file.
        HatchCreateOptions options=_initial with{PatternName=name!,CustomPattern=_source.SelectedIndex>0,PatternFile=file?_file:null,Scale=scale,
            AngleRadians=angle,Origin=origin,LayerName=_currentLayer.IsChecked==true?null:layer!.Name,IslandStyle=_islands.SelectedIndex==1?
            HatchIslandStyle.Outer:_islands.SelectedIndex==2?HatchIslandStyle.Ignore:HatchIslandStyle.Normal,
            Associative=_associative.IsChecked==true,RetainGeneratedBoundaries=_pointSource&&_retain.IsChecked==true};
        // Options and Action change only after every check passes, and then the window closes.
        Options=options;Action=action;Close();
    }
    /// <summary>
    /// Wraps a fixed list as a pattern provider and returns the same list on every call.
    /// </summary>
    private sealed record PatternSnapshot(IReadOnlyList<CadHatchPatternItem> Items):ICadHatchPatternProvider
    {public IReadOnlyList<CadHatchPatternItem> GetHatchPatterns()=>Items;}
}
