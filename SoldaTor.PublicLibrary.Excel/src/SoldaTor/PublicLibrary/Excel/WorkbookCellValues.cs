/*
 * Turns a single non-formula cell into invariant text: numbers and dates in round-trip form,
 * booleans as "true"/"false", strings as-is, and blanks or null as empty.
 */
using System.Globalization;
using SoldaTor.PublicLibrary.Contracts;
using Syncfusion.XlsIO;

namespace SoldaTor.PublicLibrary.Excel;

internal static class WorkbookCellValues
{
    public static string ReadText(IRange cell)
    {
        if (cell is null)
        {
            return string.Empty;
        }

        // Date cells take the numeric path, so they come out as their Number value rather than as
        // formatted dates.
        if (cell.HasNumber || cell.HasDateTime)
        {
            return cell.Number.ToString("R", CultureInfo.InvariantCulture);
        }

        if (cell.HasBoolean)
        {
            return cell.Boolean ? "true" : "false";
        }

        if (cell.HasString)
        {
            return cell.Text ?? string.Empty;
        }

        if (cell.IsBlank)
        {
            return string.Empty;
        }

        // Any other cell kind throws a contract exception.
        throw new ResourceContractException("单元格包含无效值。");
    }
}
