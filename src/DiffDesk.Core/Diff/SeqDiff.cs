namespace DiffDesk.Core.Diff;

/// <summary>Exact monotonic matching between two sequences:
/// patience matching with a longest-common-subsequence
/// fallback inside gaps small enough for dynamic programming.</summary>
public static class SeqDiff
{
    /// <summary>Largest DP table we are willing to allocate (4 bytes per cell here:
    /// 6M cells is under 25MB). Past this, an unmatched gap is treated as changed
    /// outright rather than spending O(n*m) memory.</summary>
    public const long MaxDpCells = 6_000_000;

    /// <summary>Returns matched index pairs, strictly increasing in both positions.
    /// Every pair is an exact token match.</summary>
    public static List<(int i, int j)> Matches(int[] a, int[] b)
    {
        var res = new List<(int, int)>();
        Solve(a, 0, a.Length, b, 0, b.Length, res);
        return res;
    }

    /// <summary>Recursive so both deletion regions and insertion regions in
    /// different parts of the file match up.</summary>
    private static void Solve(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi,
                              List<(int, int)> res)
    {
        // matching prefix
        while (aLo < aHi && bLo < bHi && a[aLo] == b[bLo])
            res.Add((aLo++, bLo++));

        // matching suffix
        var suffix = new List<(int, int)>();
        // The aLo < aHi guard stops the suffix from overlapping the prefix already taken. Pairs
        // are collected back to front and reversed below, so res stays increasing.
        while (aLo < aHi && bLo < bHi && a[aHi - 1] == b[bHi - 1])
        {
            aHi--;
            bHi--;
            suffix.Add((aHi, bHi));
        }

        // If either side is empty, the rest is pure insertion or deletion and nothing can match.
        if (aLo < aHi && bLo < bHi)
            Middle(a, aLo, aHi, b, bLo, bHi, res);

        for (int k = suffix.Count - 1; k >= 0; k--)
            res.Add(suffix[k]);
    }

    private static void Middle(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi,
                               List<(int, int)> res)
    {
        // tokens that appear EXACTLY once on each side of this gap (patience)
        var aCount = new Dictionary<int, int>();
        var bCount = new Dictionary<int, int>();
        var bIndex = new Dictionary<int, int>();
        for (int i = aLo; i < aHi; i++) aCount[a[i]] = aCount.GetValueOrDefault(a[i]) + 1;
        for (int j = bLo; j < bHi; j++)
        {
            bCount[b[j]] = bCount.GetValueOrDefault(b[j]) + 1;
            // For a token that occurs once in b, the last index stored is its only index.
            bIndex[b[j]] = j;
        }

        var anchors = new List<(int i, int j)>();
        for (int i = aLo; i < aHi; i++)
        {
            // Anchors come out in increasing i. Their j values are distinct, since each unique
            // token has one position in b.
            if (aCount[a[i]] == 1 && bCount.TryGetValue(a[i], out var c) && c == 1)
                anchors.Add((i, bIndex[a[i]]));
        }

        var chain = LongestIncreasing(anchors);
        if (chain.Count == 0)
        {
            // no anchors: longest common subsequence if the gap is small enough
            Dp(a, aLo, aHi, b, bLo, bHi, res);
            return;
        }

        int pi = aLo, pj = bLo;
        foreach (var (i, j) in chain)
        {
            // Each gap between consecutive anchors is solved independently. The recursion ends
            // because every range is strictly smaller than the current one.
            Solve(a, pi, i, b, pj, j, res);
            res.Add((i, j));
            pi = i + 1;
            pj = j + 1;
        }

        Solve(a, pi, aHi, b, pj, bHi, res);
    }

    /// <summary>Longest subsequence of anchors whose j values are strictly increasing
    /// (patience sorting, O(n log n)). Anchors are already sorted by i, being found in
    /// that order, so a chain increasing in j is increasing in both.</summary>
    private static List<(int i, int j)> LongestIncreasing(List<(int i, int j)> items)
    {
        if (items.Count == 0) return new List<(int, int)>();

        var tails = new List<int>(); // index into items, tails sorted by j
        var prev = new int[items.Count];

        for (int k = 0; k < items.Count; k++)
        {
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                // Lower-bound search for the first tail whose j is not below the current j. For j
                // = 5, 2, 8, 3, 9, tails end as 2, 3, 9, and the chain is 2, 3, 9.
                if (items[tails[m]].j < items[k].j) lo = m + 1;
                else hi = m;
            }

            prev[k] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(k);
            else tails[lo] = k;
        }

        var chain = new List<(int, int)>();
        // The last tail ends a longest chain; following prev walks it backwards.
        int x = tails[^1];
        while (x >= 0)
        {
            chain.Add(items[x]);
            x = prev[x];
        }

        chain.Reverse();
        return chain;
    }

    /// <summary>Longest common subsequence by dynamic programming. Bails out (leaving
    /// the gap unmatched, so it will diff as a delete + insert) past MaxDpCells. A run
    /// of deletions and insertions in that order reconstructs to exactly the same two
    /// files, so bailing costs richness, not correctness.</summary>
    private static void Dp(int[] a, int aLo, int aHi, int[] b, int bLo, int bHi,
                           List<(int, int)> res)
    {
        int n = aHi - aLo, m = bHi - bLo;
        // The long cast avoids int overflow. A 3000 by 2000 gap needs 3001 × 2001 = 6,005,001
        // cells, just over the limit, so it bails.
        if ((long)(n + 1) * (m + 1) > MaxDpCells) return;

        // lcs[i, j] is the LCS length of the suffixes starting at i and j. The extra row and
        // column stay zero.
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
        for (int j = m - 1; j >= 0; j--)
            lcs[i, j] = a[aLo + i] == b[bLo + j]
                ? lcs[i + 1, j + 1] + 1
                : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        // Walk forward taking equal tokens greedily, which never shortens the LCS. Ties advance x,
        // so deletions come before insertions.
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            if (a[aLo + x] == b[bLo + y])
            {
                res.Add((aLo + x, bLo + y));
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                x++;
            }
            else
            {
                y++;
            }
        }
    }
}
