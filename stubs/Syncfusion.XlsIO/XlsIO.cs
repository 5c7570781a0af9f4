// Stand-in for Syncfusion.XlsIO (not served): only the members 033 calls. Workbooks are real
// .xlsx files read and written by NPOI; rows and columns are 1-based as in the callers.
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Xlsx }

    public enum ExcelOpenType { Automatic }

    public enum WorksheetVisibility { Visible, Hidden, StrongHidden }

    public sealed class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new Implementation.ApplicationImpl();

        public void Dispose()
        {
        }
    }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }
        bool UseSystemSeparators { get; set; }
        string DecimalSeparator { get; set; }
        string ThousandsSeparator { get; set; }
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Create(string[] names);
        IWorkbook Open(Stream stream, ExcelOpenType openType);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        void SaveAs(Stream stream);
        void Close();
    }

    public interface IWorksheets : IEnumerable<IWorksheet>
    {
        IWorksheet this[string name] { get; }
    }

    public interface ITabSheet
    {
        string Name { get; }
        WorksheetVisibility Visibility { get; set; }
        void Activate();
    }

    public interface IWorksheet : ITabSheet
    {
        IRangeAccessor Range { get; }
        IRange UsedRange { get; }
        void ShowColumn(int column, bool visible);
        void SetColumnWidth(int column, double width);
    }

    /// <summary>Gives sheet.Range[row, column].</summary>
    public interface IRangeAccessor
    {
        IRange this[int row, int column] { get; }
    }

    public interface IRange
    {
        string Text { get; set; }
        double Number { get; set; }
        bool Boolean { get; }
        bool HasNumber { get; }
        bool HasDateTime { get; }
        bool HasBoolean { get; }
        bool HasString { get; }
        bool HasFormula { get; }
        bool IsBlank { get; }
        IWorksheet Worksheet { get; }
        string AddressLocal { get; }
        int LastRow { get; }
        int LastColumn { get; }
        void FreezePanes();
    }
}

namespace Syncfusion.XlsIO.Implementation
{
    internal sealed class ApplicationImpl : IApplication, IWorkbooks
    {
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;
        public bool UseSystemSeparators { get; set; } = true;
        public string DecimalSeparator { get; set; } = ".";
        public string ThousandsSeparator { get; set; } = ",";
        public IWorkbooks Workbooks => this;

        public IWorkbook Create(string[] names)
        {
            var workbook = new XSSFWorkbook();
            foreach (var name in names) workbook.CreateSheet(name);
            return new WorkbookImpl(workbook);
        }

        public IWorkbook Open(Stream stream, ExcelOpenType openType) => new WorkbookImpl(new XSSFWorkbook(stream));
    }

    internal sealed class WorkbookImpl : IWorkbook, IWorksheets
    {
        internal readonly XSSFWorkbook Book;

        public WorkbookImpl(XSSFWorkbook book) => Book = book;

        public IWorksheets Worksheets => this;

        public IWorksheet this[string name] =>
            Book.GetSheet(name) is { } sheet ? new WorksheetImpl(this, sheet) : throw new ArgumentException("工作表不存在：" + name);

        public IEnumerator<IWorksheet> GetEnumerator()
        {
            for (int index = 0; index < Book.NumberOfSheets; index++)
                yield return new WorksheetImpl(this, Book.GetSheetAt(index));
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void SaveAs(Stream stream) => Book.Write(stream, true);

        public void Close() => Book.Close();
    }

    internal sealed class WorksheetImpl : IWorksheet, IRangeAccessor
    {
        private readonly WorkbookImpl _workbook;
        internal readonly ISheet Sheet;

        public WorksheetImpl(WorkbookImpl workbook, ISheet sheet)
        {
            _workbook = workbook;
            Sheet = sheet;
        }

        public string Name => Sheet.SheetName;
        public IRangeAccessor Range => this;
        public IRange this[int row, int column] => new RangeImpl(this, row - 1, column - 1);
        public IRange UsedRange => new UsedRangeImpl(this);

        public WorksheetVisibility Visibility
        {
            get => _workbook.Book.IsSheetVeryHidden(Index) ? WorksheetVisibility.StrongHidden
                : _workbook.Book.IsSheetHidden(Index) ? WorksheetVisibility.Hidden : WorksheetVisibility.Visible;
            set => _workbook.Book.SetSheetHidden(Index, value switch
            {
                WorksheetVisibility.Hidden => SheetState.Hidden,
                WorksheetVisibility.StrongHidden => SheetState.VeryHidden,
                _ => SheetState.Visible,
            });
        }

        private int Index => _workbook.Book.GetSheetIndex(Sheet);

        public void Activate()
        {
            _workbook.Book.SetActiveSheet(Index);
            _workbook.Book.FirstVisibleTab = Index;
        }

        public void ShowColumn(int column, bool visible) => Sheet.SetColumnHidden(column - 1, !visible);

        public void SetColumnWidth(int column, double width) => Sheet.SetColumnWidth(column - 1, (int)Math.Round(width * 256));
    }

    /// <summary>Row and column of the last used cell, 1-based; 0 on an empty sheet.</summary>
    internal sealed class UsedRangeImpl : IRange
    {
        private readonly WorksheetImpl _sheet;

        public UsedRangeImpl(WorksheetImpl sheet) => _sheet = sheet;

        public int LastRow => _sheet.Sheet.PhysicalNumberOfRows == 0 ? 0 : _sheet.Sheet.LastRowNum + 1;

        public int LastColumn
        {
            get
            {
                int last = 0;
                foreach (IRow row in _sheet.Sheet) last = Math.Max(last, row.LastCellNum);
                return last;
            }
        }

        public IWorksheet Worksheet => _sheet;
        public string AddressLocal => LastRow == 0 ? "A1" : "A1:" + new CellReference(LastRow - 1, Math.Max(LastColumn - 1, 0)).FormatAsString();
        public string Text { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public double Number { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool Boolean => throw new NotSupportedException();
        public bool HasNumber => false;
        public bool HasDateTime => false;
        public bool HasBoolean => false;
        public bool HasString => false;
        public bool HasFormula => false;
        public bool IsBlank => LastRow == 0;
        public void FreezePanes() => throw new NotSupportedException();
    }

    internal sealed class RangeImpl : IRange
    {
        private readonly WorksheetImpl _sheet;
        private readonly int _row;
        private readonly int _column;

        public RangeImpl(WorksheetImpl sheet, int row, int column)
        {
            if (row < 0 || column < 0) throw new ArgumentOutOfRangeException(nameof(row), "单元格行列从 1 开始。");
            _sheet = sheet;
            _row = row;
            _column = column;
        }

        private ICell? Existing => _sheet.Sheet.GetRow(_row)?.GetCell(_column);

        private ICell Writable
        {
            get
            {
                var row = _sheet.Sheet.GetRow(_row) ?? _sheet.Sheet.CreateRow(_row);
                return row.GetCell(_column) ?? row.CreateCell(_column);
            }
        }

        /// <summary>The type of the stored value; for a formula, the type of its cached result.</summary>
        private CellType ValueType
        {
            get
            {
                var cell = Existing;
                if (cell is null) return CellType.Blank;
                return cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            }
        }

        public string Text
        {
            get
            {
                var cell = Existing;
                return ValueType switch
                {
                    CellType.String => cell!.StringCellValue ?? string.Empty,
                    CellType.Numeric => cell!.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                    CellType.Boolean => cell!.BooleanCellValue ? "TRUE" : "FALSE",
                    _ => string.Empty,
                };
            }
            set => Writable.SetCellValue(value);
        }

        public double Number
        {
            get => ValueType == CellType.Numeric ? Existing!.NumericCellValue : double.NaN;
            set => Writable.SetCellValue(value);
        }

        public bool Boolean => ValueType == CellType.Boolean && Existing!.BooleanCellValue;
        public bool HasNumber => ValueType == CellType.Numeric && !DateUtil.IsCellDateFormatted(Existing);
        public bool HasDateTime => ValueType == CellType.Numeric && DateUtil.IsCellDateFormatted(Existing);
        public bool HasBoolean => ValueType == CellType.Boolean;
        public bool HasString => ValueType == CellType.String;
        public bool HasFormula => Existing?.CellType == CellType.Formula;
        public bool IsBlank => ValueType == CellType.Blank;
        public IWorksheet Worksheet => _sheet;
        public string AddressLocal => new CellReference(_row, _column).FormatAsString();
        public int LastRow => _row + 1;
        public int LastColumn => _column + 1;

        /// <summary>Freezes the rows above and the columns left of this cell.</summary>
        public void FreezePanes() => _sheet.Sheet.CreateFreezePane(_column, _row);
    }
}
