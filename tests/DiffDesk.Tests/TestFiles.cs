/*
 * Builds small docx, xlsx, pdf or plain-text test files in one temporary folder for the whole run,
 * and points the app's data folder inside it. The static constructor runs on first use of the
 * class, so the variable is set and the folders exist before Make writes anything. Make picks a
 * writer by extension and returns the full path.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiffDesk.Tests;

/// <summary>Small documents of each format, made for the tests in a folder of their own (also DIFFDESK_DATA).</summary>
internal static class TestFiles
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("diffdesk-tests").FullName;

    static TestFiles()
    {
        // The variable is process-wide and must be set before EnsureAll, so the data folders are
        // created under the temporary folder.
        Environment.SetEnvironmentVariable("DIFFDESK_DATA", Path.Combine(Dir, "data"));
        Core.Config.Paths.EnsureAll();
    }

    /// <summary>Writes <paramref name="lines"/> as a file of the format that <paramref name="ext"/> names; for a PDF,
    /// each "|" starts a new page.</summary>
    public static string Make(string name, string ext, params string[] lines)
    {
        var path = Path.Combine(Dir, name + "." + ext);
        switch (ext)
        {
            case "docx":
                using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    doc.AddMainDocumentPart().Document = new W.Document(new W.Body(lines.Select(l => new W.Paragraph(new W.Run(new W.Text(l))))));
                break;
            case "xlsx":
                using (var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                {
                    var book = doc.AddWorkbookPart();
                    // Each line becomes one shared string; cell value i points at entry i, so
                    // lines ["a","b"] give A1 = "a" and A2 = "b".
                    book.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(lines.Select(l => new SharedStringItem(new Text(l))));
                    var sheet = book.AddNewPart<WorksheetPart>();
                    sheet.Worksheet = new Worksheet(new SheetData(lines.Select((_, i) => new Row(
                        new Cell { CellReference = $"A{i + 1}", DataType = CellValues.SharedString, CellValue = new CellValue(i.ToString()) }) { RowIndex = (uint)i + 1 })));
                    book.Workbook = new Workbook(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Prices" }));
                }
                break;
            case "pdf":
                var builder = new PdfDocumentBuilder();
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                // Lines are joined with newlines before splitting on "|", so ["a","|b"] gives
                // pages "a\n" and "b"; empty entries are dropped, so a page with no text stays
                // blank.
                foreach (var page in string.Join("\n", lines).Split('|'))
                {
                    var pdfPage = builder.AddPage(PageSize.A4);
                    // Each line lowers y by 20 before drawing, so the first line sits at 730, the
                    // next at 710.
                    var y = 750;
                    foreach (var line in page.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        pdfPage.AddText(line, 12, new PdfPoint(50, y -= 20), font);
                }
                File.WriteAllBytes(path, builder.Build());
                break;
            default:
                // Any other extension is written as plain text, one line per entry.
                File.WriteAllLines(path, lines);
                break;
        }
        return path;
    }
}
