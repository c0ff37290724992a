/*
 * Writes the CSV of a table or order-independent comparison (UTF-8, comma-separated, a cell quoted
 * with doubled quotes when it holds a comma, a quote or a line break) to -o ("-" = standard output)
 * and to diff.csv of the result folder. Files appear only when Commit runs after the last row.
 */
using System.Text;
using UwDiff.Core;
using UwDiff.Core.Diff;

namespace Uvd.Cli;

internal sealed class DiffCsv : IDisposable
{
    static readonly UTF8Encoding Utf8 = new(false);
    readonly List<Stream> _outs = [];
    readonly StringBuilder _line = new();

    /// <summary>The writer for a's -o and -result, or null when neither is set; resultFile is diff.csv of -result.</summary>
    public static DiffCsv? Open(CliArgs a, IEnumerable<string> header, out string? resultFile)
    {
        resultFile = a.ResultDir is null ? null : Path.Combine(a.ResultDir, "diff.csv");
        if (a.OutPath is null && resultFile is null) return null;
        var csv = new DiffCsv();
        try
        {
            if (a.OutPath == "-") csv._outs.Add(new BufferedStream(Console.OpenStandardOutput(), 1 << 16));
            else if (a.OutPath is not null) csv._outs.Add(OutputGuard.SafeFile.Create(a.OutPath, 1 << 20));
            if (resultFile is not null) csv._outs.Add(OutputGuard.SafeFile.Create(resultFile, 1 << 20));
            csv.Row(header);
            return csv;
        }
        catch
        {
            csv.Dispose();
            throw;
        }
    }

    public void Row(IEnumerable<string> cells)
    {
        _line.Clear().AppendJoin(',', cells.Select(c => CsvTable.Field(c, ',', false))).Append('\n');
        byte[] bytes = Utf8.GetBytes(_line.ToString());
        foreach (var s in _outs) s.Write(bytes);
    }

    public void Commit()
    {
        foreach (var s in _outs)
        {
            if (s is OutputGuard.SafeFile f) f.Commit();
            else s.Flush();
        }
    }

    public void Dispose()
    {
        foreach (var s in _outs) s.Dispose();
    }
}
