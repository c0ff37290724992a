/*
 * Finds the leading lines that two byte streams share and returns replacement streams that start a
 * few lines before the first difference. Skip reads same-sized chunks from both streams at once
 * and keeps only the chunks still needed as blocks. It recycles freed buffers through a stack and
 * can note every 1024th line start. When a chunk differs or a stream ends, FindBoundary finds
 * where replay must begin. SegmentStream then replays the buffered bytes before it reads on from
 * the source stream, which it owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UwDiff.Core.Text;

// Reads two streams in step and skips the leading lines they share. The old
// stream is read on a pool thread while the new one is read on the caller's,
// in chunks that grow up to chunkBytes. The chunks that still hold the kept
// lines before the first difference are replayed, followed by the rest of
// each stream.
internal static class CommonPrefix
{
    // Line starts are recorded every SeedStride lines.
    const int SeedStride = 1024;

    // chunkBytes caps the adaptive chunks, which start at 64 KiB or less.
    public static Result Skip(Stream so, Stream sn, int chunkBytes, int keepLines, bool record, Action<long>? progress, CancellationToken ct)
    {
        // One more newline than context lines is needed: with keepLines 3, keep is 4, and the
        // fourth newline before the difference ends the last skipped line, leaving three whole
        // lines plus the differing one. Negative values count as zero.
        int keep = Math.Max(0, keepLines) + 1;
        var retained = new List<Block>();
        // Buffers that must stay alive travel with their block and return here
        // once it has been released.
        var free = new Stack<byte[]>();
        int size;
        // The top pooled buffer is reused only if it is at least the current size; otherwise a
        // fresh uninitialised array is allocated, and only the filled count is ever looked at.
        byte[] Take() => free.Count > 0 && free.Peek().Length >= size ? free.Pop() : GC.AllocateUninitializedArray<byte>(size, pinned: false);

        var starts = record ? new List<long> { 0 } : null;
        long offset = 0, lines = 0;
        // Each step multiplies by 16 and caps: with chunkBytes of 64 MiB the sizes run 64 KiB, 1
        // MiB, 16 MiB, 64 MiB.
        size = Math.Min(chunkBytes, 65536);
        byte[] a, b;
        int oldCount, newCount, equal;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            a = Take();
            b = Take();
            var reading = Task.Run(() => Fill(so, a, size));
            newCount = Fill(sn, b, size);
            // Waits for the old stream's chunk; a read failure on the pool thread is rethrown
            // here.
            oldCount = reading.GetAwaiter().GetResult();
            if (progress is not null)
                progress(offset * 2 + oldCount + newCount);
            int both = Math.Min(oldCount, newCount);
            equal = a.AsSpan(0, both).CommonPrefixLength(b.AsSpan(0, both));
            // A full chunk that matches to its very last byte may continue into
            // the next one; everything else ends the common prefix right there,
            // and the next chunk simply stays unread.
            if (equal != size || oldCount != size || newCount != size)
                break;
            // a and b are identical here, so only a is scanned and kept for the replay of both
            // streams, and b goes straight back to the pool.
            int newlines = Count(a.AsSpan(0, oldCount), offset, lines, starts);
            retained.Add(new(a, oldCount, offset, lines, newlines));
            free.Push(b);
            offset += oldCount;
            lines += newlines;
            // Chunks before the last Keep newlines can no longer hold the start
            // of the first kept line.
            Trim(retained, keep, free);

            // Reading much further pays once the streams are genuinely large.
            if (size < chunkBytes)
            {
                size = Math.Min(chunkBytes, size * 16);
                // Pooled buffers are now smaller than size and could never satisfy Take, so they
                // are dropped; retained blocks keep their own arrays.
                free.Clear();
            }
        }

        // Only the matching part of the last chunk may hold the start of the
        // first kept line.
        Block cur = new(a, equal, offset, lines, 0);
        // The replay starts after the Keep'th newline before the first
        // differing byte.
        var (block, at) = FindBoundary(retained, cur, keep);
        var old = new List<ArraySegment<byte>>();
        var @new = new List<ArraySegment<byte>>();
        long restOld, restLines;
        if (at < 0)
        {
            // Fewer than Keep newlines precede the difference, so everything
            // read so far is replayed.
            restOld = 0;
            // restLines of zero also makes want zero below, so every recorded line start is
            // removed.
            restLines = 0;
            foreach (Block r in retained)
            {
                old.Add(new(r.Data, 0, r.Length));
                @new.Add(new(r.Data, 0, r.Length));
            }
            // The last chunk is replayed in full from each stream, including bytes past the
            // difference and unequal tails when one stream ended early.
            old.Add(new(a, 0, oldCount));
            @new.Add(new(b, 0, newCount));
        }
        else
        {
            // Absolute offset of the first kept byte, the same in both streams: a block at offset
            // 131072 with at 99 gives 131172.
            restOld = block.Offset + at + 1;
            restLines = block.LinesBefore + block.Data.AsSpan(0, at + 1).Count((byte)'\n');
            // When the boundary lies in the last chunk, each stream resumes from its own buffer
            // right after it; a and b agree there because at is below equal.
            if (block == cur)
            {
                old.Add(new(a, at + 1, oldCount - at - 1));
                @new.Add(new(b, at + 1, newCount - at - 1));
            }
            else
            {
                bool after = false;
                foreach (Block r in retained)
                {
                    if (r == block)
                    {
                        after = true;
                        old.Add(new(r.Data, at + 1, r.Length - at - 1));
                        @new.Add(new(r.Data, at + 1, r.Length - at - 1));
                    }
                    else if (after)
                    {
                        old.Add(new(r.Data, 0, r.Length));
                        @new.Add(new(r.Data, 0, r.Length));
                    }
                }
                old.Add(new(a, 0, oldCount));
                @new.Add(new(b, 0, newCount));
            }
        }
        // The last scan covers the last chunk's matched bytes up to the first kept byte; restOld
        // minus offset is negative when the boundary lies in an earlier block, so the length is
        // clamped between 0 and equal.
        if (starts is not null)
        {
            // Line starts inside the matching part of the last chunk, up to the
            // end of the skipped lines.
            if (restLines > 0)
                Count(a.AsSpan(0, (int)Math.Max(0, Math.Min(equal, restOld - offset))), offset, lines, starts);
            // Only the starts that lie within the skipped lines are kept.
            int want = (int)((restLines + SeedStride - 1) / SeedStride);
            if (starts.Count > want)
                starts.RemoveRange(want, starts.Count - want);
        }
        // Each stream replays its segments, then reads on from its source, which stands right
        // after the last chunk read, so no byte is lost or repeated.
        return new(new SegmentStream(old, so), new SegmentStream(@new, sn), restOld, restLines, starts);
    }

    // Reads until the buffer holds size bytes or the stream ends.
    static int Fill(Stream s, byte[] buf, int size)
    {
        // Read may return fewer bytes than asked, so a count below size means the stream ended.
        int n = 0;
        while (n < size)
        {
            int m = s.Read(buf, n, size - n);
            if (m == 0)
                break;
            n += m;
        }
        return n;
    }

    static int Count(ReadOnlySpan<byte> span, long offset, long lines, List<long>? starts)
    {
        if (starts is null)
            return span.Count((byte)'\n');
        int n = 0, start = 0;
        while (true)
        {
            int i = span.Slice(start).IndexOf((byte)'\n');
            if (i < 0)
                break;
            start += i + 1;
            n++;
            if ((lines + n) % SeedStride == 0)
                starts.Add(offset + start);
        }
        return n;
    }

    // Releases leading blocks while the blocks after them still hold at least
    // Keep newlines.
    static void Trim(List<Block> retained, int keep, Stack<byte[]> free)
    {
        // The first block always stays. With keep 4 and newline counts 5, 2, 3, the later blocks
        // hold 5, so the first is released; then only 3 follow the new first block, and trimming
        // stops.
        while (retained.Count > 1)
        {
            long after = 0;
            for (int i = 1; i < retained.Count; i++)
                after += retained[i].Newlines;
            if (after >= keep)
            {
                free.Push(retained[0].Data);
                retained.RemoveAt(0);
            }
            else
                break;
        }
    }

    // Scans right to left, from inside the chunk at hand towards the front, for
    // the Keep'th newline: the block and position where the first kept line
    // begins: the byte after that newline.
    static (Block, int) FindBoundary(List<Block> retained, Block cur, int keep)
    {
        // want counts the newlines still to pass; k equal to retained.Count stands for cur,
        // searched first, then the retained blocks from last to first.
        int want = keep;
        for (int k = retained.Count; k >= 0; k--)
        {
            Block b = k == retained.Count ? cur : retained[k];
            ReadOnlySpan<byte> s = b.Data.AsSpan(0, b.Length);
            while (true)
            {
                int i = s.LastIndexOf((byte)'\n');
                if (i < 0)
                    break;
                if (--want == 0)
                    return (b, i);
                s = s.Slice(0, i);
            }
        }
        // Fewer newlines than will be shown: replay everything read and read
        // the rest for real.
        return (null!, -1);
    }

    internal sealed record Result(Stream Old, Stream New, long Bytes, long Lines, List<long>? LineStarts);

    /// <summary>
    /// Offset is the stream position of Data[0], LinesBefore the newlines before it, Newlines those
    /// within Length; Trim reads Newlines.
    /// </summary>
    sealed record Block(byte[] Data, int Length, long Offset, long LinesBefore, int Newlines);
}

// Replays a list of byte ranges and then continues reading from the source.
internal sealed class SegmentStream : Stream
{
    readonly List<ArraySegment<byte>> _segments;
    readonly Stream _rest;
    int _seg, _pos;

    public SegmentStream(List<ArraySegment<byte>> segments, Stream rest)
    {
        _segments = segments;
        _rest = rest;
    }

    public override int Read(Span<byte> buffer)
    {
        // Used-up and empty segments are stepped over; one call returns bytes from one segment at
        // most, so reads can come back short.
        while (_seg < _segments.Count)
        {
            ArraySegment<byte> a = _segments[_seg];
            if (_pos < a.Count)
            {
                int n = Math.Min(buffer.Length, a.Count - _pos);
                a.AsSpan(_pos, n).CopyTo(buffer);
                _pos += n;
                return n;
            }
            _seg++;
            _pos = 0;
        }
        return _rest.Read(buffer);
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Disposing this stream also disposes the source it continues into.
        if (disposing)
            _rest.Dispose();
        base.Dispose(disposing);
    }
}
