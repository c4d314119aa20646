using System.Text.RegularExpressions;
using DiffDesk.Core.Documents;

namespace DiffDesk.Core.Diff;

public enum ChangeKind { Equal, Added, Removed, Changed }

/// <summary>Which way a word-level change goes within a <see cref="ChangeKind.Changed"/>
/// line. "Modified" is just both at once, which is
/// how most lines are.</summary>
public enum WordKind { Equal, Deleted, Inserted }

/// <summary>How lines and words are matched.</summary>
public sealed record DiffOptions(bool IgnoreCase, bool IgnoreWhitespace);

/// <summary>A run of words within a line, with its spacing kept.</summary>
public sealed record WordPiece(WordKind Kind, string Text);

/// <summary>One line of the comparison: unchanged, or one numbered change.</summary>
public sealed class DiffItem
{
    public ChangeKind Kind { get; init; }

    /// <summary>The change's number from 1; 0 for an unchanged line.</summary>
    public int Number { get; set; }
    public string LeftText { get; init; } = "";
    public string RightText { get; init; } = "";
    public string LeftLocation { get; init; } = "";
    public string RightLocation { get; init; } = "";
    public List<WordPiece> Words { get; init; } = [];

    /// <summary>Where the change stands: in the original for a removed line, else in the revised file.</summary>
    public string Location => Kind == ChangeKind.Removed ? LeftLocation : RightLocation;
}

/// <summary>The counts shown in the summary.</summary>
public sealed record DiffStats(int Changes, int ParagraphsChanged, int ParagraphsAdded, int ParagraphsRemoved, int WordsInserted, int WordsDeleted);

/// <summary>The line-by-line comparison of two documents, with word-level detail for edited lines.</summary>
public sealed class FileDiff
{
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// A piece is one word plus the spacing around it, or a run of pure whitespace. "a  b " gives
    /// "a  " and "b ", so joining one side's pieces restores its text.
    /// </summary>
    private static readonly Regex Pieces = new(@"\s*\S+\s*|\s+", RegexOptions.CultureInvariant);

    /// <summary>Every line in order, unchanged ones included.</summary>
    public List<DiffItem> Items { get; } = [];
    public List<DiffItem> Changes { get; } = [];
    public DiffStats Stats { get; }
    public bool Identical => Changes.Count == 0;

    public FileDiff(DocumentText left, DocumentText right, DiffOptions options)
    {
        // One dictionary serves both sides, so identical keys on the left and right get the same
        // id and can match.
        var keys = new Dictionary<string, int>();
        int[] Tokens(List<DocLine> lines) => lines.Select(l => Id(keys, Key(l.Text, options))).ToArray();
        var matches = SeqDiff.Matches(Tokens(left.Lines), Tokens(right.Lines));
        // This end pair flushes the lines after the last real match; the check below keeps it from
        // being emitted as an equal line.
        matches.Add((left.Lines.Count, right.Lines.Count));

        int i = 0, j = 0;
        foreach (var (mi, mj) in matches)
        {
            while (i < mi || j < mj)
            {
                // Within a gap, lines that face each other pair up as edits. Extra lines on the
                // left become removals and extra lines on the right become additions.
                if (i < mi && j < mj)
                    Add(ChangeKind.Changed, left.Lines[i++], right.Lines[j++], WordDiff(left.Lines[i - 1].Text, right.Lines[j - 1].Text, options));
                else if (i < mi)
                    Add(ChangeKind.Removed, left.Lines[i++], null, [new(WordKind.Deleted, left.Lines[i - 1].Text)]);
                else
                    Add(ChangeKind.Added, null, right.Lines[j++], [new(WordKind.Inserted, right.Lines[j - 1].Text)]);
            }
            if (mi < left.Lines.Count)
                Add(ChangeKind.Equal, left.Lines[i++], right.Lines[j++], [new(WordKind.Equal, right.Lines[mj].Text)]);
        }

        // Counts only the words inside inserted or deleted pieces. A removed line counts all its
        // words as deleted.
        int Words(WordKind kind) => Changes.Sum(c => c.Words.Where(w => w.Kind == kind).Sum(w => Documents.Words.Count(w.Text)));
        int Count(ChangeKind kind) => Changes.Count(c => c.Kind == kind);
        Stats = new DiffStats(Changes.Count, Count(ChangeKind.Changed), Count(ChangeKind.Added), Count(ChangeKind.Removed),
            Words(WordKind.Inserted), Words(WordKind.Deleted));
    }

    private void Add(ChangeKind kind, DocLine? left, DocLine? right, List<WordPiece> words)
    {
        var item = new DiffItem
        {
            Kind = kind,
            LeftText = left?.Text ?? "",
            RightText = right?.Text ?? "",
            LeftLocation = left?.Location ?? "",
            RightLocation = right?.Location ?? "",
            Words = words,
        };
        Items.Add(item);
        // Unchanged lines appear in Items only. Changes are numbered from 1 in the order they were
        // found.
        if (kind == ChangeKind.Equal) return;
        Changes.Add(item);
        item.Number = Changes.Count;
    }

    /// <summary>A line or word as compared: case folded and spacing collapsed as the options say.</summary>
    private static string Key(string text, DiffOptions options)
    {
        // Runs of whitespace collapse to one space and the ends are trimmed, so "a \t b " and "a
        // b" give the same key.
        if (options.IgnoreWhitespace) text = Spaces.Replace(text, " ").Trim();
        return options.IgnoreCase ? text.ToLowerInvariant() : text;
    }

    private static int Id(Dictionary<string, int> keys, string key)
    {
        // A key seen for the first time gets the next free id, equal to the number of keys stored
        // so far.
        if (!keys.TryGetValue(key, out var id)) keys[key] = id = keys.Count;
        return id;
    }

    /// <summary>Words of an edited line: unchanged runs, then within each gap what was deleted and what was inserted.
    /// Each word keeps the spacing around it, so one side's pieces put together give that side's text.</summary>
    private static List<WordPiece> WordDiff(string left, string right, DiffOptions options)
    {
        var keys = new Dictionary<string, int>();
        var a = Pieces.Matches(left).Cast<Match>().Select(m => m.Value).ToArray();
        var b = Pieces.Matches(right).Cast<Match>().Select(m => m.Value).ToArray();
        // Pieces are keyed like lines, so with spacing ignored "word  " and "word" still match.
        var matches = SeqDiff.Matches(a.Select(w => Id(keys, Key(w, options))).ToArray(), b.Select(w => Id(keys, Key(w, options))).ToArray());
        matches.Add((a.Length, b.Length));

        var pieces = new List<WordPiece>();
        void Piece(WordKind kind, IEnumerable<string> words)
        {
            var text = string.Concat(words);
            if (text.Length == 0) return;
            // Adjacent pieces of the same kind merge into one run, and empty runs are skipped.
            if (pieces.Count > 0 && pieces[^1].Kind == kind) pieces[^1] = new(kind, pieces[^1].Text + text);
            else pieces.Add(new(kind, text));
        }
        int i = 0, j = 0;
        foreach (var (mi, mj) in matches)
        {
            // In each gap the deleted words come before the inserted ones; the matched word that
            // follows is taken from the revised side.
            Piece(WordKind.Deleted, a.Skip(i).Take(mi - i));
            Piece(WordKind.Inserted, b.Skip(j).Take(mj - j));
            if (mj < b.Length) Piece(WordKind.Equal, [b[mj]]);
            i = mi + 1;
            j = mj + 1;
        }
        return pieces;
    }
}

/// <summary>The outcome of comparing two files.</summary>
public sealed class CompareResult
{
    public DocumentText Left { get; init; } = new();
    public DocumentText Right { get; init; } = new();
    public FileDiff Diff { get; init; } = null!;
    public List<string> Notes { get; init; } = [];
    public DiffOptions Options { get; init; } = new(false, true);
    public DateTime ComparedUtc { get; init; } = DateTime.UtcNow;
}
