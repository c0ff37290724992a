/*
 * Stand-in for the maker's MCP plumbing (UwView.Pro.Core.Mcp). Placeholder until issue 6.
 */
using System.Text.Json.Nodes;

namespace UwView.Pro.Core.Mcp;

public sealed record McpTool(string Name, string Title, string Description, JsonObject InputSchema, bool ReadOnly);

public sealed record UvgLimits(int MaxLines, int MaxBytes);

public sealed class ToolRefusedException : Exception
{
    public ToolRefusedException(string status, string message, IReadOnlyList<string>? missing = null) : base(message)
    {
        Status = status;
        Missing = missing;
    }

    public string Status { get; }
    public IReadOnlyList<string>? Missing { get; }
}

public sealed class ToolArgs
{
    public ToolArgs(JsonObject args, string where, params string[] allowed) => throw new NotImplementedException("issue 6");

    public string Required(string name) => throw new NotImplementedException("issue 6");
    public string? Str(string name) => throw new NotImplementedException("issue 6");
    public bool Bool(string name) => throw new NotImplementedException("issue 6");
    public bool Has(string name) => throw new NotImplementedException("issue 6");
    public int? Int(string name, int min) => throw new NotImplementedException("issue 6");
    public IReadOnlyList<string>? Strings(string name) => throw new NotImplementedException("issue 6");
    public JsonArray? Array(string name) => throw new NotImplementedException("issue 6");
    public Exception Invalid(string message) => throw new NotImplementedException("issue 6");
}

public sealed class UvgSandbox
{
    public IReadOnlyList<string> Roots { get; init; } = [];

    public static UvgSandbox Create(IEnumerable<string> folders) => throw new NotImplementedException("issue 6");

    public string? Resolve(string path) => throw new NotImplementedException("issue 6");

    public string Refusal(string path) => throw new NotImplementedException("issue 6");

    public static string? RealPath(string path) => throw new NotImplementedException("issue 6");
}

public static class McpAllowFile
{
    public static IEnumerable<string> Read(string file, Action<string> onMissing) => throw new NotImplementedException("issue 6");

    public static string EmptyFolder(string app) => throw new NotImplementedException("issue 6");
}

public static class McpCursor
{
    public static McpTool Tool(string name, string envelopeKey) => throw new NotImplementedException("issue 6");

    public static JsonObject? Follow(JsonObject args, IReadOnlyList<string> pageable, Func<string, JsonObject, JsonObject> call)
        => throw new NotImplementedException("issue 6");

    public static void Attach(JsonObject response, string tool, JsonObject args, params (string Name, long Value)[] overrides)
        => throw new NotImplementedException("issue 6");
}

public sealed class McpStdioServer
{
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Version { get; init; } = "";
    public string Instructions { get; init; } = "";
    public string EnvelopeKey { get; init; } = "";
    public IReadOnlyList<McpTool> Tools { get; init; } = [];
    public Func<string, JsonObject, JsonObject>? Call { get; init; }
    public Func<JsonObject, string>? Summarize { get; init; }

    public int Run(Stream stdin, Stream stdout) => throw new NotImplementedException("issue 6");

    public static JsonArray Strings(params IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var v in values) array.Add(v);
        return array;
    }

    public static string Serialize(JsonNode? node) => throw new NotImplementedException("issue 6");
}
