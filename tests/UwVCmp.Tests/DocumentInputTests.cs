/*
 * Compressed files and Office documents as uvc inputs (UvcCli.Run), and the viewer's display
 * file for them. The test files are built here: gzip and zip with the BCL, zstd with ZstdSharp,
 * .docx/.xlsx as zips of their XML parts.
 */
using System.IO.Compression;
using System.Text;
using UwDiff.Core.Text;

namespace UwVCmp.Tests;

/// <summary>
/// Every test builds its inputs in its own TempDir and runs them through Uvc.Run, which returns the
/// exit code, standard output and standard error. In these tests exit 0 means no differences, 1
/// means differences were found, and 2 means an input was refused.
/// </summary>
public sealed class DocumentInputTests
{
    /// <summary>
    /// These are the OpenXML namespace URIs that the generated parts declare: W for the Word body,
    /// S for the workbook, shared strings and sheets, and R for relationship ids and relationship
    /// types.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Creates a zip at t[name] with one entry per (part, text). The nested using blocks close each
    /// entry's writer and then the archive, so the file is complete on disk before its path is
    /// returned.
    /// </summary>
    static string Zip(TempDir t, string name, params (string Part, string Text)[] parts)
    {
        using (var zip = ZipFile.Open(t[name], ZipArchiveMode.Create))
            foreach (var (part, text) in parts)
                using (var w = new StreamWriter(zip.CreateEntry(part).Open()))
                    w.Write(text);
        return t[name];
    }

    /// <summary>
    /// Writes the UTF-8 bytes of text through a GZipStream into a new file. Disposing the stream
    /// ends the gzip data before the path is returned.
    /// </summary>
    static string Gzip(TempDir t, string name, string text)
    {
        using (var gz = new GZipStream(File.Create(t[name]), CompressionMode.Compress))
            gz.Write(Encoding.UTF8.GetBytes(text));
        return t[name];
    }

    /// <summary>A .docx whose paragraphs are the strings ("" = an empty paragraph; runs split at '|').</summary>
    static string Docx(TempDir t, string name, params string[] paragraphs)
        => Zip(t, name, ("word/document.xml", $"<w:document xmlns:w=\"{W}\"><w:body>" + string.Concat(paragraphs.Select(p => p.Length == 0 ? "<w:p/>"
            : "<w:p><w:pPr><w:tabs><w:tab w:val=\"left\" w:pos=\"720\"/></w:tabs></w:pPr>"
              + string.Concat(p.Split('|').Select(r => $"<w:r><w:t xml:space=\"preserve\">{r}</w:t></w:r>")) + "</w:p>")) + "</w:body></w:document>"));

    /// <summary>A workbook with the sheets (name, sheetData XML) and shared strings that carry a reading (rPh).</summary>
    static string Xlsx(TempDir t, string name, string[] shared, params (string Name, string Rows)[] sheets)
        => Zip(t, name, [
            ("xl/workbook.xml", $"<workbook xmlns=\"{S}\" xmlns:r=\"{R}\"><sheets>"
                + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(sheets.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{R}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))
                + $"<Relationship Id=\"rIdS\" Type=\"{R}/sharedStrings\" Target=\"sharedStrings.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst xmlns=\"{S}\">" + string.Concat(shared.Select(s => $"<si><t>{s}</t><rPh sb=\"0\" eb=\"1\"><t>ヨミ</t></rPh></si>")) + "</sst>"),
            .. sheets.Select((s, i) => ($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{S}\"><sheetData>{s.Rows}</sheetData></worksheet>")),
        ]);

    /// <summary>
    /// These are shared strings by index: 0 is id, 1 is name, and 2 is the word at index 2. A cell
    /// with t="s" holds such an index, so Header's A1 and B1 read as the column names id and name.
    /// </summary>
    static readonly string[] Shared = ["id", "name", "りんご"];
    /// <summary>
    /// Row 1 of every sheet here uses shared strings 0 and 1, which make the header "id, name".
    /// </summary>
    const string Header = "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>";

    [Fact]
    public void CompressedFilesCompareTheirUnpackedTextAndNameTheKind()
    {
        using var t = new TempDir();
        // The old side is gzip and the new side is zstd, so the two sides come in different kinds
        // of compression.
        var a = Gzip(t, "a.txt.gz", "one\ntwo\nthree\n");
        var b = t["b.txt.zst"];
        // The new text differs from the old only in its second line, "2" instead of "two".
        // ZstdSharp's Compressor.Wrap gives the compressed bytes.
        File.WriteAllBytes(b, new ZstdSharp.Compressor().Wrap(Encoding.UTF8.GetBytes("one\n2\nthree\n")).ToArray());
        var (code, output, _) = Uvc.Run(a, b, "-o", t["d.diff"]);
        Assert.Equal(1, code);
        // The summary gives each side's line count, the compression kind it was unpacked from, and
        // its encoding.
        Assert.Contains("旧 3 行（gzip の中身・UTF-8）／新 3 行（zstd の中身・UTF-8）", output);
        // One hunk covers all three lines, with "two" replaced by "2". This shows the diff was
        // made on the unpacked text, not the compressed bytes.
        Assert.EndsWith("@@ -1,3 +1,3 @@\n one\n-two\n+2\n three\n", File.ReadAllText(t["d.diff"]));
    }

    [Fact]
    public void ZipIsUnpackedOnlyWhenNamedZipAndHoldingOneFile()
    {
        using var t = new TempDir();
        var one = Zip(t, "a.zip", ("a.txt", "x\n"));
        // A one-entry zip compared with a plain file of the same text gives exit 0, so the entry's
        // text was what got compared.
        Assert.Equal(0, Uvc.Run(one, t.Write("a.txt", "x\n")).Code);
        // A zip holding two entries is refused with exit 2, and the message gives the entry count.
        var (code, _, err) = Uvc.Run(one, Zip(t, "two.zip", ("a.txt", "x\n"), ("b.txt", "y\n")));
        Assert.Equal(2, code);
        Assert.Contains("zip の中のファイルが 2 本です", err);
        // Other zip-based files (an OpenDocument file here) are compared as they are, not unpacked.
        var odt = Zip(t, "a.odt", ("a.txt", "x\n"));
        // Two identical .odt copies give exit 0, and nothing in the output mentions zip.
        File.Copy(odt, t["b.odt"]);
        var (same, output, _) = Uvc.Run(odt, t["b.odt"]);
        Assert.Equal(0, same);
        Assert.DoesNotContain("zip", output);
    }

    [Fact]
    public void WordDocumentsCompareTheirParagraphsWithTheOfficeNote()
    {
        using var t = new TempDir();
        // "Hello |world" becomes the two runs "Hello " and "world", which join to "Hello world".
        // By default the empty paragraph and the trailing blanks of "second  " are dropped, so a
        // has 2 lines, the same as b.
        var a = Docx(t, "a.docx", "Hello |world", "", "second  ");
        var b = Docx(t, "b.docx", "Hello |there", "second");
        var (code, output, _) = Uvc.Run(a, b, "-o", t["d.diff"]);
        Assert.Equal(1, code);
        Assert.Contains("旧 2 行（Word・UTF-8）／新 2 行（Word・UTF-8）", output);
        Assert.Contains("Word・Excel・PDF は、取り出した文字を比べた", output);
        // Only the first paragraph differs, so the hunk replaces "Hello world" with "Hello there"
        // and keeps "second" as context.
        Assert.EndsWith("@@ -1,2 +1,2 @@\n-Hello world\n+Hello there\n second\n", File.ReadAllText(t["d.diff"]));
        // -raw keeps the empty paragraph and the trailing blanks.
        Assert.Contains("旧 3 行（Word・UTF-8）／新 2 行（Word・UTF-8）", Uvc.Run(a, b, "-raw").Out);
    }

    [Fact]
    public void WorkbooksCompareAsTablesByTheirKeyColumn()
    {
        using var t = new TempDir();
        // In row 2, cell A2 holds the plain number 1 and cell B2 holds shared string 2.
        var row2 = "<row r=\"2\"><c r=\"A2\"><v>1</v></c><c r=\"B2\" t=\"s\"><v>2</v></c></row>";
        var a = Xlsx(t, "a.xlsx", Shared, ("Sheet1", Header + row2));
        // b repeats the header and row 2, then adds row 3 with id 2.
        var b = Xlsx(t, "b.xlsx", Shared, ("Sheet1", Header + row2 + "<row r=\"3\"><c r=\"A3\"><v>2</v></c><c r=\"B3\" t=\"s\"><v>2</v></c></row>"));
        // With -key id the workbooks are compared as tables matched on the id column. The row with
        // id 2 exists only in b, so the result is 1 added and 0 deleted.
        var table = Uvc.Run(a, b, "-key", "id");
        Assert.Equal(1, table.Code);
        Assert.Contains("旧 1 行（Excel・UTF-8・区切り タブ）／新 2 行", table.Out);
        Assert.Contains("追加 1 行／削除 0 行", table.Out);
    }

    [Fact]
    public void LegacyAndMislabelledOfficeFilesAreRefused()
    {
        using var t = new TempDir();
        // The same twelve bytes are written under a .doc name and under an .xlsx name. The
        // expected messages show how each name is refused for the same contents.
        byte[] ole = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0];
        File.WriteAllBytes(t["old.doc"], ole);
        File.WriteAllBytes(t["old.xlsx"], ole);
        var other = t.Write("b.txt", "x\n");
        // Each case pairs one file with a plain text file. A text file named .docx is refused as
        // not readable as a Word or Excel document.
        foreach (var (file, message) in new[]
        {
            (t["old.doc"], "old.doc は古い Word の形式（.doc）のため読めません"),
            (t.Write("text.docx", "just text\n"), "text.docx は Word・Excel の文書として読めません"),
            (t["old.xlsx"], "old.xlsx は名前が .docx・.xlsx の形ですが、中身は古い Office の形式"),
        })
        {
            var (code, _, err) = Uvc.Run(file, other);
            Assert.Equal(2, code);
            Assert.Contains("uvc: " + message, err);
        }
    }

    [Fact]
    public void TheViewerShowsTheUnpackedOrExtractedText()
    {
        using var t = new TempDir();
        foreach (var file in new[] { Gzip(t, "a.txt.gz", "one\ntwo\n"), Docx(t, "a.docx", "one", "", "two") })
        {
            // For both the gzip file and the Word file, Prepare writes the text to a temporary
            // file. The Word file's empty middle paragraph is dropped, so both files show
            // "one\ntwo\n".
            var shown = DisplayFile.Prepare(file, null, false, t.Path);
            Assert.True(shown.Temporary);
            Assert.Equal("one\ntwo\n", File.ReadAllText(shown.Path));
        }
    }
}
