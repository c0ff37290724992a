/*
 * Compares two texts line by line. The shared leading lines are first skipped as bytes by
 * CommonPrefix (keeping a few for context); the rest of each side is read once, keeping only a
 * hash per line (and every 1024th line start when asked). The lines are then matched: equal heads
 * and tails are taken off, a small stretch gets an exact Myers diff, and a large one is split at
 * anchor lines that occur exactly once on each side (in order), then worked on piece by piece. A
 * stretch with no anchor whose exact diff would cost too much is given as one replacement (a
 * fallback). The resulting runs go to the sink in order, and the counts come back as the result.
 */
using System.Diagnostics;

namespace UwDiff.Core.Text;

public sealed class TextDiffEngine(TextDiffOptions options)
{
    /// <summary>Edit steps an exact diff may take before the stretch is split or given up.</summary>
    const int MaxEdits = 2000;
    /// <summary>Stretches up to this many line pairs are tried exactly before looking for anchors.</summary>
    const long SmallCells = 1L << 22;

    public TextDiffResult Run(TextInput old, TextInput @new, ITextDiffSink sink)
    {
        var clock = Stopwatch.StartNew();
        bool transcode = TextInput.NeedsTranscode(old, @new);
        bool cp932 = !transcode && old.Encoding == FileEncoding.Cp932;
        bool record = options.RecordLineIndex;
        long total = Math.Max(1, old.Length + @new.Length);
        using Stream so = old.OpenCompared(transcode), sn = @new.OpenCompared(transcode);
        Stream ro = so, rn = sn;
        long skippedLines = 0, skippedBytes = 0;
        List<long>? seeds = record ? [0] : null;
        if (options.SkipCommonPrefix)
        {
            var r = CommonPrefix.Skip(so, sn, 64 << 20, options.PrefixKeepLines, record,
                options.Progress is { } p ? done => p(done, total) : null, default);
            (ro, rn, skippedBytes, skippedLines, seeds) = (r.Old, r.New, r.Bytes, r.Lines, r.LineStarts);
        }
        using (ro)
        using (rn)
        {
            var a = new Side(ro, skippedLines, skippedBytes, seeds, options.Compare, cp932);
            a.ReadAll(done => options.Progress?.Invoke(skippedBytes * 2 + done, total));
            var b = new Side(rn, skippedLines, skippedBytes, seeds, options.Compare, cp932);
            b.ReadAll(done => options.Progress?.Invoke(skippedBytes * 2 + a.Bytes + done, total));

            var script = new Script(a.Hashes.ToArray(), b.Hashes.ToArray());
            script.Compare(0, script.A.Length, 0, script.B.Length);

            long oldNo = 1, newNo = 1, equal = 0, deleted = 0, inserted = 0, changes = 0;
            void Equal(long count)
            {
                for (long left = count; left > 0;)
                {
                    int step = (int)Math.Min(left, int.MaxValue);
                    sink.Equal(new(oldNo), new(newNo), step);
                    oldNo += step;
                    newNo += step;
                    left -= step;
                }
                equal += count;
            }
            Equal(skippedLines);
            foreach (var op in script.Ops)
            {
                if (op.Equal)
                {
                    Equal(op.Del);
                    continue;
                }
                sink.Change(new(oldNo), (int)op.Del, new(newNo), (int)op.Ins);
                oldNo += op.Del;
                newNo += op.Ins;
                deleted += op.Del;
                inserted += op.Ins;
                changes++;
            }
            sink.End(new(oldNo), new(newNo));
            return new TextDiffResult
            {
                OldLines = skippedLines + a.Hashes.Count,
                NewLines = skippedLines + b.Hashes.Count,
                EqualLines = equal,
                DeletedLines = deleted,
                InsertedLines = inserted,
                Changes = changes,
                Fallbacks = script.Fallbacks,
                PeakWindowLines = script.Peak,
                SkippedLines = skippedLines,
                SkippedBytes = skippedBytes,
                OldEncoding = TextEncodings.Name(old.Encoding),
                NewEncoding = TextEncodings.Name(@new.Encoding),
                Transcoded = transcode,
                OldRaw = old.Physical && !transcode,
                NewRaw = @new.Physical && !transcode,
                OldLineStarts = record ? a.Starts?.ToArray() : null,
                NewLineStarts = record ? b.Starts?.ToArray() : null,
                Total = clock.Elapsed,
            };
        }
    }

    /// <summary>The lines of one side after the skipped prefix: their hashes and sampled starts.</summary>
    sealed class Side(Stream stream, long firstLine, long firstByte, List<long>? seeds, LineCompare compare, bool cp932)
    {
        public readonly List<ulong> Hashes = [];
        public readonly List<long>? Starts = seeds is null ? null : [.. seeds];
        public long Bytes;

        public void ReadAll(Action<long> progress)
        {
            var reader = new LineReader(stream);
            long line = firstLine, next = 1 << 24;
            while (true)
            {
                long start = firstByte + reader.Position;
                if (!reader.Read(out var text, out bool newline)) break;
                if (Starts is not null && line % LineIndex.Stride == 0 && line > 0 && Starts.Count == line / LineIndex.Stride)
                    Starts.Add(start);
                Hashes.Add(compare.Hash(text, newline, cp932));
                line++;
                if (reader.Position > next)
                {
                    progress(reader.Position);
                    next = reader.Position + (1 << 24);
                }
            }
            Bytes = reader.Position;
            progress(Bytes);
        }
    }

    /// <summary>One step of the edit script: Del equal lines, or Del deleted and Ins inserted lines.</summary>
    readonly record struct Op(bool Equal, long Del, long Ins);

    /// <summary>Works out the runs of equal and changed lines between two hash arrays.</summary>
    sealed class Script(ulong[] a, ulong[] b)
    {
        public readonly ulong[] A = a, B = b;
        public readonly List<Op> Ops = [];
        public long Fallbacks, Peak;

        void Add(bool equal, long del, long ins)
        {
            if (del == 0 && ins == 0) return;
            if (Ops.Count > 0 && Ops[^1].Equal == equal)
                Ops[^1] = Ops[^1] with { Del = Ops[^1].Del + del, Ins = Ops[^1].Ins + ins };
            else
                Ops.Add(new(equal, del, ins));
        }

        public void Compare(int aLo, int aHi, int bLo, int bHi)
        {
            int head = 0;
            while (aLo + head < aHi && bLo + head < bHi && A[aLo + head] == B[bLo + head]) head++;
            Add(true, head, head);
            aLo += head;
            bLo += head;
            int tail = 0;
            while (aHi - tail > aLo && bHi - tail > bLo && A[aHi - 1 - tail] == B[bHi - 1 - tail]) tail++;
            Middle(aLo, aHi - tail, bLo, bHi - tail);
            Add(true, tail, tail);
        }

        /// <summary>A stretch whose first and last lines differ.</summary>
        void Middle(int aLo, int aHi, int bLo, int bHi)
        {
            int n = aHi - aLo, m = bHi - bLo;
            if (n == 0 || m == 0)
            {
                Add(false, n, m);
                return;
            }
            Peak = Math.Max(Peak, n + m);
            if ((long)n * m <= SmallCells && Exact(aLo, n, bLo, m)) return;
            var anchors = Anchors(aLo, aHi, bLo, bHi);
            if (anchors.Count > 0)
            {
                int pa = aLo, pb = bLo;
                foreach (var (i, j) in anchors)
                {
                    Compare(pa, i, pb, j);
                    Add(true, 1, 1);
                    (pa, pb) = (i + 1, j + 1);
                }
                Compare(pa, aHi, pb, bHi);
                return;
            }
            if ((long)n * m > SmallCells && Exact(aLo, n, bLo, m)) return;
            // 目印が見つからない: 範囲ごと置き換えとして出す
            Add(false, n, m);
            Fallbacks++;
        }

        bool Exact(int aLo, int n, int bLo, int m)
        {
            var runs = Myers.Script(n, m, (i, j) => A[aLo + i] == B[bLo + j], MaxEdits);
            if (runs is null) return false;
            foreach (var r in runs)
            {
                if (r.Kind == EditKind.Equal) Add(true, r.Count, r.Count);
                else if (r.Kind == EditKind.Delete) Add(false, r.Count, 0);
                else Add(false, 0, r.Count);
            }
            return true;
        }

        /// <summary>
        /// Lines that occur exactly once in each stretch, paired, and thinned to the longest chain
        /// that keeps their order on both sides (patience sorting).
        /// </summary>
        List<(int, int)> Anchors(int aLo, int aHi, int bLo, int bHi)
        {
            var seen = new Dictionary<ulong, (int CountA, int AtA, int CountB, int AtB)>();
            for (int i = aLo; i < aHi; i++)
                seen[A[i]] = seen.TryGetValue(A[i], out var e) ? e with { CountA = e.CountA + 1 } : (1, i, 0, 0);
            for (int j = bLo; j < bHi; j++)
                if (seen.TryGetValue(B[j], out var e))
                    seen[B[j]] = e with { CountB = e.CountB + 1, AtB = j };
            var pairs = seen.Values.Where(e => e.CountA == 1 && e.CountB == 1).Select(e => (e.AtA, e.AtB)).OrderBy(p => p.AtA).ToList();
            // Longest increasing run of AtB: tails[k] is the pair index ending the best chain of length k+1.
            var tails = new List<int>();
            var back = new int[pairs.Count];
            for (int p = 0; p < pairs.Count; p++)
            {
                int lo = 0, hi = tails.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (pairs[tails[mid]].AtB < pairs[p].AtB) lo = mid + 1; else hi = mid;
                }
                back[p] = lo > 0 ? tails[lo - 1] : -1;
                if (lo == tails.Count) tails.Add(p); else tails[lo] = p;
            }
            var chain = new List<(int, int)>();
            for (int p = tails.Count > 0 ? tails[^1] : -1; p >= 0; p = back[p]) chain.Add(pairs[p]);
            chain.Reverse();
            return chain;
        }
    }
}
