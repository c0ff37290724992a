/*
 * Stand-in for the maker's shared library (UwView.Core.Documents): tells Word, Excel and PDF
 * documents apart from other files by their content, refuses the ones that cannot be read, and
 * extracts their text as UTF-8, one line per "\n".
 * - Word (.docx/.docm): the paragraphs of word/document.xml, a line each (a line break in a
 *   paragraph starts a new line, a tab stays a tab).
 * - Excel (.xlsx/.xlsm): each sheet's rows as tab-separated lines, from column A to the sheet's
 *   last column that holds a value; a cell holding a tab, line break or quote is quoted CSV-style
 *   with doubled quotes. Cells come out as their stored value (shared and inline strings as text,
 *   numbers as written, booleans as TRUE/FALSE). A one-sheet workbook gives only its rows, so a
 *   table comparison reads it as it is; with several sheets each sheet's rows follow a line
 *   【sheet name】, in the workbook's order.
 * - PDF: each page's text in content order, through PdfPig.
 * raw (uvd's -raw) is off by default, and the text is then tidied: Word and PDF lines lose their
 * trailing blanks and empty lines are dropped; a sheet keeps only rows that hold a value. With raw
 * the text comes as extracted: every paragraph and PDF line, and every row from 1 to the sheet's
 * last row with a value (so in a one-sheet workbook line N is row N).
 * Refused (OfficeRejectedException through the caller): legacy .doc/.xls compound files, and files
 * named .docx/.docm/.xlsx/.xlsm whose content is not such a package.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace UwView.Core.Documents;

public enum OfficeKind
{
    None,
    Word,
    Excel,
    Pdf,
}

public enum OfficeReject
{
    None,
    /// <summary>Named like an Office package, but the content is not one.</summary>
    Office,
    /// <summary>A legacy Word file (.doc).</summary>
    Doc,
    /// <summary>A legacy Excel file (.xls).</summary>
    Xls,
    /// <summary>Named .docx/.xlsx, but a legacy compound file inside.</summary>
    Ole,
}

/// <summary>What Probe found: a readable document of a kind, or why the file is refused.</summary>
public sealed record OfficeProbe(bool IsDocument, OfficeKind Kind, OfficeReject Reject);

public static class OfficeDocumentFile
{
    static readonly string[] PackageNames = [".docx", ".docm", ".xlsx", ".xlsm"];
    static ReadOnlySpan<byte> Ole => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// The content decides the kind, whatever the name: "%PDF-" is a PDF, a zip holding
    /// word/document.xml or xl/workbook.xml is Word or Excel. Otherwise the name decides the
    /// refusal: a compound file named .doc/.dot is Doc, .xls/.xlt is Xls, .docx/.docm/.xlsx/.xlsm
    /// is Ole; any other content with one of those four names is Office. A file that cannot be
    /// opened gets no verdict, so the caller reports it.
    /// </summary>
    public static OfficeProbe Probe(string path)
    {
        Span<byte> head = stackalloc byte[8];
        int n;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(false, OfficeKind.None, OfficeReject.None); }
        head = head[..n];
        if (head.StartsWith("%PDF-"u8)) return new(true, OfficeKind.Pdf, OfficeReject.None);
        if (head.StartsWith("PK\x03\x04"u8) && PackageKind(path) is var kind and not OfficeKind.None) return new(true, kind, OfficeReject.None);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool package = PackageNames.Contains(ext);
        var reject = head.SequenceEqual(Ole)
            ? ext switch { ".doc" or ".dot" => OfficeReject.Doc, ".xls" or ".xlt" => OfficeReject.Xls, _ when package => OfficeReject.Ole, _ => OfficeReject.None }
            : package ? OfficeReject.Office : OfficeReject.None;
        return new(false, OfficeKind.None, reject);
    }

    static OfficeKind PackageKind(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return zip.GetEntry("word/document.xml") is not null ? OfficeKind.Word
                : zip.GetEntry("xl/workbook.xml") is not null ? OfficeKind.Excel
                : OfficeKind.None;
        }
        catch (InvalidDataException) { return OfficeKind.None; }
    }

    /// <summary>Why <paramref name="fileName"/> is refused, in Japanese or English.</summary>
    public static string RejectText(OfficeReject reject, string fileName, bool japanese) => (reject, japanese) switch
    {
        (OfficeReject.Office, true) => $"{fileName} は Word・Excel の文書として読めません（名前は .docx・.xlsx の形ですが、中身が違います）",
        (OfficeReject.Office, false) => $"{fileName} cannot be read as a Word or Excel document (it is named like one, but its content is not).",
        (OfficeReject.Doc, true) => $"{fileName} は古い Word の形式（.doc）のため読めません。Word で .docx に保存し直してから比べてください",
        (OfficeReject.Doc, false) => $"{fileName} is in the old Word format (.doc), which cannot be read. Save it as .docx in Word, then compare.",
        (OfficeReject.Xls, true) => $"{fileName} は古い Excel の形式（.xls）のため読めません。Excel で .xlsx に保存し直してから比べてください",
        (OfficeReject.Xls, false) => $"{fileName} is in the old Excel format (.xls), which cannot be read. Save it as .xlsx in Excel, then compare.",
        (OfficeReject.Ole, true) => $"{fileName} は名前が .docx・.xlsx の形ですが、中身は古い Office の形式（.doc・.xls）です。Word・Excel で保存し直してから比べてください",
        (OfficeReject.Ole, false) => $"{fileName} is named like a .docx or .xlsx file but holds the old Office format (.doc or .xls). Save it again in Word or Excel, then compare.",
        _ => "",
    };
}

/// <summary>A document that looks like Office but cannot be read; the CLI reports it as exit 2.</summary>
public sealed class OfficeRejectedException : NotSupportedException
{
    public OfficeRejectedException(string japanese, string english) : base(japanese)
    {
    }
}

public static class OfficeText
{
    /// <summary>The document's text as UTF-8 (the file's head says what raw changes).</summary>
    public static Stream OpenStream(string source, OfficeKind kind, bool raw)
    {
        var text = new StringBuilder();
        try
        {
            using var zip = kind is OfficeKind.Word or OfficeKind.Excel ? ZipFile.OpenRead(source) : null;
            var lines = kind switch
            {
                OfficeKind.Word => WordLines(zip!),
                OfficeKind.Excel => ExcelLines(zip!, raw),
                OfficeKind.Pdf => PdfLines(source),
                _ => throw new NotSupportedException("文書の種類が分かりません: " + source),
            };
            foreach (var line in lines)
            {
                // A sheet's rows are tidied where they are read; Word and PDF lines here.
                var l = raw || kind == OfficeKind.Excel ? line : line.TrimEnd();
                if (raw || l.Length > 0) text.Append(l).Append('\n');
            }
        }
        catch (Exception e) when (e is XmlException || e.GetType().Namespace?.StartsWith("UglyToad.PdfPig") == true)
        {
            throw new InvalidDataException($"文書の文字を取り出せません（壊れているか、読めない形です）: {source}（{e.Message}）", e);
        }
        return new MemoryStream(new UTF8Encoding(false).GetBytes(text.ToString()), writable: false);
    }

    static XmlReader Part(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException("文書の中に " + name + " がありません");
        var reader = XmlReader.Create(entry.Open(), new XmlReaderSettings { CloseInput = true, DtdProcessing = DtdProcessing.Prohibit });
        reader.MoveToContent();
        return reader;
    }

    /// <summary>The concatenated content of the <paramref name="name"/> elements under the reader's element, leaving out <paramref name="skip"/> subtrees.</summary>
    static string Texts(XmlReader outer, string ns, string name, string? skip)
    {
        var sb = new StringBuilder();
        using var r = outer.ReadSubtree();
        r.Read();
        while (!r.EOF)
        {
            if (r.NodeType == XmlNodeType.Element && r.NamespaceURI == ns)
            {
                if (r.LocalName == skip) { r.Skip(); continue; }
                if (r.LocalName == name) { sb.Append(r.ReadElementContentAsString()); continue; }
            }
            r.Read();
        }
        return sb.ToString();
    }

    static IEnumerable<string> WordLines(ZipArchive zip)
    {
        using var r = Part(zip, "word/document.xml");
        string w = r.NamespaceURI;
        var line = new StringBuilder();
        while (!r.EOF)
        {
            // Paragraph properties hold tab stops, and a fallback repeats the drawing it stands for.
            if (r.NodeType == XmlNodeType.Element && r.LocalName is "pPr" or "Fallback") { r.Skip(); continue; }
            if (r.NamespaceURI == w && r.NodeType == XmlNodeType.Element)
            {
                if (r.LocalName == "t") { line.Append(r.ReadElementContentAsString()); continue; }
                if (r.LocalName == "tab") line.Append('\t');
                if (r.LocalName is "br" or "cr" || r.LocalName == "p" && r.IsEmptyElement) { yield return line.ToString(); line.Clear(); }
            }
            else if (r.NamespaceURI == w && r.NodeType == XmlNodeType.EndElement && r.LocalName == "p") { yield return line.ToString(); line.Clear(); }
            r.Read();
        }
    }

    static IEnumerable<string> ExcelLines(ZipArchive zip, bool raw)
    {
        // Relationship ids of the workbook's parts, with their types and paths inside the zip.
        var parts = new Dictionary<string, (string Type, string Path)>();
        if (zip.GetEntry("xl/_rels/workbook.xml.rels") is not null)
            using (var r = Part(zip, "xl/_rels/workbook.xml.rels"))
                while (r.Read())
                    if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship" && r.GetAttribute("Id") is { } id && r.GetAttribute("Target") is { } target)
                        parts[id] = (r.GetAttribute("Type") ?? "", target.StartsWith('/') ? target[1..] : "xl/" + target);

        var shared = new List<string>();
        foreach (var (type, path) in parts.Values)
            if (type.EndsWith("/sharedStrings", StringComparison.Ordinal))
                using (var r = Part(zip, path))
                {
                    string ns = r.NamespaceURI;
                    while (r.Read())
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "si") shared.Add(Texts(r, ns, "t", "rPh"));
                }

        var sheets = new List<(string Name, string Path)>();
        using (var r = Part(zip, "xl/workbook.xml"))
            while (r.Read())
                if (r.NodeType == XmlNodeType.Element && r.LocalName == "sheet" && RelationId(r) is { } id && parts.TryGetValue(id, out var part))
                    sheets.Add((r.GetAttribute("name") ?? "", part.Path));

        foreach (var (name, path) in sheets)
        {
            if (sheets.Count > 1) yield return $"【{name}】";
            foreach (var line in SheetLines(zip, path, shared, raw)) yield return line;
        }
    }

    static string? RelationId(XmlReader r)
    {
        for (bool more = r.MoveToFirstAttribute(); more; more = r.MoveToNextAttribute())
            if (r.LocalName == "id" && r.NamespaceURI.Length > 0) { string id = r.Value; r.MoveToElement(); return id; }
        r.MoveToElement();
        return null;
    }

    static IEnumerable<string> SheetLines(ZipArchive zip, string path, List<string> shared, bool raw)
    {
        var rows = new List<(int Row, List<(int Col, string Text)> Cells)>();
        int width = 0;
        using (var r = Part(zip, path))
        {
            string ns = r.NamespaceURI;
            int row = 0, col = 0;
            List<(int, string)>? cells = null;
            while (r.Read())
            {
                if (r.NodeType != XmlNodeType.Element || r.NamespaceURI != ns) continue;
                if (r.LocalName == "row")
                {
                    row = int.TryParse(r.GetAttribute("r"), out int n) ? n : row + 1;
                    col = 0;
                    rows.Add((row, cells = []));
                }
                else if (r.LocalName == "c" && cells is not null)
                {
                    col = Column(r.GetAttribute("r")) ?? col + 1;
                    string? type = r.GetAttribute("t");
                    string text = type == "inlineStr" ? Texts(r, ns, "t", "rPh") : Value(Texts(r, ns, "v", null), type, shared);
                    if (text.Length == 0) continue;
                    cells.Add((col, text));
                    width = Math.Max(width, col);
                }
            }
        }
        int next = 1;
        foreach (var (row, cells) in rows)
        {
            if (cells.Count == 0) continue;
            for (; raw && next < row; next++) yield return new string('\t', width - 1);
            var fields = new string[width];
            Array.Fill(fields, "");
            foreach (var (col, text) in cells) fields[col - 1] = Quote(text);
            yield return string.Join('\t', fields);
            next = row + 1;
        }
    }

    /// <summary>The column number of a cell reference (B3 gives 2).</summary>
    static int? Column(string? reference)
    {
        int col = 0;
        foreach (char ch in reference ?? "")
        {
            if (ch is < 'A' or > 'Z') break;
            col = col * 26 + ch - 'A' + 1;
        }
        return col > 0 ? col : null;
    }

    static string Value(string v, string? type, List<string> shared) => type switch
    {
        _ when v.Length == 0 => v,
        "s" => int.TryParse(v, out int i) && i >= 0 && i < shared.Count ? shared[i] : throw new InvalidDataException("共有文字列の番号が範囲の外です: " + v),
        "b" => v == "1" ? "TRUE" : "FALSE",
        _ => v,
    };

    static string Quote(string field)
        => field.AsSpan().IndexOfAny("\t\r\n\"") < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";

    static IEnumerable<string> PdfLines(string source)
    {
        using var pdf = PdfDocument.Open(source);
        foreach (var page in pdf.GetPages())
            foreach (var line in ContentOrderTextExtractor.GetText(page).Split('\n'))
                yield return line.TrimEnd('\r');
    }
}
