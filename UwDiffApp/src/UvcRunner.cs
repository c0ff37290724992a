/*
 * Runs the command-line comparison engine in-process and turns its console output into a result
 * plus progress callbacks. Calls are queued one at a time. Stdout is captured whole, and stderr is
 * filtered by ProgressWriter, which reports percentages and keeps the other lines.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UwVCmp.Core;

namespace UwDiff.App;

internal static partial class UvcRunner
{
    // UvcCli.Run に渡す実行環境
    internal static UvcEnvironment Environment { get; set; }
    // 標準出力・標準エラーを差し替えて UvcCli.Run を呼ぶので、並べて動かすと混ざる。UvdRunner と同じ枠で一度に 1 本だけ通す
    private static readonly SemaphoreSlim s_one = UvdRunner.s_one;

    public static async Task<UvdRunner.Outcome> RunAsync(string[] args, Action<double>? progress = null)
    {
        // Waits for the single slot; the outer finally releases it even when the run throws.
        await s_one.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                var stdout = Console.Out;
                var stderr = Console.Error;
                var captured = new StringWriter();
                var progressWriter = new ProgressWriter(progress);
                // Console redirection is process-wide, which is why runs are serialized; the
                // finally restores the originals even if Run throws.
                Console.SetOut(captured);
                Console.SetError(progressWriter);
                try
                {
                    var code = UvcCli.Run(args, Environment);
                    return new UvdRunner.Outcome(code, captured.ToString(), progressWriter.Text);
                }
                finally { Console.SetOut(stdout); Console.SetError(stderr); }
            });
        }
        finally { s_one.Release(); }
    }

    [GeneratedRegex(@"(\d+(?:\.\d)?)%")] private static partial Regex Percent();

    // 進行中は「\r」で行を上書きして戻ってくるので、行末文字を見てから表す。
    private sealed class ProgressWriter(Action<double>? progress) : TextWriter
    {
        private readonly StringBuilder _text = new(), _line = new();
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Joins the kept lines with the unfinished current line, then trims the result.
        /// </summary>
        public string Text { get { lock (_text) return (_text + _line.ToString()).Trim(); } }
        /// <summary>
        /// Only the single-character overload is overridden; TextWriter's string and array writes
        /// funnel into it.
        /// </summary>
        public override void Write(char value)
        {
            if (value is '\r' or '\n')
            {
                // 1 行ぶんがそろった。進み具合の行は割合だけ拾い、ほかは本文に残す
                var line = _line.ToString();
                _line.Clear();
                var match = Percent().Match(line);
                if (line.Contains("読み込み") || line.Contains("中身の比較"))
                {
                    // For example, a progress line ending in 42.5% reports 0.425; progress lines
                    // with no percentage are dropped entirely.
                    if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p)) progress?.Invoke(p / 100d);
                }
                else if (line.Trim().Length > 0) lock (_text) _text.AppendLine(line);
            }
            else _line.Append(value);
        }
    }
}
