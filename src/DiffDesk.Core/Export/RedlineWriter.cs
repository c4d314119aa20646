/*
 * Turns a comparison result into a Word document in which each difference is a tracked insertion
 * or deletion, either written to a file path or returned as bytes. Both entry points create a
 * package and pass it to Build. Build adds the main part, writes one paragraph per diff item,
 * turns on revision tracking in the settings part and saves. Every revision mark in the document
 * takes its id from one counter kept inside Build.
 */
using System;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DiffDesk.Core.Diff;

namespace DiffDesk.Core.Export;

/// <summary>Builds an ordinary .docx where each difference is a tracked change.</summary>
public static class RedlineWriter
{
    /// <summary>
    /// Stamped on every revision mark and used as the package creator.
    /// </summary>
    public const string Author = "DiffDesk";

    public static void Write(string path, CompareResult r)
    {
        // GetFullPath makes the path rooted so GetDirectoryName yields a parent folder, and
        // CreateDirectory builds any missing folders before Create opens the file.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        Build(document, r);
    }

    public static byte[] ToBytes(CompareResult r)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the package before ToArray runs, so the package content
        // is flushed into the stream first.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            Build(document, r);
        }
        return stream.ToArray();
    }

    private static void Build(WordprocessingDocument doc, CompareResult r)
    {
        var mainPart = doc.AddMainDocumentPart();
        var body = new Body();
        mainPart.Document = new Document(body);
        // Rebuilding the time from its parts drops fractional seconds and marks the value as UTC
        // for every revision date.
        var date = new DateTime(r.ComparedUtc.Year, r.ComparedUtc.Month, r.ComparedUtc.Day, r.ComparedUtc.Hour, r.ComparedUtc.Minute, r.ComparedUtc.Second, DateTimeKind.Utc);

        // Ids run 1, 2, 3 across the whole document; an Added item that comes first uses 1 for its
        // paragraph mark and 2 for its run.
        int id = 1;
        string Id() => (id++).ToString(CultureInfo.InvariantCulture);

        // Preserve keeps the leading and trailing spaces in word fragments, which Word would
        // otherwise drop.
        Run Plain(string t) => new(new Text(t) { Space = SpaceProcessingModeValues.Preserve });
        // A deleted run holds DeletedText rather than Text.
        Run Deleted(string t) => new(new DeletedText(t) { Space = SpaceProcessingModeValues.Preserve });
        OpenXmlElement Ins(string t) => new InsertedRun(Plain(t)) { Id = Id(), Author = Author, Date = date };
        OpenXmlElement Del(string t) => new DeletedRun(Deleted(t)) { Id = Id(), Author = Author, Date = date };

        foreach (var item in r.Diff.Items)
        {
            var paragraph = new Paragraph();
            switch (item.Kind)
            {
                case ChangeKind.Equal:
                    paragraph.Append(Plain(item.RightText));
                    break;
                case ChangeKind.Added:
                    // Marking the paragraph mark as inserted lets the whole paragraph go away when
                    // the change is rejected, not just its text.
                    paragraph.Append(new ParagraphProperties(new ParagraphMarkRunProperties(new Inserted { Id = Id(), Author = Author, Date = date })));
                    paragraph.Append(Ins(item.RightText));
                    break;
                case ChangeKind.Removed:
                    paragraph.Append(new ParagraphProperties(new ParagraphMarkRunProperties(new Deleted { Id = Id(), Author = Author, Date = date })));
                    paragraph.Append(Del(item.LeftText));
                    break;
                default:
                    // Changed and any other kind fall here, and each word fragment becomes a
                    // plain, inserted or deleted run in order.
                    foreach (var w in item.Words)
                    {
                        paragraph.Append(w.Kind == WordKind.Deleted ? Del(w.Text) : w.Kind == WordKind.Inserted ? Ins(w.Text) : Plain(w.Text));
                    }
                    break;
            }
            body.Append(paragraph);
        }
        // With no items the body would be empty, so a placeholder paragraph is written instead.
        if (r.Diff.Items.Count == 0)
        {
            body.Append(new Paragraph(Plain("(no readable text in either file)")));
        }

        body.Append(new SectionProperties());
        var settings = mainPart.AddNewPart<DocumentSettingsPart>();
        // TrackRevisions makes Word keep recording the edits a reader makes after opening the
        // file.
        settings.Settings = new Settings(new TrackRevisions());
        doc.PackageProperties.Title = "DiffDesk redline: " + r.Left.FileName + " to " + r.Right.FileName;
        doc.PackageProperties.Creator = Author;
        mainPart.Document.Save();
    }
}
