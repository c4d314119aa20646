/*
 * Turns a file into a list of non-blank text lines, each tagged with where it came from, along
 * with its size, SHA-256 hash and word count. Read picks a reader by the lowercased extension:
 * Word, Excel or PDF, and anything else as text. It builds the DocumentText, then cuts it to the
 * word limit when one is given and exceeded. The PDF reader adds page notes to the list Read
 * passes in. I/O, access and the listed format exceptions are rethrown as DocumentReadException
 * with a message meant for the user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using TabChar = DocumentFormat.OpenXml.Wordprocessing.TabChar;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace DiffDesk.Core.Documents;

/// <summary>Reads a Word, Excel, PDF or text file into <see cref="DocumentText"/>.</summary>
public static class DocumentReader
{
    /// <summary>Reads the file; with a word limit, keeps only its first words.</summary>
    /// <exception cref="DocumentReadException">The file is missing, damaged or unreadable.</exception>
    public static DocumentText Read(string path, int? wordLimit = null)
    {
        // Only the file name, never the folder, goes into FileName and into the error messages.
        var name = Path.GetFileName(path);
        if (!File.Exists(path))
            throw new DocumentReadException($"The file {name} was not found. Check the path and try again.");
        // Read shares this list with ReadPdf, which adds one note for each page that has no text.
        var notes = new List<string>();
        // The extension is lowercased, so ".DOCX" still picks the Word reader; any other
        // extension, or none, falls to the text reader.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            // The bytes are read once for the size and the hash in every format. The text reader
            // decodes these same bytes, while the Word, Excel and PDF readers open the file again
            // by path.
            var bytes = File.ReadAllBytes(path);
            var (format, lines) = extension switch
            {
                ".docx" => ("Word document", ReadWord(path)),
                ".xlsx" => ("Excel workbook", ReadExcel(path)),
                ".pdf" => ("PDF", ReadPdf(path, name, notes)),
                _ => ("Text", ReadText(bytes)),
            };
            // The hash becomes 64 lowercase hex characters once the dashes from BitConverter are
            // removed.
            using var sha = SHA256.Create();
            var text = new DocumentText
            {
                FileName = name,
                Format = format,
                Bytes = bytes.Length,
                Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(),
                Lines = lines.Where(l => l.Text.Trim().Length > 0).ToList(),
                Notes = notes,
            };
            // TotalWords is taken before Cut, so it keeps the full count: six words with a limit
            // of 5 still report 6.
            text.TotalWords = text.WordCount;
            // A file with exactly the limit's number of words is left whole, and Truncated stays
            // false.
            if (wordLimit is int limit && text.TotalWords > limit) Cut(text, limit);
            return text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new DocumentReadException($"DiffDesk cannot read {name}: {e.Message} Close it in other programs and check that you may open it.");
        }
        catch (Exception e) when (e is OpenXmlPackageException or InvalidDataException or InvalidOperationException or FormatException or System.Xml.XmlException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            // InvalidDataException here also covers a Word file without a body or a workbook
            // without a workbook part.
            throw new DocumentReadException($"DiffDesk cannot open {name}: it is not a readable {extension.TrimStart('.').ToUpperInvariant()} file, or it is damaged or password-protected.");
        }
    }

    /// <summary>Keeps the first <paramref name="limit"/> words and drops the rest.</summary>
    private static void Cut(DocumentText text, int limit)
    {
        // Each line's words are taken from the budget. With limit 5 and the lines "one two three"
        // and "four five six", the first line leaves 2. The second line is cut to "four five", and
        // everything after it is removed.
        for (var n = 0; n < text.Lines.Count; n++)
        {
            var words = Regex.Matches(text.Lines[n].Text, @"\S+");
            if (words.Count <= limit)
            {
                limit -= words.Count;
                continue;
            }
            // When the budget runs out exactly at a line boundary, limit is 0 here, so the current
            // line is removed whole rather than left empty.
            if (limit > 0)
            {
                var last = words[limit - 1];
                // The line is cut just after the end of the last kept word, so spacing between the
                // kept words stays as it was.
                text.Lines[n] = text.Lines[n] with { Text = text.Lines[n].Text.Substring(0, last.Index + last.Length) };
                // Steps past the line that was just cut, so RemoveRange keeps it.
                n++;
            }
            text.Lines.RemoveRange(n, text.Lines.Count - n);
            break;
        }
        text.Truncated = true;
    }

    /// <summary>Body paragraphs, table text included; headers, footers and comments are not read.</summary>
    private static List<DocLine> ReadWord(string path)
    {
        // Opened read-only; the document is disposed when the method returns.
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException();
        // Paragraphs inside tables are descendants of the body too. Numbering counts every
        // paragraph, empty ones included, so "paragraph n" matches the document order. Tabs become
        // "\t", and other elements add nothing.
        return body.Descendants<Paragraph>()
            .Select((p, n) => new DocLine(string.Concat(p.Descendants().Select(e => e is Text t ? t.Text : e is TabChar ? "\t" : "")), $"paragraph {n + 1}"))
            .ToList();
    }

    /// <summary>Each cell's text, sheet by sheet.</summary>
    private static List<DocLine> ReadExcel(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var book = doc.WorkbookPart ?? throw new InvalidDataException();
        // Shared-string cells store an index into this list rather than their text.
        var shared = book.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToList() ?? [];
        var lines = new List<DocLine>();
        foreach (var sheet in book.Workbook!.Descendants<Sheet>())
        {
            // Sheets whose id does not resolve to a worksheet part are skipped.
            if (sheet.Id?.Value is not string id || book.GetPartById(id) is not WorksheetPart part) continue;
            foreach (var cell in part.Worksheet!.Descendants<Cell>())
            {
                var value = cell.CellValue?.Text ?? "";
                // A non-numeric index, or one past the end of the list, leaves the raw value.
                // Formula cells give their stored CellValue text.
                if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(value, out var k) && k < shared.Count) value = shared[k];
                else if (cell.DataType?.Value == CellValues.InlineString) value = cell.InlineString?.InnerText ?? "";
                // Locations read like "Prices!A2"; empty cells give blank lines, which Read drops.
                lines.Add(new DocLine(value, $"{sheet.Name?.Value}!{cell.CellReference?.Value}"));
            }
        }
        return lines;
    }

    /// <summary>Text page by page, in reading order.</summary>
    private static List<DocLine> ReadPdf(string path, string name, List<string> notes)
    {
        using var pdf = PdfDocument.Open(path);
        var lines = new List<DocLine>();
        foreach (var page in pdf.GetPages())
        {
            // Page text is split on "\n", and only lines with visible characters are kept.
            var text = ContentOrderTextExtractor.GetText(page).Split('\n').Where(l => l.Trim().Length > 0).ToList();
            if (text.Count == 0) notes.Add($"Page {page.Number} of {name} has no readable text (a scanned page or a picture?).");
            // The "\r" left from "\r\n" line endings is trimmed.
            lines.AddRange(text.Select(l => new DocLine(l.TrimEnd('\r'), $"page {page.Number}")));
        }
        return lines;
    }

    /// <summary>Any other file, line by line, in the encoding its byte order mark names (else UTF-8).</summary>
    private static List<DocLine> ReadText(byte[] bytes)
    {
        // A byte order mark picks the encoding; without one the bytes are decoded as UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true);
        var lines = new List<DocLine>();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            lines.Add(new DocLine(line, $"line {lines.Count + 1}"));
        return lines;
    }
}
