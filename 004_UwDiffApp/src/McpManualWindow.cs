/*
 * The MCP configuration text to copy by hand (placeholder until issue 10).
 */
using Avalonia.Controls;

namespace UwDiff.App;

public sealed class McpManualWindow : Window
{
    public McpManualWindow(string command, string appName, List<string> folders, Func<string, string, string> T)
        => throw new NotImplementedException("issue 10");
}
