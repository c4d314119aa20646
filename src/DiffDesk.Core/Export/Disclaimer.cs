/*
 * Holds one fixed passage of text telling the reader what the comparison covers, what it leaves
 * out and that it is no substitute for reading the documents.
 */
namespace DiffDesk.Core.Export;

/// <summary>
/// Disclaimer text that goes with every export.
/// </summary>
public static class Disclaimer
{
    /// <summary>
    /// As a const, this text is copied into each assembly that uses it when that assembly compiles,
    /// so a change here reaches them only after they are rebuilt.
    /// </summary>
    public const string Text =
        "DiffDesk compares the text it can read from the two files you chose. It does " +
        "not read pictures or scanned pages, and it does not compare formatting " +
        "(fonts, colors, spacing), comments, headers or footers, and text that moved " +
        "is shown as removed in one place and added in the other. It can miss or " +
        "misreport a difference, especially in PDFs. It is a comparison aid, not " +
        "legal advice: review any document that matters yourself.";
}
