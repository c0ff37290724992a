/*
 * The two inputs of a table or order-independent comparison, read as text, with what their
 * summaries share: where the summary goes (stderr when the diff goes to standard output), the
 * reading progress on stderr ("読み込み NN.N%", at most once a second, none with -q), the label
 * of each side and the opening of the JSON summary.
 */
using System.Diagnostics;
using UwDiff.Core;
using UwDiff.Core.Text;

namespace Uvd.Cli;

internal sealed class Sides
{
    public readonly InputFile Old, New;
    public readonly TextInput OldText, NewText;
    public readonly TextWriter Msg;
    public readonly Stopwatch Clock = Stopwatch.StartNew();
    readonly bool _quiet;
    long _lastShown;

    public Sides(CliArgs a)
    {
        Old = InputFile.Probe(a.Positional[0]);
        New = InputFile.Probe(a.Positional[1]);
        OldText = Old.AsText(a.Format.OldEncoding, a.Raw);
        NewText = New.AsText(a.Format.NewEncoding, a.Raw);
        Msg = a.OutPath == "-" ? Console.Error : Console.Out;
        _quiet = a.Quiet;
    }

    /// <summary>Shows the progress after done bytes of the old side, or of the new side when newSide.</summary>
    public void Progress(bool newSide, long done)
    {
        long ms = Clock.ElapsedMilliseconds;
        if (_quiet || ms - _lastShown < 1000) return;
        _lastShown = ms;
        double percent = ((newSide ? OldText.Length : 0) + done) * 100.0 / Math.Max(1, OldText.Length + NewText.Length);
        Console.Error.Write($"\r  読み込み {percent,5:F1}%  {Clock.Elapsed.TotalSeconds,6:F1} 秒");
    }

    /// <summary>Ends the progress line.</summary>
    public void EndProgress()
    {
        if (!_quiet) Console.Error.WriteLine();
    }

    /// <summary>What a side holds and its encoding, e.g. "Excel・UTF-8" or "CP932".</summary>
    public string Label(bool newSide)
        => TextCommand.KindLabel(newSide ? New : Old) + TextEncodings.Name((newSide ? NewText : OldText).Encoding);

    /// <summary>Says that Office documents were compared by their extracted text.</summary>
    public void OfficeNote()
    {
        if (Old.IsOffice || New.IsOffice)
            Msg.WriteLine("  Word・Excel・PDF は、取り出した文字を比べた（書式・図・数式は比べない）");
    }

    /// <summary>The JSON summary's first members, up to and including the comma after "transcoded".</summary>
    public string JsonHead(string mode)
        => $"\"old\":{Program.J(Old.Path)},\"new\":{Program.J(New.Path)},\"mode\":\"{mode}\",\"oldKind\":{Program.J(Old.KindName)},\"newKind\":{Program.J(New.KindName)},"
           + $"\"oldEncoding\":{Program.J(TextEncodings.Name(OldText.Encoding))},\"newEncoding\":{Program.J(TextEncodings.Name(NewText.Encoding))},"
           + $"\"transcoded\":{(TextInput.NeedsTranscode(OldText, NewText) ? "true" : "false")},";

    /// <summary>Starts the -result package with both encodings.</summary>
    public void Result(CliArgs a, string mode, string resultFile)
    {
        var result = a.NewResult(mode, resultFile);
        result.OldEncoding = TextEncodings.Name(OldText.Encoding);
        result.NewEncoding = TextEncodings.Name(NewText.Encoding);
    }
}
