/*
 * Runs CompareService end to end on generated files. It checks each format's reader and location
 * labels, the pairing of changed lines into edits, and the ignore options. It also covers the word
 * limit and its note, blank PDF pages, read errors, and the HTML, CSV and Word redline exports.
 */
using DiffDesk.Core;
using DiffDesk.Core.Diff;
using DiffDesk.Core.Documents;
using DiffDesk.Core.Export;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DiffDesk.Tests;

public class CompareTests
{
    /// <summary>
    /// Turns both ignore options off, so case and spacing both count.
    /// </summary>
    private static readonly DiffOptions Exact = new(false, false);

    private static CompareResult Compare(string ext, string[] original, string[] revised, DiffOptions? options = null, int? limit = null) =>
        CompareService.Compare(TestFiles.Make("original", ext, original), TestFiles.Make("revised", ext, revised), options ?? Exact, limit, "Only the first words were compared.");

    [Theory]
    [InlineData("docx", "Word document", "paragraph 2")]
    [InlineData("xlsx", "Excel workbook", "Prices!A2")]
    [InlineData("pdf", "PDF", "page 1")]
    [InlineData("txt", "Text", "line 2")]
    public void Compare_each_format_finds_the_edited_words(string ext, string format, string location)
    {
        // Only the middle line changes, by one word, and its location is checked in each format's
        // own terms.
        var r = Compare(ext, ["Title", "The fee is 100 dollars", "End"], ["Title", "The fee is 120 dollars", "End"]);

        Assert.Equal(format, r.Right.Format);
        var change = Assert.Single(r.Diff.Changes);
        Assert.Equal((ChangeKind.Changed, 1, location), (change.Kind, change.Number, change.Location));
        // The deleted and inserted words carry their trailing space, as "100 " and "120 ".
        Assert.Equal("100 ", Assert.Single(change.Words, w => w.Kind == WordKind.Deleted).Text);
        Assert.Equal("120 ", Assert.Single(change.Words, w => w.Kind == WordKind.Inserted).Text);
        // There are three items: the two equal lines and the one change.
        Assert.Equal(3, r.Diff.Items.Count);
        Assert.Equal(64, r.Left.Sha256.Length);
    }

    [Fact]
    public void Lines_of_a_gap_pair_as_edited_and_the_rest_are_removed_or_added()
    {
        // The gap between "Keep" and "Keep too" holds two original lines and one revised line. The
        // first pair becomes an edit, "three four" is removed, and the line after "Keep too" is
        // added.
        var r = Compare("txt", ["Keep", "one two", "three four", "Keep too"], ["Keep", "one 2", "Keep too", "Added line"]);

        Assert.Equal([ChangeKind.Changed, ChangeKind.Removed, ChangeKind.Added], r.Diff.Changes.Select(c => c.Kind));
        Assert.Equal([1, 2, 3], r.Diff.Changes.Select(c => c.Number));
        Assert.Equal(new DiffStats(3, 1, 1, 1, 3, 3), r.Diff.Stats);
        var edited = r.Diff.Changes[0];
        // The words other than inserted ones rebuild the original line, and the words other than
        // deleted ones rebuild the revised line.
        Assert.Equal(edited.LeftText, string.Concat(edited.Words.Where(w => w.Kind != WordKind.Inserted).Select(w => w.Text)));
        Assert.Equal(edited.RightText, string.Concat(edited.Words.Where(w => w.Kind != WordKind.Deleted).Select(w => w.Text)));
        Assert.Equal("line 3", r.Diff.Changes[1].Location);
        // Equal items carry the number 0; only changes are numbered.
        Assert.Equal([0, 0], r.Diff.Items.Where(i => i.Kind == ChangeKind.Equal).Select(i => i.Number));
    }

    [Fact]
    public void Ignore_options_decide_whether_case_and_spacing_count()
    {
        string[] original = ["Hello   World "], revised = ["hello World"];
        Assert.True(Compare("txt", original, revised, new(true, true)).Diff.Identical);
        Assert.False(Compare("txt", original, revised, new(false, true)).Diff.Identical);
        Assert.False(Compare("txt", original, revised, new(true, false)).Diff.Identical);
    }

    [Fact]
    public void Word_limit_compares_the_first_words_and_adds_the_note()
    {
        // With limit 5 both files keep "one two three" and "four five", so the differing last word
        // is never compared.
        var r = Compare("txt", ["one two three", "four five six"], ["one two three", "four five SIX"], limit: 5);

        Assert.True(r.Diff.Identical);
        Assert.True(r.Left.Truncated);
        Assert.Equal(6, r.Left.TotalWords);
        Assert.Equal("four five", r.Left.Lines[1].Text);
        Assert.Equal("Only the first words were compared.", Assert.Single(r.Notes));
        // A file within the limit is not cut, so no note is added.
        Assert.Empty(Compare("txt", ["one"], ["one"], limit: 5).Notes);
    }

    [Fact]
    public void A_pdf_page_without_text_gets_a_note()
    {
        // One note is expected, for page 2 of the revised file, and the added "Beta" is expected
        // on page 3.
        var r = Compare("pdf", ["Alpha"], ["Alpha", "|", "|", "Beta"]);

        Assert.Contains("Page 2 of revised.pdf has no readable text", Assert.Single(r.Notes));
        Assert.Equal("page 3", r.Diff.Changes.Single().Location);
    }

    [Fact]
    public void A_missing_or_damaged_file_says_so()
    {
        var missing = Assert.Throws<DocumentReadException>(() => DocumentReader.Read(Path.Combine(TestFiles.Dir, "nowhere.docx")));
        Assert.Contains("nowhere.docx was not found", missing.Message);
        var damaged = TestFiles.Make("damaged", "txt", "not a zip");
        // A text file renamed to .docx is not a valid package, so it hits the format catch and
        // gets the "cannot open" message.
        File.Move(damaged, damaged + ".docx", true);
        Assert.Contains("cannot open damaged.txt.docx", Assert.Throws<DocumentReadException>(() => DocumentReader.Read(damaged + ".docx")).Message);
    }

    [Fact]
    public void Reports_and_redline_show_a_real_comparison()
    {
        var r = Compare("txt", ["Price: 100", "Gone"], ["Price: 120", "=SUM(A1)"]);

        var html = Reports.Html(r, "1.0.0");
        Assert.Contains("<del>100</del><ins>120</ins>", html);
        Assert.Contains("2 changed place(s)", html);
        var csv = Reports.Csv(r).Split("\r\n");
        // In the CSV row the formula-like cell gets a leading apostrophe, while the redline below
        // keeps the raw "=SUM(A1)".
        Assert.Equal("2,Edited,\"line 2\",\"line 2\",\"Gone\",\"'=SUM(A1)\"", csv[2]);

        var path = Path.Combine(TestFiles.Dir, "redline.docx");
        RedlineWriter.Write(path, r);
        // The document is read back from ToBytes in memory, while Write saves the same comparison
        // to a file.
        using var doc = WordprocessingDocument.Open(new MemoryStream(RedlineWriter.ToBytes(r)), false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        Assert.Equal(["100", "Gone"], body.Descendants<W.DeletedRun>().Select(d => d.InnerText));
        Assert.Equal(["120", "=SUM(A1)"], body.Descendants<W.InsertedRun>().Select(d => d.InnerText));
        Assert.True(File.Exists(path));
    }
}
