/*
 * One input of a comparison as the engines see it. Probe asks the process-wide Resolver first (it
 * knows inputs that are not plain paths, such as pinned or archived ones), then takes standard
 * input ("-"), then a file on disk, recognising Office documents and compressed files. Objects
 * built by resolvers set the same properties through initializers. OpenContent gives the bytes to
 * compare, and AsText turns them into the text engine's input with its encoding.
 */
using UwDiff.Core.Text;
using UwView.Core;
using UwView.Core.Documents;

namespace UwDiff.Core;

public sealed class InputFile
{
    /// <summary>
    /// Resolves specs that are not plain files; returns null for specs it does not own. Probe asks
    /// it before looking at the disk.
    /// </summary>
    public static Func<string, InputFile?>? Resolver { get; set; }

    /// <summary>The name the input was given by (shown in summaries).</summary>
    public string Path { get; init; } = "";
    /// <summary>The file that holds an Office document, when it differs from Path.</summary>
    public string? OpenPath { get; init; }
    public OfficeKind Office { get; init; }
    public CompressedKind Compression { get; init; }
    /// <summary>Size of the file itself.</summary>
    public long Length { get; init; }
    /// <summary>Opens a fresh stream of the content on every call; null for a plain file.</summary>
    public Func<Stream>? Content { get; init; }
    /// <summary>Size of the content, when known (0 = unknown).</summary>
    public long KnownContentLength { get; init; }
    public string? ContentName { get; init; }
    public string? ContentKindName { get; init; }
    public DateTime? ContentModified { get; init; }

    public bool IsOffice => Office != OfficeKind.None;
    public bool IsCompressed => Compression != CompressedKind.None;

    /// <summary>What the input holds, for summaries: "テキスト", "Word", "gzip の中身" and so on.</summary>
    public string KindName => ContentKindName
        ?? (IsOffice ? Office switch { OfficeKind.Pdf => "PDF", var k => k.ToString() }
            : IsCompressed ? CompressedFormats.Name(Compression) + " の中身"
            : "テキスト");

    /// <summary>The file that Office text is read from.</summary>
    public string Source => OpenPath ?? Path;

    /// <summary>The bytes to compare: the resolver's content, the unpacked file, or the file itself.</summary>
    public Stream OpenContent()
        => Content?.Invoke()
           ?? (IsCompressed
               ? CompressedFormats.Open(Source, Compression)
               : new FileStream(Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, FileOptions.SequentialScan));

    /// <summary>
    /// The engine's input: the content with its encoding (detected from the first MiB unless given)
    /// and the length of its byte order mark. Office documents give their extracted UTF-8 text.
    /// </summary>
    public TextInput AsText(FileEncoding? encoding, bool raw)
    {
        if (IsOffice)
            return new TextInput(Path, () => OfficeText.OpenStream(Source, Office, raw), FileEncoding.Utf8, 0, false, Length);
        var head = new byte[1 << 20];
        int read;
        using (var s = OpenContent())
            read = s.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var detected = TextEncodings.Detect(head.AsSpan(0, read), read < head.Length, out int bom);
        // A requested encoding wins; its byte order mark is skipped only when the file starts with it.
        if (encoding is { } requested && requested != detected)
            bom = TextEncodings.Bom(requested, 1) is { Length: > 0 } mark && head.AsSpan(0, read).StartsWith(mark) ? mark.Length : 0;
        return new TextInput(Path, OpenContent, encoding ?? detected, bom, Content is null && !IsCompressed,
            KnownContentLength > 0 ? KnownContentLength : Length);
    }

    /// <summary>
    /// The input named by spec: what the Resolver returns, standard input for "-", or the file.
    /// Throws FileNotFoundException for a missing file and OfficeRejectedException for an
    /// Office-looking file that cannot be read.
    /// </summary>
    public static InputFile Probe(string spec)
    {
        if (Resolver?.Invoke(spec) is { } resolved) return resolved;
        if (spec == "-") return StandardInput();
        if (Directory.Exists(spec))
            throw new ArgumentException("フォルダとファイルは比べられません（旧・新ともファイルか、ともにフォルダにしてください）: " + spec);
        var info = new FileInfo(spec);
        if (!info.Exists) throw new FileNotFoundException("ファイルが見つかりません: " + spec, spec);

        var office = OfficeDocumentFile.Probe(spec);
        if (office.IsDocument) return new InputFile { Path = spec, Office = office.Kind, Length = info.Length };
        if (office.Reject != OfficeReject.None)
        {
            var name = System.IO.Path.GetFileName(spec);
            throw new OfficeRejectedException(OfficeDocumentFile.RejectText(office.Reject, name, true),
                OfficeDocumentFile.RejectText(office.Reject, name, false));
        }

        Span<byte> head = stackalloc byte[16];
        int n;
        using (var fs = new FileStream(spec, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var kind = CompressedFormats.Sniff(head[..n], spec);
        return new InputFile
        {
            Path = spec,
            Compression = kind,
            Length = info.Length,
            KnownContentLength = kind == CompressedKind.None ? info.Length : Math.Max(info.Length, CompressedInput.GuessPlainSize(spec)),
        };
    }

    /// <summary>Standard input, copied once to a temporary file so it can be read more than once.</summary>
    static InputFile StandardInput()
    {
        string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"uvd-stdin-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");
        using (var to = File.Create(temp))
            Console.OpenStandardInput().CopyTo(to);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(temp);
        long length = new FileInfo(temp).Length;
        return new InputFile
        {
            Path = "-",
            Length = length,
            KnownContentLength = length,
            Content = () => new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            ContentName = "-",
            ContentKindName = "標準入力",
        };
    }
}
