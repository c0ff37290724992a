/*
 * Shows the MCP server entry to paste by hand into the config of an AI tool that the MCP tab does
 * not list (such as Cursor): the uvc beside the app, run as `mcp --allow <folder>…` with the
 * allowed folders, as JSON and as one command line, with a button that copies the text.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UwDiff.App;

public sealed class McpManualWindow : Window
{
    internal readonly TextBox _text = new()
    {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        FontFamily = AppFonts.Mono, FontSize = 12, MinHeight = 200,
    };
    internal readonly Button _copy = new(), _close = new() { IsCancel = true };

    public McpManualWindow(string command, string appName, List<string> folders, Func<string, string, string> T)
    {
        Title = T("手で設定する", "Set Up by Hand") + " — " + appName;
        Icon = AppIcon.Value;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        string path = AiToolSetup.CommandPath(command);
        if (!File.Exists(path)) path = command;
        // Without folders the server would read nothing, so a placeholder shows where they go.
        var allow = folders.Count > 0 ? folders : [T("<読んでよいフォルダ>", "<folder it may read>")];
        var args = new List<string> { "mcp" };
        foreach (var f in allow) args.AddRange(["--allow", f]);
        var entry = new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                [command] = new JsonObject { ["command"] = path, ["args"] = new JsonArray([.. args.Select(a => (JsonNode?)a)]) },
            },
        };
        string json = entry.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        string line = string.Join(" ", new[] { path }.Concat(args).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        _text.Text = json + "\n\n" + T("コマンドラインで書くとき:", "As a command line:") + "\n" + line;

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T($"AI ツールの MCP の設定ファイル（Cursor なら ~/.cursor/mcp.json）に次を貼ってください。{command} は許可フォルダ（--allow）の中だけを読みます。スキルは入りません。",
                     $"Paste this into the AI tool's MCP config file (for Cursor, ~/.cursor/mcp.json). {command} reads only inside the allowed folders (--allow). No skill is added."),
        };
        _copy.Content = T("写す", "Copy");
        _close.Content = T("閉じる", "Close");
        _copy.Click += async (_, _) =>
        {
            if (Clipboard is { } c) await c.SetTextAsync(_text.Text);
        };
        _close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new(16), Spacing = 10,
            Children =
            {
                intro, _text,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _copy, _close },
                },
            },
        };
        Styles.Add(McpSetupPanel.UniformStyles());
    }
}
