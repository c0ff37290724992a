/*
 * The block-skipping text comparison of two .uwvz archives. A block at the same place on both
 * sides with the same checksum and the same lengths holds the same bytes. The text engine's
 * matching depends on every line from the first differing line to the last, so the identical
 * blocks that are left unread are the run at the start and the run at the end, each of at least
 * MinRun blocks; identical runs between two differing blocks are compared with the rest. The
 * compared part reaches from a few lines (the context) before the first differing block to a few
 * lines after the last one, on line boundaries, and goes to TextDiffEngine as one stretch; the
 * unified diff is written by UnifiedDiffWriter with its line numbers moved past the skipped lines.
 * The skipped lines are counted from the layout's newline count per block. Unpacked are only the
 * blocks at the inner edges of the skipped runs (for line boundaries and context lines), the last
 * block when the end is skipped (does the text end with a newline), the first MiB (the encoding,
 * detected as a full read detects it) and the compared part. Sides that must be brought to UTF-8
 * are compared whole. So the diff and the counts are those of comparing the two plain files.
 */
using System.Diagnostics;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace UwVCmp.Core;

/// <summary>One side of a block-skipping comparison: an open .uwvz and the blocks unpacked from it.</summary>
internal sealed class Side : IDisposable
{
    /// <summary>The head that the encoding is detected from, as InputFile.AsText reads it.</summary>
    public const int DetectBytes = 1 << 20;

    Side(string path, UwvzInput input)
    {
        Name = path;
        Input = input;
        Unpacked = new bool[input.BlockCount];
    }

    /// <summary>The name in the diff's header lines.</summary>
    public string Name { get; }

    public UwvzInput Input { get; }

    /// <summary>The blocks this comparison has unpacked; the others were skipped.</summary>
    public bool[] Unpacked { get; }

    public static Side Open(string uwvzPath) => new(uwvzPath, UwvzInput.Open(uwvzPath));

    /// <summary>Unpacks block i into buffer (through the input's cache) and returns its length.</summary>
    public int Block(int i, byte[] buffer)
    {
        Unpacked[i] = true;
        return Input.ReadBlock(i, buffer);
    }

    /// <summary>The whole text, with the encoding and byte order mark found in its first MiB.</summary>
    public TextInput Text()
    {
        long length = Math.Min(Input.Length, DetectBytes);
        Mark(0, length);
        var head = Input.ReadBytes(0, length);
        return Text(TextEncodings.Detect(head, head.Length < DetectBytes, out int bom), bom);
    }

    /// <summary>The whole text in an encoding found elsewhere.</summary>
    public TextInput Text(FileEncoding encoding, int bom)
        => new(Name, () => Range(0, Input.Length), encoding, bom, false, Input.Length);

    /// <summary>The text from start to end (both on line boundaries) in the encoding of whole.</summary>
    public TextInput Part(TextInput whole, long start, long end)
        => new(Name, () => Range(start, end), whole.Encoding, start == 0 ? whole.BomLength : 0, false, end - start);

    Stream Range(long start, long end)
    {
        Mark(start, end);
        return Input.OpenRange(start, end, 1);
    }

    void Mark(long start, long end)
    {
        for (long i = start / Input.BlockSize; i * Input.BlockSize < end; i++) Unpacked[i] = true;
    }

    public void Dispose() => Input.Dispose();
}

/// <summary>What a block-skipping comparison did.</summary>
internal sealed class Stats
{
    public long BlocksTotal, BlocksSkipped, BlocksDecompressed, Segments;
    public double SkipRatio, PlanSec, DiffSec, SkipSec;
}

/// <summary>
/// .uwvz どうしのテキストの比較。先頭と末尾で同じ場所に続いた同じブロック（MinRun 個以上）は読まずに飛ばし、
/// 残りをテキストの比較にかける（差分・行数は平文どうしを比べたときと同じ）。
/// </summary>
internal sealed class SegmentedDiff
{
    readonly Side _old, _new;
    readonly int _context, _minRun;
    readonly Stats _stats;

    /// <param name="unused">UwvzTextCommand passes false, and nothing gives it a meaning, so it is not read.</param>
    public SegmentedDiff(Side old, Side @new, int context, bool unused, int minRun, Stats stats)
    {
        _old = old;
        _new = @new;
        _context = Math.Max(0, context);
        _minRun = Math.Max(1, minRun);
        _stats = stats;
    }

    /// <summary>Compares; writes a unified diff to output, or only counts when output is null.</summary>
    public TextDiffResult Run(Stream? output)
    {
        var clock = Stopwatch.StartNew();
        UwvzInput a = _old.Input, b = _new.Input;
        bool Same(int i) => a.Layout.Checksums[i] == b.Layout.Checksums[i]
            && a.Layout.Offsets[i + 1] - a.Layout.Offsets[i] == b.Layout.Offsets[i + 1] - b.Layout.Offsets[i]
            && a.BlockLength(i) == b.BlockLength(i);
        int common = a.BlockSize == b.BlockSize ? Math.Min(a.BlockCount, b.BlockCount) : 0;
        int head = 0, tail = 0;
        while (head < common && Same(head)) head++;
        // Blocks at the end are at the same place only when both sides have as many.
        if (head < common && a.BlockCount == b.BlockCount)
            while (tail < common - head && Same(common - 1 - tail)) tail++;

        // 先頭の 1 MiB が両側で同じなら、文字コードも同じに決まる（片側だけ読む）
        var oldText = _old.Text();
        var newText = (head == a.BlockCount && head == b.BlockCount) || (long)head * a.BlockSize >= Side.DetectBytes
            ? _new.Text(oldText.Encoding, oldText.BomLength)
            : _new.Text();
        // UTF-8 にそろえて比べるなら、バイトのブロックは行と重ならない: 全部を比べる
        bool whole = TextInput.NeedsTranscode(oldText, newText);
        if (whole || head < _minRun) head = 0;
        if (whole || tail < _minRun) tail = 0;
        _stats.PlanSec = clock.Elapsed.TotalSeconds;

        // Both sides hold the same bytes in the skipped runs, so their line boundaries are read from
        // the old side only.
        var skip = Stopwatch.StartNew();
        var buffer = new byte[a.BlockSize];
        var (start, headLines) = head > 0 ? Back(head, buffer) : (0, 0);
        var (end, tailLines) = tail > 0 ? Forward(a.BlockCount - tail, buffer) : (-1, 0);
        _stats.SkipSec = skip.Elapsed.TotalSeconds;

        var diff = Stopwatch.StartNew();
        var oldPart = _old.Part(oldText, start, tail > 0 ? end : a.Length);
        var newPart = _new.Part(newText, start, tail > 0 ? end : b.Length);
        var engine = new TextDiffEngine(new TextDiffOptions { PrefixKeepLines = _context });
        TextDiffResult r;
        if (output is null)
        {
            r = engine.Run(oldPart, newPart, new HunkRecorder());
        }
        else
        {
            using var writer = new UnifiedDiffWriter(output, oldPart, newPart, _context, TempPath) { LineOffset = headLines };
            r = engine.Run(oldPart, newPart, writer);
        }
        _stats.DiffSec = diff.Elapsed.TotalSeconds;

        _stats.BlocksTotal = a.BlockCount + b.BlockCount;
        _stats.BlocksSkipped = _old.Unpacked.Count(u => !u) + _new.Unpacked.Count(u => !u);
        _stats.BlocksDecompressed = a.BlocksDecompressed + b.BlocksDecompressed;
        _stats.Segments = oldPart.Length > 0 || newPart.Length > 0 ? 1 : 0;
        _stats.SkipRatio = _stats.BlocksTotal > 0 ? (double)_stats.BlocksSkipped / _stats.BlocksTotal : 0;
        return new TextDiffResult
        {
            OldLines = headLines + r.OldLines + tailLines,
            NewLines = headLines + r.NewLines + tailLines,
            EqualLines = headLines + r.EqualLines + tailLines,
            DeletedLines = r.DeletedLines,
            InsertedLines = r.InsertedLines,
            Changes = r.Changes,
            Fallbacks = r.Fallbacks,
            PeakWindowLines = r.PeakWindowLines,
            // A full read skips the same leading lines as bytes: the skipped run and what the
            // engine skipped of the compared part (the byte order mark is not counted).
            SkippedLines = headLines + r.SkippedLines,
            SkippedBytes = (start > 0 ? start - oldText.BomLength : 0) + r.SkippedBytes,
            OldEncoding = r.OldEncoding,
            NewEncoding = r.NewEncoding,
            Transcoded = r.Transcoded,
            Total = clock.Elapsed,
        };
    }

    /// <summary>
    /// Where the compared part starts when blocks before block are skipped: after the newline that
    /// leaves context whole lines before the line running into block. Also gives the lines before
    /// that place. Blocks without a newline are passed over unread; (0, 0) when there are too few.
    /// </summary>
    (long Offset, long Lines) Back(int block, byte[] buffer)
    {
        var newlines = _old.Input.Layout.Newlines;
        int want = _context + 1;
        for (int j = block - 1; j >= 0; j--)
        {
            if (newlines[j] == 0) continue;
            var text = buffer.AsSpan(0, _old.Block(j, buffer));
            for (int i = text.Length; (i = text[..i].LastIndexOf((byte)'\n')) >= 0;)
            {
                if (--want == 0)
                    return ((long)j * _old.Input.BlockSize + i + 1, Sum(0, j) + text[..i].Count((byte)'\n') + 1);
            }
        }
        return (0, 0);
    }

    /// <summary>
    /// Where the compared part ends when blocks from block on are skipped: after the newline that
    /// ends the line running out of the block before, and context lines more. Also gives the lines
    /// after that place, with a last line that has no newline.
    /// </summary>
    (long Offset, long Lines) Forward(int block, byte[] buffer)
    {
        var input = _old.Input;
        int want = _context + 1;
        for (int j = block; j < input.BlockCount; j++)
        {
            if (input.Layout.Newlines[j] == 0) continue;
            var text = buffer.AsSpan(0, _old.Block(j, buffer));
            for (int at = 0, k; (k = text[at..].IndexOf((byte)'\n')) >= 0;)
            {
                at += k + 1;
                if (--want > 0) continue;
                long offset = (long)j * input.BlockSize + at;
                if (offset == input.Length) return (offset, 0);
                long lines = text[at..].Count((byte)'\n') + Sum(j + 1, input.BlockCount);
                // 改行で終わらない最後の行も 1 行（最後のブロックを見る）
                int last = _old.Block(input.BlockCount - 1, buffer);
                return (offset, buffer[last - 1] == (byte)'\n' ? lines : lines + 1);
            }
        }
        return (input.Length, 0);
    }

    /// <summary>The newlines in the old side's blocks from up to (not including) to.</summary>
    long Sum(int from, int to)
    {
        long n = 0;
        for (int i = from; i < to; i++) n += _old.Input.Layout.Newlines[i];
        return n;
    }

    static string TempPath()
        => Path.Combine(Path.GetTempPath(), $"uvc-hunk-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");
}
