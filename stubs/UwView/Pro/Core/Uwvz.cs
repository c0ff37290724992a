/*
 * Stand-in for the maker's .uwvz reading library (UwView.Pro.Core): the layout of a .uwvz
 * archive, the list of sources packed into it, and the unpacking of one zstd block.
 *
 * The layout (all numbers little-endian, strings as BinaryWriter writes them):
 *   "UWVZ", int32 version (1), int32 block size, int32 block count, int64 source length,
 *   int64 mtime (UTC ticks, 0 = none),
 *   int32 source count, then per source: string name, int64 logical offset, int64 logical length,
 *   string source mtime (ISO 8601, "" = none),
 *   int64 offsets[block count + 1] (where each compressed block starts in the file, then its end),
 *   uint64 checksums[block count] (XxHash3 of each compressed block),
 *   int32 newlines[block count] ('\n' bytes in each unpacked block),
 *   then the compressed blocks.
 * The source bytes are the sources one after another, cut into blocks of the block size (only the
 * last block is shorter), each compressed with zstd on its own. UwvzWriter writes this layout.
 */
using System.Buffers.Binary;
using System.Text;
using ZstdSharp;

namespace UwView.Pro.Core;

public sealed class UwvzLayout
{
    internal static ReadOnlySpan<byte> Magic => "UWVZ"u8;
    internal const int Version = 1;

    public long SourceLength { get; init; }
    public int BlockSize { get; init; }
    public int BlockCount { get; init; }
    public IReadOnlyList<long> Offsets { get; init; } = [];
    public IReadOnlyList<ulong> Checksums { get; init; } = [];
    /// <summary>The number of '\n' bytes in each unpacked block.</summary>
    public IReadOnlyList<int> Newlines { get; init; } = [];
    public long Mtime { get; init; }

    /// <summary>Whether the file starts with the mark and version this reader knows.</summary>
    public static bool IsCurrentVersion(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            Span<byte> head = stackalloc byte[8];
            return s.ReadAtLeast(head, 8, false) == 8 && head[..4].SequenceEqual(Magic)
                && BinaryPrimitives.ReadInt32LittleEndian(head[4..]) == Version;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The layout, or null when the file is not a readable .uwvz of this version.</summary>
    public static UwvzLayout? Read(string path) => Parse(path)?.Layout;

    /// <summary>Reads the header and tables; null when they are cut short or do not fit together.</summary>
    internal static (UwvzLayout Layout, List<SidecarSource> Sources)? Parse(string path)
    {
        if (!IsCurrentVersion(path)) return null;
        try
        {
            using var s = File.OpenRead(path);
            using var r = new BinaryReader(s, Encoding.UTF8);
            s.Position = 8;
            int blockSize = r.ReadInt32(), blockCount = r.ReadInt32();
            long length = r.ReadInt64(), mtime = r.ReadInt64();
            if (blockSize <= 0 || length < 0 || blockCount != (length + blockSize - 1) / blockSize) return null;
            int sourceCount = r.ReadInt32();
            if (sourceCount < 0) return null;
            var sources = new List<SidecarSource>();
            for (int i = 0; i < sourceCount; i++)
            {
                var source = new SidecarSource(r.ReadString(), null, r.ReadInt64(), r.ReadInt64());
                string time = r.ReadString();
                if (source.LogicalOffset < 0 || source.LogicalLength < 0 || source.LogicalOffset + source.LogicalLength > length) return null;
                sources.Add(source with { SourceMtime = time.Length > 0 ? time : null });
            }
            // 20 bytes of tables per block: a bogus count must not allocate more than the file holds.
            if ((long)blockCount * 20 + 8 > s.Length - s.Position) return null;
            var offsets = new long[blockCount + 1];
            var checksums = new ulong[blockCount];
            var newlines = new int[blockCount];
            for (int i = 0; i <= blockCount; i++) offsets[i] = r.ReadInt64();
            for (int i = 0; i < blockCount; i++) checksums[i] = r.ReadUInt64();
            for (int i = 0; i < blockCount; i++) newlines[i] = r.ReadInt32();
            if (offsets[0] != s.Position || offsets[^1] > s.Length) return null;
            for (int i = 0; i < blockCount; i++)
                if (offsets[i + 1] <= offsets[i] || newlines[i] < 0) return null;
            var layout = new UwvzLayout
            {
                SourceLength = length, BlockSize = blockSize, BlockCount = blockCount, Mtime = mtime,
                Offsets = offsets, Checksums = checksums, Newlines = newlines,
            };
            return (layout, sources);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }
}

/// <summary>Unpacks one zstd block. Not thread-safe: one per thread.</summary>
public sealed class ZstdBlockDecompressor
{
    readonly Decompressor _zstd = new();

    /// <summary>Unpacks source into destination and returns the bytes written.</summary>
    public int Unwrap(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        try
        {
            return _zstd.Unwrap(source, destination);
        }
        catch (ZstdException e)
        {
            throw new InvalidDataException("zstd のブロックを展開できません: " + e.Message, e);
        }
    }
}

/// <summary>One file packed into a .uwvz: its name, time and place in the source bytes.</summary>
public sealed record SidecarSource(string Name, string? SourceMtime, long LogicalOffset, long LogicalLength);

/// <summary>The sources recorded in a .uwvz (kept in its header, not in a separate file).</summary>
public sealed class SidecarMetadata
{
    public IReadOnlyList<SidecarSource>? Sources { get; init; }

    /// <summary>The sources of the .uwvz at path, or null when it cannot be read.</summary>
    public static SidecarMetadata? Read(string path)
        => UwvzLayout.Parse(path) is { } parsed ? new SidecarMetadata { Sources = parsed.Sources } : null;
}
