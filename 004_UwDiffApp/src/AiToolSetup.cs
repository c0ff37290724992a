/*
 * Sets up uvc's MCP server and skill in AI tools (placeholder until issue 10).
 */
namespace UwDiff.App;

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
