/*
 * Renders a comparison result as a self-contained HTML page or a CSV table of changes, and writes
 * either one to disk. Html builds a single string from inline styles, a header table and the
 * disclaimer and notes, then adds one block per change with words wrapped in del or ins. The
 * header table holds both file names, formats, hash prefixes, the compare time and the options.
 * Csv writes one row per change and passes every text field through Cell. Label is shared, so a
 * change kind reads the same in both formats.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using DiffDesk.Core.Diff;

namespace DiffDesk.Core.Export;

/// <summary>Change reports an office clerk can print or paste, CSV and formatted HTML.</summary>
public static class Reports
{
    public static string Html(CompareResult r, string appVersion)
    {
        // Every value taken from the files or the caller is encoded, with null turned into empty,
        // so characters such as < and & appear as text.
        static string E(string? t) => WebUtility.HtmlEncode(t ?? "");
        var s = r.Diff.Stats;
        var b = new StringBuilder();
        b.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>DiffDesk change report</title><style>")
            .Append("body{font:15px/1.5 Segoe UI,Arial,sans-serif;color:#0b1b3f;max-width:980px;margin:24px auto;padding:0 16px}h1{font-size:22px}h2{font-size:17px;margin-top:28px}")
            .Append("table{border-collapse:collapse}td,th{padding:4px 12px 4px 0;text-align:left;vertical-align:top}.note{background:#fff8e1;border:1px solid #f0d78c;padding:8px 12px;border-radius:6px;margin:8px 0}")
            .Append(".chg{border:1px solid #d8def0;border-radius:6px;padding:8px 12px;margin:10px 0;white-space:pre-wrap}.hd{font-size:13px;color:#4a5a85;margin-bottom:4px}")
            .Append("ins{background:#d3f5df;text-decoration:none}del{background:#fcd9d9}.small{font-size:12px;color:#4a5a85}</style></head><body>");
        // Only the first 16 characters of each hash are shown, followed by an ellipsis.
        b.Append($"<h1>DiffDesk change report</h1><table><tr><th>Original</th><td>{E(r.Left.FileName)} <span class=\"small\">({E(r.Left.Format)}, SHA-256 {r.Left.Sha256[..16]}...)</span></td></tr>");
        b.Append($"<tr><th>Revised</th><td>{E(r.Right.FileName)} <span class=\"small\">({E(r.Right.Format)}, SHA-256 {r.Right.Sha256[..16]}...)</span></td></tr>");
        // Invariant culture keeps the time format the same whatever the machine's locale is.
        b.Append($"<tr><th>Compared</th><td>{r.ComparedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)} with DiffDesk {E(appVersion)}; ignore case: {YesNo(r.Options.IgnoreCase)}, ignore spacing: {YesNo(r.Options.IgnoreWhitespace)}</td></tr>");
        // Counts come from Stats, for example "3 changed place(s): 2 edited, 1 added, 0 removed; 5
        // word(s) inserted, 2 word(s) deleted."
        b.Append($"<tr><th>Summary</th><td>{(r.Diff.Identical ? "No differences found in the text DiffDesk could read." : $"{s.Changes} changed place(s): {s.ParagraphsChanged} edited, {s.ParagraphsAdded} added, {s.ParagraphsRemoved} removed; {s.WordsInserted} word(s) inserted, {s.WordsDeleted} word(s) deleted.")}</td></tr></table>");
        b.Append($"<div class=\"note\">{E(Disclaimer.Text)}</div>");
        foreach (var n in r.Notes)
        {
            b.Append($"<div class=\"note\">{E(n)}</div>");
        }
        b.Append("<h2>Changes</h2>");
        foreach (var item in r.Diff.Changes)
        {
            // The heading joins the change number, label and location with middle dots.
            b.Append($"<div class=\"chg\"><div class=\"hd\">#{item.Number} &middot; {Label(item.Kind)} &middot; {E(item.Location)}</div>");
            foreach (var w in item.Words)
            {
                // Unchanged fragments are encoded but left unwrapped, and the block's pre-wrap
                // style keeps their spacing.
                b.Append(w.Kind == WordKind.Deleted ? "<del>" + E(w.Text) + "</del>" : w.Kind == WordKind.Inserted ? "<ins>" + E(w.Text) + "</ins>" : E(w.Text));
            }
            b.Append("</div>");
        }
        // Identical results add a line after the Changes heading.
        if (r.Diff.Identical)
        {
            b.Append("<p>Nothing to list.</p>");
        }
        b.Append("""<p class="small">Created on this computer by DiffDesk. Nothing was uploaded.</p></body></html>""");
        return b.ToString();
    }

    public static string Csv(CompareResult r)
    {
        // The header row and every data row end in CRLF.
        var b = new StringBuilder("Number,Change,Original location,Revised location,Original text,Revised text\r\n");
        foreach (var item in r.Diff.Changes)
        {
            // The number uses invariant digits, the label goes out unquoted, and the four location
            // and text fields are quoted by Cell.
            b.Append(string.Join(',', [item.Number.ToString(CultureInfo.InvariantCulture), Label(item.Kind), Cell(item.LeftLocation), Cell(item.RightLocation), Cell(item.LeftText), Cell(item.RightText)])).Append("\r\n");
        }
        return b.ToString();
    }

    /// <summary>One CSV cell. Office text often begins with = + - @, which spreadsheets treat as a formula; a stray cell could carry WEBSERVICE() or HYPERLINK and exfiltrate data when the report is opened, so quote it and prefix text form.</summary>
    public static string Cell(string text)
    {
        // "=SUM(A1)" becomes "'=SUM(A1)" before quoting, while empty text skips the check and
        // returns a pair of quotes.
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            text = "'" + text;
        }
        // Inner quotes are doubled, so He said "hi" becomes "He said ""hi""".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Changed is labelled "Edited", and Equal or any other kind falls through to "Unchanged".
    /// </summary>
    public static string Label(ChangeKind k) => k switch { ChangeKind.Added => "Added", ChangeKind.Removed => "Removed", ChangeKind.Changed => "Edited", _ => "Unchanged" };

    private static string YesNo(bool b) => b ? "yes" : "no";

    public static void Save(string path, string content)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs recognise
        // the CSV as UTF-8.
        File.WriteAllText(path, content, new UTF8Encoding(true));
    }
}
