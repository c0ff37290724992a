/*
 * Reads an archive whose source bytes are split into fixed-size blocks, each compressed on its
 * own, found through the layout's offset table and checked against a per-block checksum. ReadBlock
 * reads, verifies and unpacks one block, optionally through a 64-slot cache. OpenRange wraps this
 * in a forward-only stream that queues block jobs on the thread pool and hands their bytes back in
 * block order. All readers share one file handle through positional reads, so parallel jobs never
 * compete for a file position. Dispose closes that handle, so streams should be finished first.
 */
using System.Buffers;
using System.IO.Hashing;
using Microsoft.Win32.SafeHandles;
using UwView.Pro.Core;

namespace UwVCmp.Core;

/// <summary>
/// .uwvz アーカイブを、圧縮ファイルの sidecar としてではなく
/// そのまま通常ファイルとして差分判定の入力に使う。
///
/// .uwvz はブロックを独立に展開できるので、ブロック単位に読める。
/// </summary>
internal sealed class UwvzInput : IDisposable
{
    public string Path { get; }
    public UwvzLayout Layout { get; }
    public SafeFileHandle Handle { get; }
    public long Length => Layout.SourceLength;
    public int BlockSize => Layout.BlockSize;
    public int BlockCount => Layout.BlockCount;

    private UwvzInput(string path, UwvzLayout layout)
    {
        Path = path;
        Layout = layout;
        // Reads go through RandomAccess with explicit offsets, so this handle never needs seeking
        // and can serve several threads at once.
        Handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, FileOptions.None);
    }

    public static bool LooksLikeUwvz(string path)
        => path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)
            && UwvzLayout.IsCurrentVersion(path);

    /// <summary>
    /// The layout reader returns null for a broken or other-version archive, and that null becomes
    /// an exception here.
    /// </summary>
    public static UwvzInput Open(string path)
        => new(path, UwvzLayout.Read(path)
            ?? throw new InvalidDataException(".uwvz を読めません（版が違うか壊れている）: " + path));

    /// <summary>
    /// Only the last block can be short: with Length 10,000 and BlockSize 4,096, block 2 gives
    /// min(4096, 10000 - 8192) = 1808. The long cast keeps i * BlockSize from overflowing int.
    /// </summary>
    public int BlockLength(int i)
        => (int)Math.Min(BlockSize, Length - (long)i * BlockSize);

    /// <summary>
    /// 第 i ブロックを展開する。まず checksum を確認し、
    /// それから Zstd 展開して長さを確かめる。
    /// </summary>
    public int ReadBlock(int i, byte[] dst, bool useCache = true)
    {
        // 任意順の random access ではスロットの衝突が大きいので素通しする
        if (!useCache)
        {
            return ReadBlockUncached(i, dst);
        }

        // The cache is direct-mapped, so blocks 3 and 67 share slot 3 and evict each other. The
        // lock covers only slot access, and unpacking runs outside it.
        var slot = i % CacheSlots;
        lock (_cacheGate)
        {
            var (blk, sdata, slen) = _cache[slot];
            // A default slot holds block 0 with null data, so the null test keeps block 0 from
            // matching an empty slot.
            if (sdata != null && blk == i)
            {
                sdata.AsSpan(0, slen).CopyTo(dst);
                return slen;
            }
        }

        var length = ReadBlockUncached(i, dst);
        // The cache keeps its own copy because dst belongs to the caller, who may reuse or return
        // it.
        var copy = dst.AsSpan(0, length).ToArray();
        lock (_cacheGate)
        {
            _cache[slot] = (i, copy, length);
        }

        return length;
    }

    private const int CacheSlots = 64;
    private readonly (int blk, byte[]? data, int len)[] _cache = new (int, byte[]?, int)[CacheSlots];
    private readonly object _cacheGate = new();

    /// <summary>
    /// ブロック展開には 1 スレッドに 1 本の展開器を持たせ、
    /// 作り直さずに使い回す。
    /// </summary>
    private static readonly ThreadLocal<ZstdBlockDecompressor> Dec = new(() => new ZstdBlockDecompressor());

    /// <summary>
    /// These counters are bumped with Interlocked because block jobs run on several threads.
    /// </summary>
    public long BlocksDecompressed;
    public long CompressedBytesRead;

    private int ReadBlockUncached(int i, byte[] dst)
    {
        // Block i's compressed bytes run from Offsets[i] up to Offsets[i + 1], so the table needs
        // an entry past the last block.
        var s = Layout.Offsets[i];
        var len = (int)(Layout.Offsets[i + 1] - s);

        // The rented array may be longer than len, so only its first len bytes are used.
        var compressed = ArrayPool<byte>.Shared.Rent(len);
        try
        {
            // ブロックは短い読みもあり得るので 1 回では終わらない
            var got = 0;
            while (got < len)
            {
                var r = RandomAccess.Read(Handle, compressed.AsSpan(got, len - got), s + got);
                if (r <= 0)
                {
                    throw new EndOfStreamException(".uwvz が途中で切れています: " + Path);
                }

                got += r;
            }

            // checksum 確認は必ず展開より先
            var h = XxHash3.HashToUInt64(compressed.AsSpan(0, len));
            if (h != Layout.Checksums[i])
            {
                throw new InvalidDataException($".uwvz のブロック {i} が壊れています（checksum 不一致）: {Path}");
            }

            // dst must hold at least BlockSize bytes. Comparing the result with BlockLength
            // catches a block that unpacks to the wrong size.
            var res = Dec.Value!.Unwrap(compressed.AsSpan(0, len), dst.AsSpan(0, BlockSize));
            if (res != BlockLength(i))
            {
                throw new InvalidDataException($".uwvz のブロック {i} の長さが合いません: {Path}");
            }

            Interlocked.Increment(ref BlocksDecompressed);
            Interlocked.Add(ref CompressedBytesRead, len);
            return res;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(compressed);
        }
    }

    /// <summary>
    /// 連続したバイト範囲を、必要なブロックをブロック単位で
    /// 順に引き当てながら流す。先読みはブロック単位のジョブで行う。
    /// </summary>
    public Stream OpenRange(long start, long end, int ahead = 0)
        => new RangeStream(this, start, end, ahead > 0 ? ahead : Math.Max(2, Environment.ProcessorCount));

    /// <summary>連続範囲を丸ごと 1 つの byte[] に欲しいとき。</summary>
    public byte[] ReadBytes(long start, long end)
    {
        var buf = new byte[end - start];
        // With ahead 1, only one block job is queued at a time, and that job uses the cache.
        using var s = OpenRange(start, end, ahead: 1);
        s.ReadExactly(buf);
        return buf;
    }

    private sealed class RangeStream : Stream
    {
        private readonly UwvzInput _u;
        private readonly long _end;
        private long _pos;
        private int _nextBlock;
        private readonly int _lastBlock;
        private readonly int _ahead;
        private readonly Queue<Task<(byte[] Buf, int Len)>> _inflight = new();
        private byte[]? _cur;
        private int _curLen, _curOff;
        private long _curBase;

        public RangeStream(UwvzInput u, long start, long end, int ahead)
        {
            _u = u;
            _pos = start;
            _end = end;
            _ahead = ahead;
            _nextBlock = (int)(start / u.BlockSize);
            // For start 5000, end 9000 and BlockSize 4096, blocks 1 through 2 are needed. An empty
            // range puts _lastBlock below _nextBlock, so nothing is queued.
            _lastBlock = end > start ? (int)((end - 1) / u.BlockSize) : _nextBlock - 1;
            Fill();
        }

        private void Fill()
        {
            // At most _ahead jobs are pending. Each job rents its own buffer, and the stream owns
            // it until it is returned.
            while (_inflight.Count < _ahead && _nextBlock <= _lastBlock)
            {
                var b = _nextBlock++;
                _inflight.Enqueue(Task.Run(() =>
                {
                    var buf = ArrayPool<byte>.Shared.Rent(_u.BlockSize);
                    // With parallel prefetch, many blocks would collide in the cache slots, so
                    // caching is used only for single-depth streaming.
                    var len = _u.ReadBlock(b, buf, useCache: _ahead == 1);
                    return (buf, len);
                }));
            }
        }

        public override int Read(Span<byte> buffer)
        {
            if (_pos >= _end || buffer.Length == 0)
            {
                return 0;
            }

            // Jobs are taken in queue order, so blocks come out in sequence even though they are
            // unpacked in parallel.
            if (_cur == null || _curOff >= _curLen)
            {
                if (_cur != null)
                {
                    ArrayPool<byte>.Shared.Return(_cur);
                }

                _cur = null;
                if (_inflight.Count == 0)
                {
                    return 0;
                }

                // This waits for the job to finish and rethrows its checksum or length error to
                // the reader.
                var (buf, len) = _inflight.Dequeue().GetAwaiter().GetResult();
                // Refilling right after taking a job keeps the prefetch queue full.
                Fill();
                // Only the first block starts mid-block. With _pos 5000 and BlockSize 4096,
                // blockStart is 4096 and rel is 904. Later blocks start at offset 0.
                var blockStart = _pos - _pos % _u.BlockSize;
                var rel = (int)(_pos - blockStart);
                _cur = buf;
                _curBase = blockStart;
                _curOff = rel;
                // This clips the final block at _end. With end 9000, block 2 starts at 8192, so
                // only 808 bytes are served.
                _curLen = (int)Math.Min(len, _end - blockStart);
            }

            // Each call returns at most the rest of the current block, so callers such as
            // ReadExactly must loop.
            var n = Math.Min(buffer.Length, _curLen - _curOff);
            _cur.AsSpan(_curOff, n).CopyTo(buffer);
            _curOff += n;
            _pos += n;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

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
            if (disposing)
            {
                // Disposal waits for pending jobs so their buffers go back to the pool. Errors
                // from those jobs are ignored here.
                while (_inflight.Count > 0)
                {
                    try
                    {
                        ArrayPool<byte>.Shared.Return(_inflight.Dequeue().GetAwaiter().GetResult().Buf);
                    }
                    catch
                    {
                    }
                }

                if (_cur != null)
                {
                    ArrayPool<byte>.Shared.Return(_cur);
                    _cur = null;
                }
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Streams from OpenRange read through this handle, so they should be disposed before it.
    /// </summary>
    public void Dispose()
    {
        Handle.Dispose();
    }
}
