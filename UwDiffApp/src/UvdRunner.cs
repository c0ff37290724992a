/*
 * Serialises comparisons through a single-slot semaphore, then on a thread-pool thread swaps the
 * process console writers for a plain buffer and a progress-parsing writer, calls the command's
 * Run, and restores the writers before returning. Standard output is kept verbatim. Standard error
 * is split into progress callbacks and the remaining non-blank lines.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UwDiff.App;

/// <summary>
/// Runs the existing command-line entry point in-process, capturing what
/// the command prints and passing its exit code on unchanged.
/// </summary>
public static partial class UvdRunner
{
    public sealed record Outcome(int ExitCode, string Output, string Error);

    /// The command writes to the process-wide console, so two comparisons
    /// cannot share it: one command waits its turn. UvcRunner waits on the same slot.
    internal static readonly SemaphoreSlim s_one = new(1, 1);

    public static async Task<Outcome> RunAsync(string[] args, Action<double> progress)
    {
        await s_one.WaitAsync();
        try
        {
            // Task.Run moves the synchronous command off the caller's thread, so a caller on the
            // UI thread stays responsive while the command runs.
            return await Task.Run(() =>
            {
                var (oldOut, oldErr) = (Console.Out, Console.Error);
                var output = new StringWriter();
                var error = new ProgressWriter(progress);
                Console.SetOut(output);
                Console.SetError(error);
                try
                {
                    var code = Uvd.Cli.Program.Run(args);
                    return new Outcome(code, output.ToString(), error.Text);
                }
                finally
                {
                    // Restoring in finally means a command that throws still leaves the console as
                    // it was, and the exception then reaches the awaiting caller.
                    Console.SetOut(oldOut);
                    Console.SetError(oldErr);
                }
            });
        }
        finally
        {
            // Released only after the console is restored, so the next command never starts while
            // this one's writers are still installed.
            s_one.Release();
        }
    }

    /// <summary>
    /// Turns the command's progress lines — <c>[読み込み] n%</c> and
    /// <c>[中身の比較] n%</c>, each ended by <c>\r</c> or <c>\n</c> — into
    /// progress values, and keeps every other non-blank line as text.
    /// </summary>
    private sealed class ProgressWriter : TextWriter
    {
        private Action<double>? _progress;
        private readonly StringBuilder _text = new();
        private readonly StringBuilder _line = new();

        public ProgressWriter(Action<double>? progress) => _progress = progress;

        public override Encoding Encoding => Encoding.UTF8;

        public string Text => _text.ToString().Trim();

        public override void Write(char value)
        {
            switch (value)
            {
                // Either ending completes a line, so a \r\n pair also yields an empty line, which
                // is blank and dropped below.
                case '\r' or '\n':
                {
                    var line = _line.ToString();
                    _line.Clear();
                    var match = Percent().Match(line);
                    // A line naming either stage is consumed even when no percentage parses, so it
                    // never reaches Text. For example, "[読み込み] 42.5%" reports 0.425.
                    if (line.Contains("読み込み") || line.Contains("中身の比較"))
                    {
                        if (match.Success
                            && double.TryParse(match.Groups[1].Value,
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                            _progress?.Invoke(percent / 100.0);
                    }
                    else if (line.Trim().Length > 0)
                    {
                        _text.AppendLine(line);
                    }
                    break;
                }
                default:
                    // Characters after the last line ending stay in this buffer, so Text holds
                    // only completed lines.
                    _line.Append(value);
                    break;
            }
        }
    }

    /// <summary>
    /// Captures a whole number or one with a single decimal place, such as "7%" or "42.5%".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d)?)%")]
    private static partial Regex Percent();
}
