/*
 * Detects, names and opens the text encodings of FileEncoding. Detect reads a byte order mark
 * first, then looks for the zero bytes of BOM-less UTF-16, then checks UTF-8, and between the two
 * Japanese multi-byte encodings prefers EUC-JP only when the bytes are valid EUC-JP (Shift_JIS
 * text rarely is). Parse accepts the normalised names and the display names that Name gives.
 */
using System.Text;

namespace UwDiff.Core;

public static class TextEncodings
{
    static TextEncodings() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// The encoding of a file whose first bytes are head; whole tells that head is the whole file
    /// (so a cut multi-byte character at its end is an error). bomLength is the length of the byte
    /// order mark found, 0 without one.
    /// </summary>
    public static FileEncoding Detect(ReadOnlySpan<byte> head, bool whole, out int bomLength)
    {
        if (head.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) { bomLength = 3; return FileEncoding.Utf8; }
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) { bomLength = 2; return FileEncoding.Utf16Le; }
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) { bomLength = 2; return FileEncoding.Utf16Be; }
        bomLength = 0;
        if (Utf16Order(head) is { } utf16) return utf16;
        if (Utf8Errors(head, whole) == 0) return FileEncoding.Utf8;
        return EucErrors(head, whole) == 0 ? FileEncoding.EucJp : FileEncoding.Cp932;
    }

    /// <summary>
    /// BOM-less UTF-16: text in other encodings has no NUL bytes, while in UTF-16 every ASCII
    /// character (newlines included) leaves one, nearly always on the same side of its pair.
    /// </summary>
    static FileEncoding? Utf16Order(ReadOnlySpan<byte> head)
    {
        int pairs = Math.Min(head.Length, 1 << 16) / 2, even = 0, odd = 0;
        for (int i = 0; i < pairs * 2; i += 2)
        {
            if (head[i] == 0) even++;
            if (head[i + 1] == 0) odd++;
        }
        if ((even + odd) * 200 < pairs) return null;
        if (odd > 4 * even) return FileEncoding.Utf16Le;
        if (even > 4 * odd) return FileEncoding.Utf16Be;
        return null;
    }

    static int Utf8Errors(ReadOnlySpan<byte> s, bool whole)
    {
        int errors = 0;
        for (int i = 0; i < s.Length;)
        {
            byte b = s[i];
            if (b < 0x80) { i++; continue; }
            int n = b is >= 0xC2 and <= 0xDF ? 1 : b is >= 0xE0 and <= 0xEF ? 2 : b is >= 0xF0 and <= 0xF4 ? 3 : -1;
            if (n < 0) { errors++; i++; continue; }
            int k = 1;
            while (k <= n && i + k < s.Length && (s[i + k] & 0xC0) == 0x80) k++;
            // A character cut by the end of a partial head is not an error.
            if (k <= n && (i + k < s.Length || whole)) errors++;
            i += k;
        }
        return errors;
    }

    static int EucErrors(ReadOnlySpan<byte> s, bool whole)
    {
        int errors = 0;
        for (int i = 0; i < s.Length;)
        {
            byte b = s[i];
            if (b < 0x80) { i++; continue; }
            int n = b == 0x8F ? 2 : b == 0x8E || b is >= 0xA1 and <= 0xFE ? 1 : -1;
            if (n < 0) { errors++; i++; continue; }
            if (i + n >= s.Length) { if (whole) errors++; break; }
            for (int k = 1; k <= n; k++)
                if (s[i + k] is < 0xA1 or > 0xFE) { errors++; break; }
            i += n + 1;
        }
        return errors;
    }

    /// <summary>The byte order mark repeated n times in the encoding, or null when it has none.</summary>
    public static byte[]? Bom(FileEncoding e, int n)
        => e is FileEncoding.Cp932 or FileEncoding.EucJp ? null : Get(e).GetBytes(new string('\uFEFF', n));

    /// <summary>Whether ASCII bytes, and so newlines and spaces, mean themselves (false for UTF-16).</summary>
    public static bool IsAsciiCompatible(FileEncoding e) => e is not (FileEncoding.Utf16Le or FileEncoding.Utf16Be);

    public static Encoding Get(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 => new UTF8Encoding(false),
        FileEncoding.Cp932 => Encoding.GetEncoding(932),
        FileEncoding.EucJp => Encoding.GetEncoding(51932),
        FileEncoding.Utf16Le => new UnicodeEncoding(false, false),
        FileEncoding.Utf16Be => new UnicodeEncoding(true, false),
        _ => throw new ArgumentOutOfRangeException(nameof(e)),
    };

    /// <summary>The name shown for an encoding in summaries; Parse reads it back.</summary>
    public static string Name(FileEncoding e) => e switch
    {
        FileEncoding.Utf8 => "UTF-8",
        FileEncoding.Cp932 => "CP932",
        FileEncoding.EucJp => "EUC-JP",
        FileEncoding.Utf16Le => "UTF-16LE",
        _ => "UTF-16BE",
    };

    /// <summary>
    /// Reads an encoding name: utf8, cp932 (sjis, shift_jis), eucjp, utf16le (utf16), utf16be, in any
    /// case and with or without '-' and '_'. Throws ArgumentException for other names.
    /// </summary>
    public static FileEncoding? Parse(string name)
        => name.ToLowerInvariant().Replace("-", "").Replace("_", "").Trim() switch
        {
            "utf8" => FileEncoding.Utf8,
            "cp932" or "sjis" or "shiftjis" or "windows31j" or "ms932" => FileEncoding.Cp932,
            "eucjp" => FileEncoding.EucJp,
            "utf16le" or "utf16" => FileEncoding.Utf16Le,
            "utf16be" => FileEncoding.Utf16Be,
            _ => throw new ArgumentException($"知らない文字コードです: {name}（utf8・cp932・eucjp・utf16le・utf16be）"),
        };
}
