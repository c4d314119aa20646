using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DiffDesk.Core.Documents;

/// <summary>One readable line in document order, with where it lives for the report.</summary>
public sealed record DocLine(string Text, string Location);

/// <summary>Normalized text read from a file, ready to compare.</summary>
public sealed class DocumentText
{
    public string FileName { get; init; } = "";
    public string Format { get; init; } = "";
    public long Bytes { get; init; }
    public string Sha256 { get; init; } = "";
    public List<DocLine> Lines { get; init; } = [];
    public List<string> Notes { get; init; } = [];
    public bool Truncated { get; set; }
    public int TotalWords { get; set; }

    /// <summary>
    /// Recomputed from Lines on every read; unlike TotalWords, nothing here stores it.
    /// </summary>
    public int WordCount => Lines.Sum(l => Words.Count(l.Text));
}

public static class Words
{
    private static readonly Regex Splitter = new(@"\S+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Counts runs of non-whitespace, so "a  b\tc" gives 3 and empty or blank text gives 0.
    /// </summary>
    public static int Count(string text) => Splitter.Matches(text).Count;
}
