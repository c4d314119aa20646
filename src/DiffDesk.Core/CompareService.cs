using DiffDesk.Core.Diff;
using DiffDesk.Core.Documents;

namespace DiffDesk.Core;

/// <summary>Reads two files and compares their text.</summary>
public static class CompareService
{
    /// <summary>Compares <paramref name="original"/> with <paramref name="revised"/>. With a word limit only the
    /// first words of each file are compared, and <paramref name="limitNote"/> says so when either file was cut.</summary>
    /// <exception cref="DocumentReadException">Either file is missing, damaged or unreadable.</exception>
    public static CompareResult Compare(string original, string revised, DiffOptions options, int? wordLimit, string limitNote)
    {
        // The original is read first; if it fails, the revised file is never opened.
        var left = DocumentReader.Read(original, wordLimit);
        var right = DocumentReader.Read(revised, wordLimit);
        var notes = new List<string>();
        // The limit note is added at most once, even when both files were cut, and always comes
        // before the readers' own notes.
        if (left.Truncated || right.Truncated) notes.Add(limitNote);
        notes.AddRange(left.Notes.Concat(right.Notes));
        return new CompareResult { Left = left, Right = right, Diff = new FileDiff(left, right, options), Notes = notes, Options = options };
    }
}
