/*
 * One side of a text comparison: a name, a way to open its bytes, their encoding and byte order
 * mark, and whether those bytes are the file's own. Both sides are brought to UTF-8 when their
 * encodings differ or either is UTF-16; otherwise their bytes are compared as they are.
 */
using System.Text;

namespace UwDiff.Core.Text;

public sealed class TextInput
{
    readonly Func<Stream> _open;

    public TextInput(string name, Func<Stream> open, FileEncoding encoding, int bomLength, bool physical, long length)
    {
        Name = name;
        _open = open;
        Encoding = encoding;
        BomLength = bomLength;
        Physical = physical;
        Length = length;
    }

    /// <summary>The name shown in headers and summaries.</summary>
    public string Name { get; }
    public FileEncoding Encoding { get; }
    /// <summary>Bytes of the byte order mark, skipped before the text.</summary>
    public int BomLength { get; }
    /// <summary>The bytes are the file's own (a plain file), so byte offsets are file offsets.</summary>
    public bool Physical { get; }
    /// <summary>Approximate size in bytes, for progress.</summary>
    public long Length { get; }

    /// <summary>Whether a pair of inputs is compared as UTF-8 instead of as their own bytes.</summary>
    public static bool NeedsTranscode(TextInput a, TextInput b)
        => a.Encoding != b.Encoding || !TextEncodings.IsAsciiCompatible(a.Encoding) || !TextEncodings.IsAsciiCompatible(b.Encoding);

    /// <summary>The text's bytes after the byte order mark, as UTF-8 when transcode is set.</summary>
    public Stream OpenCompared(bool transcode)
    {
        var s = _open();
        try
        {
            Span<byte> skip = stackalloc byte[4];
            if (BomLength > 0) s.ReadExactly(skip[..BomLength]);
        }
        catch
        {
            s.Dispose();
            throw;
        }
        return transcode ? System.Text.Encoding.CreateTranscodingStream(s, TextEncodings.Get(Encoding), new UTF8Encoding(false)) : s;
    }
}
