using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class WorkbookTests : LibraryFolder
{
    private (string Root, string Workbook, EdgeResource Edge) Exported()
    {
        var root = Folder("Local");
        var edge = Edge("E-001");
        Store.Save("local", root, [new ResourceSaveRequest(edge), new ResourceSaveRequest(Node("N-001", edge))]);
        var path = Path.Combine(Scratch, "export.xlsx");
        new ResourceWorkbook(Store).Export("local", Store.Read("local", root).Resources, path);
        return (root, path, edge);
    }

    /// <summary>Edits the saved workbook the way a user would in Excel.</summary>
    private static void Edit(string path, Action<IWorkbook> change)
    {
        XSSFWorkbook book;
        using (var input = File.OpenRead(path)) book = new XSSFWorkbook(input);
        change(book);
        using var output = new FileStream(path, FileMode.Create);
        book.Write(output);
    }

    private static ICell Find(ISheet sheet, string text) =>
        sheet.Cast<IRow>().SelectMany(row => row.Cells).First(cell => cell.CellType == CellType.String && cell.StringCellValue == text);

    [Fact]
    public void EditedWorkbookIsPreviewedAndApplied()
    {
        var (root, path, edge) = Exported();
        Edit(path, book =>
        {
            var sheet = book.GetSheet("收边");
            var name = Find(sheet, "收边E-001");
            name.SetCellValue("表格里改的名称");
            var thickness = sheet.GetRow(0).Cells.First(c => c.StringCellValue == "厚度（mm）").ColumnIndex;
            sheet.GetRow(name.RowIndex).GetCell(thickness).SetCellValue(1.25);
        });

        var workbook = new ResourceWorkbook(Store);
        var preview = workbook.Preview("local", root, path);
        Assert.Empty(preview.Errors);
        var item = Assert.Single(preview.Items);
        Assert.Equal(new[] { "/data/thicknessMm", "/name" }, item.Changes.Select(c => c.Path));
        Assert.True(preview.CanApply);

        workbook.Apply(preview);
        var saved = Assert.IsType<EdgeResource>(Store.Read("local", root).Resources.Single(r => r.Key.Id == edge.Id).Resource);
        Assert.Equal("表格里改的名称", saved.Name);
        Assert.Equal(1.25, saved.Data.ThicknessMm);
        Assert.Equal(new[] { "10", "20" }, saved.Data.Lengths);
    }

    [Fact]
    public void UnchangedWorkbookGivesNothingToSave()
    {
        var (root, path, _) = Exported();
        var preview = new ResourceWorkbook(Store).Preview("local", root, path);
        Assert.Empty(preview.Errors);
        Assert.Empty(preview.Items);
    }

    [Fact]
    public void WorkbookWithABadHeaderIsReportedAndNotApplied()
    {
        var (root, path, _) = Exported();
        var before = Store.Read("local", root).Resources.Select(r => r.Fingerprint).ToList();
        Edit(path, book =>
        {
            var sheet = book.GetSheet("收边");
            Find(sheet, "收边E-001").SetCellValue("改了但不该保存");
            Find(sheet, "资源ID").SetCellValue("编号");
        });

        var error = Assert.Throws<ResourceContractException>(() => new ResourceWorkbook(Store).Preview("local", root, path));
        Assert.Contains("资源ID", error.Message);
        Assert.Equal(before, Store.Read("local", root).Resources.Select(r => r.Fingerprint).ToList());
    }

    [Fact]
    public void FieldEditedInTheLibraryAndTheWorkbookIsAConflictToDecide()
    {
        var (root, path, edge) = Exported();
        var record = Store.Read("local", root).Resources.Single(r => r.Key.Id == edge.Id);
        var local = ResourceJson.Clone(record.Resource);
        local.Name = "本机改名";
        Store.Save("local", root, [new ResourceSaveRequest(local, record.Fingerprint)]);
        Edit(path, book => Find(book.GetSheet("收边"), "收边E-001").SetCellValue("表格改名"));

        var workbook = new ResourceWorkbook(Store);
        var preview = workbook.Preview("local", root, path);
        var conflict = Assert.Single(Assert.Single(preview.Items).Conflicts);
        Assert.False(preview.CanApply);
        Assert.Throws<ResourceContractException>(() => workbook.Apply(preview));

        conflict.TakeIncoming = true;
        workbook.Apply(preview);
        Assert.Equal("表格改名", Store.Read("local", root).Resources.Single(r => r.Key.Id == edge.Id).Resource.Name);
    }
}
