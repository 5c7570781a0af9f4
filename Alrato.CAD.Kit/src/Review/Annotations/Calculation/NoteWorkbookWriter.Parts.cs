using System.Globalization;
using Alrato.CAD.Kit.Review.Annotations.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static partial class NoteWorkbookWriter
{
    private const string AttachmentSheetName = "批注图片";

    /// <summary>
    /// The built-in template: a title row and one data row holding the placeholders, the way a
    /// user template is laid out.
    /// </summary>
    static void Initialize(SpreadsheetDocument doc)
    {
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());
        var part = wb.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        part.Worksheet = new Worksheet(new Columns(
            new Column { Min = 1, Max = 2, Width = 10, CustomWidth = true },
            new Column { Min = 3, Max = 3, Width = 50, CustomWidth = true },
            new Column { Min = 4, Max = 4, Width = 58, CustomWidth = true },
            new Column { Min = 5, Max = 6, Width = 14, CustomWidth = true }), data);
        string[] titles = ["序号", "类型", "内容", "截图", "空间", "标识"];
        string[] placeholders = ["<序号>", "<类型>", "<内容>", "<截图>", "<空间>", "<标识>"];
        data.Append(TextRow(1, titles), TextRow(2, placeholders));
        wb.Workbook.Sheets!.Append(new Sheet { Id = wb.GetIdOfPart(part), SheetId = 1U, Name = "审图批注" });
        part.Worksheet.Save();
        wb.Workbook.Save();
    }

    /// <summary>
    /// Anchors one picture at a cell (zero-based column, one-based row), scaled to fit the
    /// screenshot box without changing its proportions.
    /// </summary>
    static void AddPicture(DrawingsPart drawingsPart, byte[] bytes, string media, int column, uint row, uint id)
    {
        var (width, height) = ImageSize(bytes, media);
        var scale = Math.Min(ScreenshotWidth / width, ScreenshotHeight / height);
        long cx = (long)Math.Round(width * scale) * EmusPerPixel, cy = (long)Math.Round(height * scale) * EmusPerPixel;
        var image = drawingsPart.AddImagePart(media);
        using (var stream = new MemoryStream(bytes)) image.FeedData(stream);
        var relationship = drawingsPart.GetIdOfPart(image);
        var name = "Picture " + id.ToString(CultureInfo.InvariantCulture);
        var anchor = new DW.OneCellAnchor(
            new DW.FromMarker(
                new DW.ColumnId(column.ToString(CultureInfo.InvariantCulture)), new DW.ColumnOffset("0"),
                new DW.RowId((row - 1U).ToString(CultureInfo.InvariantCulture)), new DW.RowOffset("0")),
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.Picture(
                new DW.NonVisualPictureProperties(
                    new DW.NonVisualDrawingProperties { Id = id, Name = name },
                    new DW.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true })),
                new DW.BlipFill(new A.Blip { Embed = relationship }, new A.Stretch(new A.FillRectangle())),
                new DW.ShapeProperties(
                    new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })),
            new DW.ClientData());
        (drawingsPart.WorksheetDrawing ?? throw new InvalidDataException("图片区域不存在。")).Append(anchor);
    }

    /// <summary>
    /// Image attachments go to their own sheet, one row each: note number, handle, name,
    /// description and the picture. Notes without attachments add nothing; with none at all the
    /// sheet is not created.
    /// </summary>
    static void AddAttachments(WorkbookPart wb, IReadOnlyList<NoteReportRow> rows, CancellationToken token)
    {
        var items = rows.SelectMany(row => (row.Attachments ?? []).Select(attachment => (Row: row, Attachment: attachment))).ToArray();
        if (items.Length == 0) return;
        var workbook = wb.Workbook ?? throw new InvalidDataException("工作簿不完整。");
        var sheets = workbook.Sheets ?? workbook.AppendChild(new Sheets());
        if (sheets.Elements<Sheet>().Any(sheet => sheet.Name?.Value == AttachmentSheetName))
            throw new NotSupportedException("模板已含名为“" + AttachmentSheetName + "”的工作表，请改名后导出。");
        var part = wb.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        part.Worksheet = new Worksheet(data);
        data.Append(TextRow(1, ["序号", "标识", "名称", "说明", "图片"]));
        var drawingsPart = GetDrawing(part);
        uint id = 1U;
        for (var i = 0; i < items.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var (row, attachment) = items[i];
            var index = (uint)i + 2U;
            var line = TextRow(index, [row.Number.ToString(CultureInfo.InvariantCulture), row.Handle, attachment.Name, attachment.Description, ""]);
            line.Height = 190;
            line.CustomHeight = true;
            data.Append(line);
            AddPicture(drawingsPart, attachment.Bytes, attachment.MediaType, 4, index, id++);
        }
        drawingsPart.WorksheetDrawing!.Save();
        part.Worksheet.Save();
        var sheetId = sheets.Elements<Sheet>().Select(sheet => sheet.SheetId?.Value ?? 0U).DefaultIfEmpty(0U).Max() + 1U;
        sheets.Append(new Sheet { Id = wb.GetIdOfPart(part), SheetId = sheetId, Name = AttachmentSheetName });
    }

    private static Row TextRow(uint index, string[] values)
    {
        var row = new Row { RowIndex = index };
        for (var column = 0; column < values.Length; column++) SetCell(row, column, values[column]);
        return row;
    }
}
