using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

namespace SoldaTor.PublicLibrary.Wpf.Tests;

/// <summary>The editor's view model over a local library, its dialogs answered by the test.</summary>
public sealed class ResourceManagerViewModelTests : IDisposable
{
    private readonly string _scratch = Path.Combine(Path.GetTempPath(), "soldator-editor-" + Guid.NewGuid().ToString("N"));
    private readonly string _root;
    private readonly Dialogs _dialogs = new();

    public ResourceManagerViewModelTests()
    {
        _root = Path.Combine(_scratch, "Local");
        Directory.CreateDirectory(_root);
        _dialogs.Workbook = Path.Combine(_scratch, "公共库属性.xlsx");
    }

    [Fact]
    public async Task AddEditSaveCopyDeleteAndExcelRoundTrip()
    {
        using var editor = await OpenAsync();

        await editor.AddPanelCommand.ExecuteAsync(null);
        Field(editor, "/name").Text = "压型板 YX35";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("压型板 YX35", Assert.Single(Saved()).Name);

        await editor.CopyCommand.ExecuteAsync(null);
        Field(editor, "/name").Text = "压型板 YX35 副本";
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal(2, editor.Items.Count);

        editor.SelectedItem = editor.Items.Single(item => item.Name == "压型板 YX35 副本");
        await editor.DeleteCommand.ExecuteAsync(null);
        Assert.Equal("压型板 YX35", Assert.Single(Saved()).Name);

        await editor.ExportCommand.ExecuteAsync(null);
        await editor.ExportCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, editor.ErrorMessage);
        EditWorkbook("压型板 YX35", "表格改名");
        await editor.ImportCommand.ExecuteAsync(null);
        Assert.True(editor.CanApplyImport);
        await editor.ApplyImportCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, editor.ErrorMessage);
        Assert.Equal("表格改名", Assert.Single(Saved()).Name);
        Assert.False(editor.HasImportPreview);
    }

    [Fact]
    public async Task ASchemaOneLibraryIsUpgradedWhenOpenedAndTheOldCopyKept()
    {
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_root, "PanelLibrary", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "resource.json"),
            "{\"format\":\"" + ResourceJson.FormatName + "\",\"schemaVersion\":1,\"id\":\"" + id + "\",\"kind\":\"panel\",\"name\":\"旧板材\",\"revision\":\"\",\"notes\":\"\",\"data\":{\"panelKind\":\"profiled\",\"installationPosition\":\"wall\"},\"extensions\":{}}");

        using var editor = await OpenAsync();

        Assert.Equal(SourceFormatState.Current, SourceFormatInspector.Inspect(_root).State);
        Assert.Equal("旧板材", Assert.Single(editor.Items).Name);
        var kept = Assert.Single(Directory.GetDirectories(_scratch, "Local.schema1-*"));
        Assert.Equal(SourceFormatState.NeedsMigration, SourceFormatInspector.Inspect(kept).State);
    }

    private async Task<ResourceManagerViewModel> OpenAsync()
    {
        var editor = new ResourceManagerViewModel(new ResourceEditorSource("local", "本地库", _root, false), _dialogs);
        Assert.True(editor.TryAcquireEditor(), editor.ErrorMessage);
        Assert.True(await editor.ReloadAsync(), editor.ErrorMessage);
        return editor;
    }

    private static ResourceEditorField Field(ResourceManagerViewModel editor, string path) =>
        editor.FieldGroups.SelectMany(group => group.Fields).Single(field => field.Definition.Path == path);

    private List<LibraryResource> Saved() => new ResourceStore().Read("local", _root).Resources.Select(r => r.Resource).ToList();

    /// <summary>Changes a cell of the saved workbook the way a user would in Excel.</summary>
    private void EditWorkbook(string from, string to)
    {
        XSSFWorkbook book;
        using (var input = File.OpenRead(_dialogs.Workbook)) book = new XSSFWorkbook(input);
        book.GetSheet("板材").Cast<IRow>().SelectMany(row => row.Cells)
            .First(cell => cell.CellType == CellType.String && cell.StringCellValue == from).SetCellValue(to);
        using var output = new FileStream(_dialogs.Workbook, FileMode.Create);
        book.Write(output);
    }

    public void Dispose()
    {
        if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true);
    }

    private sealed class Dialogs : IResourceEditorDialogs
    {
        public string Workbook { get; set; } = string.Empty;
        public ResourceLeaveChoice ConfirmLeave() => ResourceLeaveChoice.Save;
        public bool ConfirmDiscardImport() => true;
        public bool ConfirmDelete(string description) => true;
        public string? ChooseAsset(string host) => null;
        public string? ChooseWorkbook(bool export, string suggestedName) => Workbook;
    }
}
