/*
 * Stand-in for the maker's shared library (UwView.Core): recognises compressed inputs from their
 * first bytes and name, opens their unpacked content, and names them.
 */
using System.IO.Compression;

namespace UwView.Core;

public enum CompressedKind
{
    None,
    Gzip,
}

public static class CompressedFormats
{
    /// <summary>The kind the head bytes (up to 16) and the file name show; None for plain files.</summary>
    public static CompressedKind Sniff(ReadOnlySpan<byte> head, string name)
        => head.Length >= 2 && head[0] == 0x1F && head[1] == 0x8B ? CompressedKind.Gzip : CompressedKind.None;

    /// <summary>The unpacked content of the file.</summary>
    public static Stream Open(string path, CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => new GZipStream(File.OpenRead(path), CompressionMode.Decompress),
        _ => throw new NotSupportedException("圧縮の形式が分かりません: " + path),
    };

    /// <summary>The name of the unpacked file (a.txt.gz gives a.txt).</summary>
    public static string PlainPath(string name, CompressedKind kind)
        => kind == CompressedKind.Gzip && name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name;

    /// <summary>The kind's name for people.</summary>
    public static string Name(CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => "gzip",
        _ => "",
    };
}

public static class CompressedInput
{
    /// <summary>A guess of the unpacked size (for progress), or 0 when unknown.</summary>
    public static long GuessPlainSize(string path) => 0;
}
