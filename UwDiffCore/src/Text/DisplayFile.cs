/*
 * Turns an input path into a file that the viewer can show from a byte offset, together with its
 * line index. Prepare first tries a saved index. Otherwise it unpacks office or compressed
 * documents to a temporary file and detects the encoding from the first MiB. Anything not
 * ASCII-compatible is then transcoded into a second temporary file, and the first one is deleted.
 * The returned Path and Offset describe the file that the Index covers.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using UwView.Core.Documents;

namespace UwDiff.Core.Text;

// An input ready to be shown by the viewer: office and compressed documents
// are unpacked to a temporary file, text that is not ASCII-compatible is
// transcoded to UTF-8, everything else is displayed in place.
public sealed class DisplayFile
{
    public required string Path { get; init; }
    public required long Offset { get; init; }
    public required FileEncoding Encoding { get; init; }
    public required LineIndex Index { get; init; }
    /// <summary>
    /// True when Path is a file that Prepare created under tempDir, not the input itself.
    /// </summary>
    public bool Temporary { get; init; }

    public static DisplayFile Prepare(string path, FileEncoding? encoding, bool raw, string tempDir, Action<long, long>? progress = null, CancellationToken ct = default, string? savedIndex = null)
    {
        var probe = InputFile.Probe(path);

        // Fast path for a plain file opened before with a known encoding: the
        // saved index already holds the start offset.
        if (savedIndex is not null && encoding is { } given && !probe.IsOffice && !probe.IsCompressed && LineIndex.Load(savedIndex, path) is { } loaded)
            return new() { Path = path, Offset = loaded.StartOffset, Encoding = given, Index = loaded };

        string display = path;
        bool temporary = false;
        string? utf8 = null;
        try
        {
            // A document is unpacked to plain text before anything else happens.
            if (probe.IsOffice || probe.IsCompressed)
            {
                // A random GUID names the file, and CreateNew fails instead of overwriting an existing
                // one.
                display = System.IO.Path.Combine(tempDir, $"view-{Guid.NewGuid():N}.txt");
                using Stream from = probe.IsOffice ? OfficeText.OpenStream(probe.Source, probe.Office, raw) : probe.OpenContent();
                using (var to = new FileStream(display, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                    from.CopyTo(to, 1 << 20);
                temporary = true;
                // Office text comes out as UTF-8.
                if (probe.IsOffice)
                    encoding = FileEncoding.Utf8;
            }

            // The first MiB of the file decides its encoding.
            var head = new byte[1 << 20];
            FileEncoding actual;
            int offset;
            int read;
            using (FileStream fs = new(display, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                read = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                // Detect is told whether the head holds the whole file, and reports through offset how
                // many leading bytes come before the text.
                actual = TextEncodings.Detect(head.AsSpan(0, read), read < head.Length, out offset);
            }
            FileEncoding enc = encoding ?? actual;
            // A requested encoding always wins; the detected offset is kept only when both encodings
            // agree.
            if (encoding is { } requested)
            {
                if (requested != actual)
                {
                    // The requested encoding differs from the detected one: skip its
                    // byte order mark only when the file starts with it.
                    byte[]? markBytes = TextEncodings.Bom(enc, 1);
                    offset = markBytes is { Length: > 0 } && head.AsSpan(0, read).StartsWith(markBytes) ? markBytes.Length : 0;
                }
            }

            if (!TextEncodings.IsAsciiCompatible(enc))
            {
                utf8 = System.IO.Path.Combine(tempDir, $"view-{Guid.NewGuid():N}.txt");
                using (FileStream from = new(display, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Bytes before offset are not transcoded, and the UTF-8 output carries no byte
                    // order mark, so its offset becomes 0.
                    from.Position = offset;
                    using (Stream stream = System.Text.Encoding.CreateTranscodingStream(from, TextEncodings.Get(enc), new UTF8Encoding(false)))
                    using (FileStream to = new(utf8, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                        stream.CopyTo(to, 1 << 20);
                }
                // Only a file unpacked here is deleted; the caller's input never is.
                if (temporary)
                    File.Delete(display);
                display = utf8;
                temporary = true;
                enc = FileEncoding.Utf8;
                offset = 0;
            }

            // The index covers the final display file, from offset on.
            return new()
            {
                Path = display,
                Offset = offset,
                Encoding = enc,
                Index = LineIndex.Build(display, offset, progress, ct),
                Temporary = temporary,
            };
        }
        catch
        {
            // The caller never learns the path of a file made here, so an unpacked or transcoded
            // copy is deleted when unpacking, transcoding or indexing fails or is cancelled.
            if (display != path)
                File.Delete(display);
            if (utf8 is not null)
                File.Delete(utf8);
            throw;
        }
    }
}
