/*
 * The settings of one text comparison, and how two lines are judged equal: by their bytes, or with
 * line ends, runs of blanks, all blanks or ASCII case left out (-strict-eol, -b, -w, -i). Equal
 * lines get equal 64-bit hashes, which is all the engine keeps of a line.
 */
namespace UwDiff.Core.Text;

public sealed class TextDiffOptions
{
    /// <summary>Record the start of every 1024th line for a saved line index.</summary>
    public bool RecordLineIndex { get; init; }
    /// <summary>Lines kept before the first difference when the common prefix is skipped.</summary>
    public int PrefixKeepLines { get; init; } = 3;
    public bool SkipCommonPrefix { get; init; } = true;
    public LineCompare Compare { get; init; } = new();
    /// <summary>Called with (bytes done, bytes total) while the inputs are read.</summary>
    public Action<long, long>? Progress { get; init; }
}

public sealed class LineCompare
{
    /// <summary>CRLF and LF, and a missing last newline, count as the same line end.</summary>
    public bool IgnoreEol { get; init; } = true;
    /// <summary>-b: a run of blanks counts as one, and blanks at either end of a line do not count.</summary>
    public bool IgnoreSpaceChange { get; init; }
    /// <summary>-w: blanks do not count at all.</summary>
    public bool IgnoreAllSpace { get; init; }
    /// <summary>-i: ASCII letters compare without case.</summary>
    public bool IgnoreCase { get; init; }

    static bool Blank(byte b) => b is (byte)' ' or (byte)'\t' or (byte)'\v' or (byte)'\f';

    /// <summary>
    /// The hash of a line without its '\n'; newline tells whether it had one. cp932 keeps the
    /// second byte of a Shift_JIS character from being read as an ASCII letter.
    /// </summary>
    internal ulong Hash(ReadOnlySpan<byte> line, bool newline, bool cp932)
    {
        const ulong Prime = 1099511628211;
        ulong h = 14695981039346656037;
        if (IgnoreEol && line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
        if (!IgnoreSpaceChange && !IgnoreAllSpace && !IgnoreCase)
        {
            foreach (byte b in line) h = (h ^ b) * Prime;
        }
        else
        {
            bool pending = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                byte b = line[i];
                if (cp932 && b is >= 0x81 and <= 0x9F or >= 0xE0 and <= 0xFC && i + 1 < line.Length)
                {
                    if (pending && any) h = (h ^ (byte)' ') * Prime;
                    pending = false;
                    any = true;
                    h = (h ^ b) * Prime;
                    h = (h ^ line[++i]) * Prime;
                    continue;
                }
                if ((IgnoreSpaceChange || IgnoreAllSpace) && Blank(b))
                {
                    pending = true;
                    continue;
                }
                if (pending && any && !IgnoreAllSpace) h = (h ^ (byte)' ') * Prime;
                pending = false;
                any = true;
                if (IgnoreCase && b is >= (byte)'A' and <= (byte)'Z') b += 32;
                h = (h ^ b) * Prime;
            }
        }
        if (!IgnoreEol) h = (h ^ (newline ? 0x100UL : 0x200UL)) * Prime;
        return h;
    }
}
