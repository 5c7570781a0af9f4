/*
 * Opens an .xlsx stream for cell reading in two passes, and both passes need the same seekable
 * stream. First it scans the package XML directly and keeps each formula cell's raw element,
 * grouped by sheet name. Then it rewinds and opens the workbook through the Syncfusion engine.
 * ReadText takes a formula cell's result from that saved XML and refuses missing or error results.
 * Every other cell goes to WorkbookCellValues. Dispose closes the workbook and then the engine,
 * which this reader owns from Open onward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SoldaTor.PublicLibrary.Contracts;
using Syncfusion.XlsIO;

namespace SoldaTor.PublicLibrary.Excel;

public sealed class WorkbookReader : IDisposable
{
    private readonly ExcelEngine _engine;
    /// <summary>
    /// Keyed first by sheet name, then by cell reference without '$' (for example "B3"), both
    /// compared ordinally. Each value is the raw &lt;c&gt; element that contains an &lt;f&gt;
    /// child.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, XElement>> _formulas;

    private WorkbookReader(
        ExcelEngine engine,
        IWorkbook workbook,
        Dictionary<string, Dictionary<string, XElement>> formulas)
    {
        _engine = engine;
        Workbook = workbook;
        _formulas = formulas;
    }

    public IWorkbook Workbook { get; }

    public static WorkbookReader Open(Stream input)
    {
        // The stream is read once as a zip and then again by the engine, so it must support
        // rewinding.
        if (!input.CanSeek)
        {
            throw new ArgumentException("工作簿输入流必须可定位。", nameof(input));
        }

        // The limit is 64 × 1024 × 1024 = 67,108,864 bytes.
        if (input.Length > 64 * 1024 * 1024)
        {
            throw new ResourceContractException("导入 Excel 超过 64 MiB。");
        }

        var formulas = ReadFormulaCells(input);
        // The zip scan leaves the position elsewhere, so it is reset before the engine reads from
        // the start.
        input.Position = 0;
        var engine = ExcelRuntime.CreateEngine();

        try
        {
            var workbook = engine.Excel.Workbooks.Open(input, ExcelOpenType.Automatic);
            return new WorkbookReader(engine, workbook, formulas);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // No reader takes ownership of the engine on a failed open, so both catch paths
            // dispose it before throwing.
            engine.Dispose();
            throw new ResourceContractException(
                "Excel 包含无法读取的单元格值：" + exception.Message,
                exception);
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    public string ReadText(IRange cell)
    {
        // AddressLocal such as "$B$3" becomes "B3" so it matches the XML "r" attribute.
        if (_formulas.TryGetValue(cell.Worksheet.Name, out var cells) &&
            cells.TryGetValue(cell.AddressLocal.Replace("$", string.Empty), out var formulaCell))
        {
            var ns = formulaCell.Name.Namespace;
            var value = formulaCell.Element(ns + "v");
            var cellType = (string?)formulaCell.Attribute("t");
            // Type "e" marks a cached formula error.
            if (cellType == "e")
            {
                throw new ResourceContractException("单元格包含公式错误。");
            }

            // A missing <v>, or an empty one on a non-string type, means no result was cached. An
            // empty string result is still valid for type "str".
            if (value is null || (value.Value.Length == 0 && cellType != "str"))
            {
                throw new ResourceContractException("公式尚无计算结果，请在 Excel 中计算并保存后导入。");
            }

            if (cellType == "str")
            {
                return value.Value;
            }

            // The pattern reads as value is ("1" or "0"), so only those two values map to
            // "true"/"false".
            if (cellType == "b" && value.Value is "1" or "0")
            {
                return value.Value == "1" ? "true" : "false";
            }

            // An absent type or "n" is parsed with invariant culture. For example, "3.50" becomes
            // "3.5", while NaN and infinities are rejected. Any other type falls through to the
            // throw.
            if ((cellType is null or "n") &&
                double.TryParse(
                    value.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var number) &&
                !double.IsNaN(number) &&
                !double.IsInfinity(number))
            {
                return number.ToString("R", CultureInfo.InvariantCulture);
            }

            throw new ResourceContractException("单元格包含无效的公式结果。");
        }

        // The engine sees a formula that the XML scan did not record, so no cached value is
        // available.
        if (cell.HasFormula)
        {
            throw new ResourceContractException("公式尚无计算结果，请在 Excel 中计算并保存后导入。");
        }

        return WorkbookCellValues.ReadText(cell);
    }

    private static Dictionary<string, Dictionary<string, XElement>> ReadFormulaCells(Stream input)
    {
        input.Position = 0;
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace relationshipNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace packageNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        // Maps each workbook relationship Id to its Relationship element so sheets can find their
        // parts.
        var relationships = LoadXml(zip, "xl/_rels/workbook.xml.rels")
            .Root!
            .Elements(packageNs + "Relationship")
            .ToDictionary(element => (string)element.Attribute("Id")!, StringComparer.Ordinal);
        var formulas = new Dictionary<string, Dictionary<string, XElement>>(StringComparer.Ordinal);
        foreach (var sheetElement in LoadXml(zip, "xl/workbook.xml").Root!.Element(ns + "sheets")!.Elements(ns + "sheet"))
        {
            var relationship = relationships[(string)sheetElement.Attribute(relationshipNs + "id")!];
            if ((string?)relationship.Attribute("TargetMode") == "External")
            {
                throw new ResourceContractException("不支持外部工作表。");
            }

            var target = (string)relationship.Attribute("Target")!;
            // The Target is resolved against xl/workbook.xml. For example, "worksheets/sheet1.xml"
            // becomes "/xl/worksheets/sheet1.xml" and then "xl/worksheets/sheet1.xml" once the
            // slash is trimmed.
            var path = new Uri(new Uri("https://xlsx/xl/workbook.xml"), target).AbsolutePath.TrimStart('/');
            var cells = new Dictionary<string, XElement>(StringComparer.Ordinal);
            using (var stream = RequireEntry(zip, path).Open())
            {
                // With DTDs prohibited, a sheet containing a DTD makes the reader throw.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                };
                using var reader = XmlReader.Create(stream, settings);
                // Streaming the sheet keeps memory small, because only <c> elements are loaded one
                // at a time, through ReadSubtree.
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element ||
                        reader.LocalName != "c" ||
                        reader.NamespaceURI != ns.NamespaceName)
                    {
                        continue;
                    }

                    using var subtree = reader.ReadSubtree();
                    var element = XElement.Load(subtree);
                    if (element.Element(ns + "f") is not null)
                    {
                        // A reference that repeats within one sheet makes Add throw. This happens
                        // before Open's try block, so the exception is not wrapped.
                        cells.Add((string)element.Attribute("r")!, element);
                    }
                }
            }
            // Uses the sheet name as the key, to match IRange.Worksheet.Name in ReadText.
            formulas.Add((string)sheetElement.Attribute("name")!, cells);
        }

        return formulas;
    }

    private static ZipArchiveEntry RequireEntry(ZipArchive zip, string path) =>
        zip.GetEntry(path) ?? throw new ResourceContractException("Excel 缺少工作簿内容：" + path);

    private static XDocument LoadXml(ZipArchive zip, string path)
    {
        using var stream = RequireEntry(zip, path).Open();
        return XDocument.Load(stream);
    }

    public void Dispose()
    {
        try
        {
            // Closing happens in try so the engine is still disposed if Close throws.
            Workbook.Close();
        }
        finally
        {
            _engine.Dispose();
        }
    }
}
