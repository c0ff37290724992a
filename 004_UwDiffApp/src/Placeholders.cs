/*
 * Windows and the AI tool set-up that the menus open (placeholders until issue 10).
 */
using Avalonia.Controls;

namespace UwDiff.App;

public static class AboutWindow
{
    public static Task ShowAsync(Window owner) => throw new NotImplementedException("issue 10");
}

public sealed class SettingsWindow : Window
{
    public SettingsWindow(int tab) => throw new NotImplementedException("issue 10");

    public static string McpMenuText => L.T("MCP の設定…", "MCP Setup…");
}

public sealed class McpManualWindow : Window
{
    public McpManualWindow(string command, string appName, List<string> folders, Func<string, string, string> T)
        => throw new NotImplementedException("issue 10");
}

public sealed class AiToolSetup
{
    public static IReadOnlyList<AiTool> AllTools { get; } = Enum.GetValues<AiTool>();
    public static bool IsSupported => true;
    public static string DisplayName(AiTool tool) => tool.ToString();
    public static bool HasSkill(AiTool tool) => tool != AiTool.ClaudeDesktop;
    public string CommandName => "uvc";
    public string DataDir => throw new NotImplementedException("issue 10");
    public string AllowFile => throw new NotImplementedException("issue 10");
    public bool English { get; set; }
    public string AllowedMissingMessage => throw new NotImplementedException("issue 10");
    public bool AllowedMissing() => throw new NotImplementedException("issue 10");
    public List<string> LoadAllowed() => throw new NotImplementedException("issue 10");
    public void SaveAllowed(IEnumerable<string> folders) => throw new NotImplementedException("issue 10");
    public Task<IReadOnlyDictionary<AiTool, AiToolState>> StatusAsync() => throw new NotImplementedException("issue 10");
    public Task<(bool Ok, string Output)> InstallAsync(AiTool tool) => throw new NotImplementedException("issue 10");
    public Task<(bool Ok, string Output)> RemoveAsync(AiTool tool) => throw new NotImplementedException("issue 10");
}
