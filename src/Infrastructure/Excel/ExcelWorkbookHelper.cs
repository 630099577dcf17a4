using ClosedXML.Excel;

namespace Jiaowu.Api.Infrastructure.Excel;

public static class ExcelWorkbookHelper
{
    /// <summary>
    /// An .xlsx with a sheet of the given name (a bold header row, then one row a line) and a
    /// "填写说明" sheet holding one note a row.
    /// </summary>
    public static byte[] Create(string sheetName, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<object?>> rows, IReadOnlyList<string> notes)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet(sheetName);
        for (var column = 0; column < headers.Count; column++)
            sheet.Cell(1, column + 1).Value = headers[column];
        sheet.Row(1).Style.Font.Bold = true;
        for (var row = 0; row < rows.Count; row++)
            for (var column = 0; column < rows[row].Count; column++)
                sheet.Cell(row + 2, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
        var notesSheet = workbook.AddWorksheet("填写说明");
        for (var row = 0; row < notes.Count; row++)
            notesSheet.Cell(row + 1, 1).Value = notes[row];
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
