/*
 * Stand-in for the maker's .uwvz reading library (UwView.Pro.Core). Placeholder until issue 5.
 */
namespace UwView.Pro.Core;

public sealed class UwvzLayout
{
    public long SourceLength { get; init; }
    public int BlockSize { get; init; }
    public int BlockCount { get; init; }
    public IReadOnlyList<long> Offsets { get; init; } = [];
    public IReadOnlyList<ulong> Checksums { get; init; } = [];
    public long Mtime { get; init; }

    public static bool IsCurrentVersion(string path) => throw new NotImplementedException("issue 5");

    public static UwvzLayout? Read(string path) => throw new NotImplementedException("issue 5");
}

public sealed class ZstdBlockDecompressor
{
    public int Unwrap(ReadOnlySpan<byte> source, Span<byte> destination) => throw new NotImplementedException("issue 5");
}

public sealed record SidecarSource(string Name, string? SourceMtime, long LogicalOffset, long LogicalLength);

public sealed class SidecarMetadata
{
    public IReadOnlyList<SidecarSource>? Sources { get; init; }

    public static SidecarMetadata? Read(string path) => throw new NotImplementedException("issue 5");
}
