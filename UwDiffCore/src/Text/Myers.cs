/*
 * Myers' O(ND) difference between two sequences, given only a test of whether item i of the first
 * equals item j of the second. Script gives up (returns null) once the edit distance would pass a
 * bound, so callers can pick a cheaper plan for large, very different inputs. Chars applies it to
 * the characters of two lines and returns runs of equal, deleted and inserted characters.
 */
namespace UwDiff.Core.Text;

/// <summary>A run of count items of one kind in an edit script.</summary>
public readonly record struct EditRun(EditKind Kind, int Count);

public static class Myers
{
    /// <summary>
    /// The character runs that turn a into b, or one deletion of a and one insertion of b when they
    /// differ by more than limit edits.
    /// </summary>
    public static List<EditRun> Chars(string a, string b, int limit)
        => Script(a.Length, b.Length, (i, j) => a[i] == b[j], limit)
           ?? [new(EditKind.Delete, a.Length), new(EditKind.Insert, b.Length)];

    /// <summary>
    /// The shortest edit script between n and m items, as runs in order, or null when it needs more
    /// than maxD deletions and insertions.
    /// </summary>
    internal static List<EditRun>? Script(int n, int m, Func<int, int, bool> equal, int maxD)
    {
        int max = Math.Min(n + m, maxD);
        int offset = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        for (int d = 0; d <= max; d++)
        {
            // trace[d] holds v[-d..d] as it was before step d, for walking back.
            trace.Add(v.AsSpan(offset - d, 2 * d + 1).ToArray());
            for (int k = -d; k <= d; k += 2)
            {
                int x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && equal(x, y)) { x++; y++; }
                v[offset + k] = x;
                if (x >= n && y >= m) return Back(trace, d, n, m);
            }
        }
        return null;
    }

    /// <summary>Walks the saved steps back from (n, m) and lists the runs from the start.</summary>
    static List<EditRun> Back(List<int[]> trace, int dEnd, int n, int m)
    {
        var steps = new List<EditKind>();
        int x = n, y = m;
        for (int d = dEnd; d > 0; d--)
        {
            int[] prev = trace[d];          // v[-d..d] as step d found it
            int k = x - y;
            bool down = k == -d || (k != d && prev[k - 1 + d] < prev[k + 1 + d]);
            int pk = down ? k + 1 : k - 1;
            int px = prev[pk + d], py = px - pk;
            // The diagonal run that followed the step, then the step itself.
            while (x > px && y > py) { steps.Add(EditKind.Equal); x--; y--; }
            steps.Add(down ? EditKind.Insert : EditKind.Delete);
            x = px;
            y = py;
        }
        while (x > 0 && y > 0) { steps.Add(EditKind.Equal); x--; y--; }
        var runs = new List<EditRun>();
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            if (runs.Count > 0 && runs[^1].Kind == steps[i]) runs[^1] = runs[^1] with { Count = runs[^1].Count + 1 };
            else runs.Add(new(steps[i], 1));
        }
        return runs;
    }
}
