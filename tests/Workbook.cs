/*
 * Builds and reads workbooks for tests, working only on byte arrays. Fill copies a sample workbook
 * into memory and appends inline-text rows to its first worksheet. Header reads that worksheet's
 * first row back through the shared string table.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace brivotix.Tests
{
    static class Workbook
    {
        // The sample workbook with rows added under its header, as a user fills it in.
        public static byte[] Fill(byte[] sample, params string[][] rows)
        {
            // The sample is copied into a growable stream, so the package can be edited without
            // changing the caller's array.
            var stream = new MemoryStream();
            stream.Write(sample, 0, sample.Length);
            using (var document = SpreadsheetDocument.Open(stream, true))
            {
                var sheet = document.WorkbookPart.WorksheetParts.First().Worksheet;
                var data = sheet.GetFirstChild<SheetData>();
                // Data rows begin at row 2, under the header in row 1, and r advances once per
                // appended row.
                uint r = 2;
                foreach (var values in rows)
                {
                    // Each column letter is 'A' plus the value's index, so three values fill
                    // columns A, B and C.
                    data.Append(new Row(values.Select((v, c) => new Cell
                    {
                        CellReference = (char)('A' + c) + r.ToString(),
                        DataType = CellValues.InlineString,
                        InlineString = new InlineString(new Text(v))
                    })) { RowIndex = r++ });
                }
                sheet.Save();
            }
            // The bytes are taken after the document is disposed, so the edited package has been
            // written back to the stream.
            return stream.ToArray();
        }

        public static string[] Header(byte[] workbook)
        {
            using (var document = SpreadsheetDocument.Open(new MemoryStream(workbook), false))
            {
                var strings = document.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToList();
                var row = document.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Row>().First();
                // Header cells hold indexes into the shared string table. For example, a cell
                // value of "0" yields the first shared string.
                return row.Elements<Cell>().Select(c => strings[int.Parse(c.CellValue.Text)]).ToArray();
            }
        }
    }
}
