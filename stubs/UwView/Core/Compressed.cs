/*
 * Stand-in for the maker's shared library (UwView.Core): recognises compressed inputs from their
 * first bytes and name, opens their unpacked content, and names them. gzip comes from its magic
 * bytes and is unpacked by the BCL; zstd from its magic bytes, unpacked by ZstdSharp.Port; zip
 * from its magic bytes and a .zip name (so Office files, jars and the like stay whole), unpacked
 * by the BCL when it holds exactly one file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using ZstdSharp;

namespace UwView.Core;

public enum CompressedKind
{
    None,
    Gzip,
    Zstd,
    Zip,
}

public static class CompressedFormats
{
    /// <summary>The kind the head bytes (up to 16) and the file name show; None for plain files.</summary>
    public static CompressedKind Sniff(ReadOnlySpan<byte> head, string name)
    {
        if (head.StartsWith((ReadOnlySpan<byte>)[0x1F, 0x8B])) return CompressedKind.Gzip;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x28, 0xB5, 0x2F, 0xFD])) return CompressedKind.Zstd;
        if ((head.StartsWith("PK\x03\x04"u8) || head.StartsWith("PK\x05\x06"u8))
            && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return CompressedKind.Zip;
        return CompressedKind.None;
    }

    /// <summary>The unpacked content of the file.</summary>
    public static Stream Open(string path, CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => new GZipStream(File.OpenRead(path), CompressionMode.Decompress),
        CompressedKind.Zstd => new DecompressionStream(File.OpenRead(path)),
        CompressedKind.Zip => OpenZip(path),
        _ => throw new NotSupportedException("圧縮の形式が分かりません: " + path),
    };

    /// <summary>The name of the unpacked file (a.txt.gz gives a.txt).</summary>
    public static string PlainPath(string name, CompressedKind kind)
    {
        string ext = kind switch { CompressedKind.Gzip => ".gz", CompressedKind.Zstd => ".zst", CompressedKind.Zip => ".zip", _ => "" };
        return ext.Length > 0 && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? name[..^ext.Length] : name;
    }

    /// <summary>The kind's name for people.</summary>
    public static string Name(CompressedKind kind) => kind switch
    {
        CompressedKind.Gzip => "gzip",
        CompressedKind.Zstd => "zstd",
        CompressedKind.Zip => "zip",
        _ => "",
    };

    /// <summary>The one file of a zip; a zip holding none or several is refused.</summary>
    internal static ZipArchiveEntry OnlyFile(ZipArchive zip, string path)
    {
        var files = zip.Entries.Where(e => e.Name.Length > 0).ToList();
        return files.Count == 1 ? files[0]
            : throw new InvalidDataException($"zip の中のファイルが {files.Count} 本です（1 本だけ入った zip を比べられます）: {path}");
    }

    static Stream OpenZip(string path)
    {
        var zip = ZipFile.OpenRead(path);
        try { return new ZipEntryStream(zip, OnlyFile(zip, path).Open()); }
        catch { zip.Dispose(); throw; }
    }

    /// <summary>An entry's stream that closes its archive with it.</summary>
    sealed class ZipEntryStream(ZipArchive zip, Stream inner) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) { inner.Dispose(); zip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

public static class CompressedInput
{
    /// <summary>
    /// A guess of the unpacked size (for progress), or 0 when unknown: gzip's trailer (the size
    /// modulo 4 GiB), the size a zstd frame header records, or the zip entry's size.
    /// </summary>
    public static long GuessPlainSize(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[18];
            int n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            switch (CompressedFormats.Sniff(head[..n], path))
            {
                case CompressedKind.Gzip when fs.Length >= 18:
                    Span<byte> tail = stackalloc byte[4];
                    fs.Position = fs.Length - 4;
                    fs.ReadExactly(tail);
                    return BinaryPrimitives.ReadUInt32LittleEndian(tail);
                case CompressedKind.Zstd when n >= 6:
                    // The first frame's header: descriptor, window byte unless single-segment,
                    // dictionary id, then the content size in 0 (unknown), 1, 2 (+256), 4 or 8 bytes.
                    int fhd = head[4], single = (fhd >> 5) & 1;
                    int at = 5 + (1 - single) + (fhd & 3) switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
                    int size = (fhd >> 6) switch { 0 => single, 1 => 2, 2 => 4, _ => 8 };
                    if (size == 0 || at + size > n) return 0;
                    long plain = (long)BinaryPrimitives.ReadUInt64LittleEndian([.. head.Slice(at, size), .. new byte[8 - size]]);
                    return size == 2 ? plain + 256 : Math.Max(plain, 0);
                case CompressedKind.Zip:
                    fs.Position = 0;
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                        return CompressedFormats.OnlyFile(zip, path).Length;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException) { }
        return 0;
    }
}
