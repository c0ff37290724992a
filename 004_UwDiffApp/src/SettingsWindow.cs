/*
 * The settings window: general, licence and MCP tabs (placeholder until issue 10).
 */
using Avalonia.Controls;

namespace UwDiff.App;

public sealed class SettingsWindow : Window
{
    public SettingsWindow(int tab) => throw new NotImplementedException("issue 10");

    public static string McpMenuText => L.T("MCP の設定…", "MCP Setup…");
}
