/*
 * Builds a window where a typed uvc command line is split into arguments, run through UvcRunner,
 * and shown as combined output plus exit code. Runs can start from the Run button, the Enter key
 * or the help button, and all of them go through RunAsync. Most subcommands get a fresh result
 * folder under the main window's TempDir, and a usable result there is passed back to
 * MainWindow.OpenResult. Texts sets every visible string, and it runs again whenever Loc.Changed
 * fires until the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using UwDiff.Core;

namespace UwDiff.App;

/// <summary>
/// 画面から uvc の各コマンドを叩ける窓。
/// </summary>
public sealed class CommandLineWindow : Window
{
    /// <summary>
    /// Supplies TempDir for new result folders and receives OpenResult once a run has produced a
    /// result.
    /// </summary>
    private readonly MainWindow _main;
    internal readonly TextBox _args;
    private readonly Button _run;
    private readonly Button _help;
    private readonly TextBlock _hint;
    private readonly SelectableTextBlock _output;

    public CommandLineWindow(MainWindow main, string initial)
    {
        _main = main;
        Width = 820;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _args = new TextBox { MinWidth = 400, FontFamily = AppFonts.Mono };
        _args.Text = initial;
        _run = new Button { Classes = { "accent" }, MinWidth = 80 };
        _run.Click += async (_, _) => await RunAsync();
        _help = new Button();
        // Replaces whatever was typed with -h before running, so the help run never gets a result
        // folder.
        _help.Click += async (_, _) => { _args.Text = "-h"; await RunAsync(); };

        _args.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await RunAsync();
        };

        var dock = new DockPanel { LastChildFill = true };
        var prompt = new TextBlock { Text = "uvc", VerticalAlignment = VerticalAlignment.Center,
                                     FontFamily = AppFonts.Mono, Margin = new Thickness(0, 0, 8, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                                       Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(_run);
        buttons.Children.Add(_help);
        DockPanel.SetDock(prompt, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        dock.Children.Add(prompt);
        dock.Children.Add(buttons);
        // Added last so that LastChildFill gives the argument box the width left between the
        // prompt and the buttons.
        dock.Children.Add(_args);

        _hint = new TextBlock { Foreground = Palette.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 760 };

        _output = new SelectableTextBlock
        {
            FontFamily = AppFonts.Mono,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };

        var root = new DockPanel { Margin = new Thickness(14) };
        var head = new StackPanel { Spacing = 8 };
        head.Children.Add(dock);
        head.Children.Add(_hint);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(new ScrollViewer { Content = _output, Margin = new Thickness(0, 10, 0, 0) });
        Content = root;
        Texts();
        Loc.Changed += Texts;
        // The handler is removed on close, so a closed window stops reacting to language changes.
        Closed += (_, _) => Loc.Changed -= Texts;
        Opened += (_, _) => _args.Focus();
    }

    private void Texts()
    {
        // The null-coalescing assignment sets the icon only on the first call, while the texts are
        // refreshed every time.
        Icon ??= AppIcon.Value;
        Title = Brand.T("CmdTitle");
        _run.Content = Loc.T("Run");
        _help.Content = Loc.T("CmdHelpButton");
        _hint.Text = Brand.T("CmdHelp");
        ToolTip.SetTip(_run, Brand.T("TipRun"));
        ToolTip.SetTip(_help, Brand.T("TipCmdHelpButton"));
        ToolTip.SetTip(_args, Brand.T("TipCmdArgs"));
    }

    internal async Task RunAsync()
    {
        var parts = Split(_args.Text ?? "");
        // The leading program name is optional, so "uvc diff a b", "/x/uvc diff a b" and "diff a
        // b" all become ["diff", "a", "b"].
        if (parts.Count > 0 && (parts[0] == "uvc" || parts[0].EndsWith("/uvc") || parts[0].EndsWith("\\uvc.exe")))
        {
            parts.RemoveAt(0);   // 頭の uvc は打っても打たなくてもどちらでも受ける
        }

        // Empty input, or Enter while a run is still going, returns before the buttons are
        // disabled, so nothing changes on screen.
        if (parts.Count == 0 || !_run.IsEnabled) return;
        // The buttons are disabled for the whole run, and the finally block turns them back on even
        // if the run throws.
        _run.IsEnabled = _help.IsEnabled = false;
        try
        {
            if (parts[0] == "mcp")
            {
                _output.Text = L.T("uvc mcp は AI のアプリから起動するサーバーです。ここからは動かせません（ヘルプ ＞ MCP の設定…）。",
                                   "uvc mcp is a server started by an AI client; it cannot run here (Help > MCP Setup…).");
                return;
            }

            string sub = parts[0];
            // apply, cache and license runs, and help, version or --keep runs, get no result
            // folder.
            bool managed = sub is "apply" or "cache" or "license";
            bool hasDir = !managed
                          && !parts.Contains("-h") && !parts.Contains("--help")
                          && !parts.Contains("--version") && !parts.Contains("--keep");
            // List.Remove drops only the first "-open", because this window supplies the result
            // location itself.
            parts.Remove("-open");  // この窓が既に開位置を自分で渡す結果なので、付けても無視される
            string? dir = null;
            if (hasDir)
            {
                dir = ResultPackage.NewFolder(_main.TempDir);
                // For example, "diff a b" becomes ["diff", "a", "b", "-result", dir, "-q"].
                parts.AddRange(new[] { "-result", dir, "-q" });
            }

            var outcome = await UvcRunner.RunAsync(parts.ToArray());
            // Stdout comes first, then stderr on its own line if there is any, all trimmed, and
            // then a blank line and the exit code in the current language.
            _output.Text = (outcome.Output + (outcome.Error.Length > 0 ? "\n" + outcome.Error : "")).Trim()
                           + (Loc.Ja ? $"\n\n（exit {outcome.ExitCode}）" : $"\n\n(exit {outcome.ExitCode})");

            // A result is opened only when a folder was requested, the exit code is not 2, and
            // result.json was actually written.
            if (dir is not null && outcome.ExitCode != 2
                && File.Exists(Path.Combine(dir, "result.json")))
            {
                _main.OpenResult(dir);
            }
        }
        finally
        {
            _run.IsEnabled = _help.IsEnabled = true;
        }
    }

    /// <summary>
    /// 端末よりはるかに簡易な引数分割。引用符（ ' " ）の中はそのまま 1 つの引数。
    /// </summary>
    internal static List<string> Split(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        // Records that a quote opened the current argument, so an empty pair like "" still yields
        // an empty argument.
        bool have = false;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quote != '\0')
            {
                // The closing quote ends only the quoted stretch and not the argument, so a"b c"d
                // yields the single argument "ab cd".
                if (c == quote) { quote = '\0'; continue; }

                // Only inside double quotes does a backslash before a quote give a literal quote;
                // inside single quotes backslashes are kept as they are.
                if (c == '\\' && quote == '"' && i + 1 < s.Length && s[i + 1] == '"') { cur.Append('"'); i++; continue; }

                cur.Append(c);
                continue;
            }

            if (c == '"' || c == '\'') { quote = c; have = true; continue; }

            if (char.IsWhiteSpace(c))
            {
                // Runs of whitespace produce no empty arguments, because an argument is added only
                // when text or a quote was seen.
                if (have || cur.Length > 0) list.Add(cur.ToString());
                cur.Clear();
                have = false;
                continue;
            }

            cur.Append(c);
        }

        // An unclosed quote is not an error, and the text after it becomes the last argument.
        if (have || cur.Length > 0) list.Add(cur.ToString());
        return list;
    }
}
