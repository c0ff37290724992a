/*
 * Stand-in for the maker's MCP plumbing (UwView.Pro.Core.Mcp): a stdio server speaking
 * newline-delimited JSON-RPC 2.0 (initialize, notifications/initialized, ping, tools/list,
 * tools/call), the argument reader the tools use, the sandbox of allowed folders (real paths,
 * links followed), the allow file, and the opaque cursor that the "next" tool follows.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UwView.Pro.Core.Mcp;

public sealed record McpTool(string Name, string Title, string Description, JsonObject InputSchema, bool ReadOnly);

public sealed record UvgLimits(int MaxLines, int MaxBytes);

/// <summary>A tool call refused with a status other than "ok" (and the arguments that are missing).</summary>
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

/// <summary>
/// The arguments of one tool call (or of a nested object such as a filter). Names outside the
/// allowed list are refused at once; a value of the wrong type is refused when it is read.
/// Refusals are ArgumentExceptions, which the tools report as invalid_input.
/// </summary>
public sealed class ToolArgs
{
    private readonly JsonObject _args;
    private readonly string _where;

    public ToolArgs(JsonObject args, string where, params string[] allowed)
    {
        _args = args;
        _where = where;
        var unknown = args.Select(p => p.Key).Where(k => !allowed.Contains(k, StringComparer.Ordinal)).ToList();
        if (unknown.Count > 0)
            throw Invalid($"知らない引数です: {string.Join("・", unknown)}（使えるのは {string.Join("・", allowed)}）");
    }

    private JsonNode? Get(string name) => _args.TryGetPropertyValue(name, out var v) ? v : null;

    /// <summary>A string that must be given and not be empty.</summary>
    public string Required(string name)
        => Str(name) is { Length: > 0 } s ? s
            : throw new ToolRefusedException("missing_parameters", $"{_where}: {name} が要ります", [name]);

    public string? Str(string name) => Get(name) switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        _ => throw Invalid($"{name} は文字列で渡してください"),
    };

    /// <summary>False when absent.</summary>
    public bool Bool(string name) => Get(name) switch
    {
        null => false,
        JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>(),
        _ => throw Invalid($"{name} は true か false で渡してください"),
    };

    /// <summary>Given with a value other than null.</summary>
    public bool Has(string name) => Get(name) is not null;

    /// <summary>A whole number of at least min, or null when absent.</summary>
    public int? Int(string name, int min)
    {
        var node = Get(name);
        if (node is null) return null;
        if (node is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            && decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && d == decimal.Truncate(d) && d >= min && d <= int.MaxValue)
            return (int)d;
        throw Invalid($"{name} は {min} 以上の整数で渡してください");
    }

    /// <summary>An array of strings, or null when absent.</summary>
    public IReadOnlyList<string>? Strings(string name)
    {
        var array = Array(name);
        if (array is null) return null;
        var list = new List<string>();
        foreach (var item in array)
        {
            if (item is not JsonValue v || v.GetValueKind() != JsonValueKind.String)
                throw Invalid($"{name} は文字列の配列で渡してください");
            list.Add(v.GetValue<string>());
        }
        return list;
    }

    /// <summary>An array, or null when absent.</summary>
    public JsonArray? Array(string name) => Get(name) switch
    {
        null => null,
        JsonArray a => a,
        _ => throw Invalid($"{name} は配列で渡してください"),
    };

    /// <summary>The exception to throw for an argument that can't be used (reported as invalid_input).</summary>
    public Exception Invalid(string message) => new ArgumentException($"{_where}: {message}");
}

/// <summary>
/// The folders a server may read. Every path is taken to its real location (links followed) and
/// accepted only when that lies inside one of the roots, so a link that leads out is refused.
/// </summary>
public sealed class UvgSandbox
{
    private static readonly StringComparison PathCase = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public IReadOnlyList<string> Roots { get; init; } = [];

    /// <summary>The sandbox of these folders (their real paths); ArgumentException for one that does not exist.</summary>
    public static UvgSandbox Create(IEnumerable<string> folders)
    {
        var roots = new List<string>();
        foreach (var folder in folders)
        {
            var real = Path.IsPathRooted(folder) ? RealPath(folder) : null;
            if (real is null || !Directory.Exists(real))
                throw new ArgumentException($"許可フォルダが見つかりません（絶対パスで、今あるフォルダを渡してください）: {folder}");
            if (!roots.Contains(real, StringComparer.FromComparison(PathCase)))
                roots.Add(real);
        }
        return new UvgSandbox { Roots = roots };
    }

    /// <summary>The real path of an absolute path that lies inside the roots; null otherwise.</summary>
    public string? Resolve(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
        var real = RealPath(path);
        return real is not null && Inside(real) ? real : null;
    }

    private bool Inside(string path) => Roots.Any(root =>
        string.Equals(path, root, PathCase)
        || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, PathCase));

    /// <summary>Why Resolve refused the path, for the user.</summary>
    public string Refusal(string path)
    {
        var where = $"（許可フォルダ: {string.Join("・", Roots)}）";
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
            return $"許可フォルダの中のファイルを絶対パスで渡してください: {path}{where}";
        if (Inside(Path.GetFullPath(path)))
            return $"リンクが許可フォルダの外を指しているので読みません: {path}{where}";
        return $"許可フォルダの外なので読みません: {path}{where}";
    }

    /// <summary>
    /// The path with every link in it followed (the parts that don't exist are kept as given);
    /// null when a link can't be followed (a loop, or one that can't be read).
    /// </summary>
    public static string? RealPath(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full)!;
            var pending = new Stack<string>(full[root.Length..]
                .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Reverse());
            var current = root;
            var links = 0;
            while (pending.Count > 0)
            {
                var part = pending.Pop();
                if (part == ".") continue;
                if (part == "..")
                {
                    current = Path.GetDirectoryName(current) ?? current;
                    continue;
                }
                var next = Path.Combine(current, part);
                FileSystemInfo info = Directory.Exists(next) ? new DirectoryInfo(next) : new FileInfo(next);
                if (info.LinkTarget is not { } target)
                {
                    current = next;
                    continue;
                }
                if (++links > 40) return null;
                // The target replaces this part: an absolute one starts again from its root, a
                // relative one from the folder that holds the link.
                var targetFull = Path.IsPathRooted(target) ? target : Path.Combine(current, target);
                var targetRoot = Path.GetPathRoot(targetFull)!;
                foreach (var t in targetFull[targetRoot.Length..]
                             .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Reverse())
                    pending.Push(t);
                current = targetRoot;
            }
            return current;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>The allow file: the folders a server may read, one a line.</summary>
public static class McpAllowFile
{
    /// <summary>
    /// The folders in the file (blank lines and lines starting with # skipped). Folders that don't
    /// exist are reported through onMissing and left out; a missing file holds none.
    /// </summary>
    public static IEnumerable<string> Read(string file, Action<string> onMissing)
    {
        var list = new List<string>();
        if (!File.Exists(file)) return list;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (Directory.Exists(line)) list.Add(line);
            else onMissing(line);
        }
        return list;
    }

    /// <summary>An empty folder under the app's data (created), for a server with nothing to read.</summary>
    public static string EmptyFolder(string app)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "mcp-empty");
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>
/// Paging through an opaque cursor: Attach puts the tool and its arguments for the next page into
/// nextCursor, and the "next" tool hands it back to Follow, which calls that tool again.
/// </summary>
public static class McpCursor
{
    /// <summary>The tool that takes a nextCursor and returns the page it points to.</summary>
    public static McpTool Tool(string name, string envelopeKey) => new(
        Name: name,
        Title: "続きを取る",
        Description: envelopeKey + " のツールの応答に付いた nextCursor を cursor にそのまま渡すと、その続きを返す。"
            + "応答に nextCursor が無ければ最後まで取り終わっている。読むだけ。",
        InputSchema: new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["cursor"] = new JsonObject { ["type"] = "string", ["description"] = "前の応答の nextCursor" },
            },
            ["required"] = McpStdioServer.Strings("cursor"),
            ["additionalProperties"] = false,
        },
        ReadOnly: true);

    /// <summary>Calls the tool the cursor names with its arguments; null for an unreadable cursor or a tool not in pageable.</summary>
    public static JsonObject? Follow(JsonObject args, IReadOnlyList<string> pageable, Func<string, JsonObject, JsonObject> call)
    {
        var cursor = new ToolArgs(args, "cursor", "cursor").Str("cursor");
        if (string.IsNullOrEmpty(cursor)) return null;
        JsonObject? saved;
        try
        {
            var base64 = cursor.Replace('-', '+').Replace('_', '/');
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            saved = JsonNode.Parse(Convert.FromBase64String(base64)) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
        if (saved?["tool"] is not JsonValue tv || !tv.TryGetValue<string>(out var tool) || !pageable.Contains(tool)
            || saved["args"] is not JsonObject next)
            return null;
        return call(tool, next);
    }

    /// <summary>Adds nextCursor: the tool and its arguments with the overrides (e.g. the next offset).</summary>
    public static void Attach(JsonObject response, string tool, JsonObject args, params (string Name, long Value)[] overrides)
    {
        var next = (JsonObject)args.DeepClone();
        foreach (var (name, value) in overrides)
            next[name] = value;
        var bytes = Encoding.UTF8.GetBytes(McpStdioServer.Serialize(new JsonObject { ["tool"] = tool, ["args"] = next }));
        response["nextCursor"] = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

/// <summary>
/// An MCP server over stdin/stdout: one JSON-RPC 2.0 message a line. Tool calls go to Call; its
/// envelope is returned as structuredContent, with Summarize's line as the text. Malformed
/// messages get JSON-RPC errors and the server reads on, until the end of input.
/// </summary>
public sealed class McpStdioServer
{
    /// <summary>Protocol versions this server speaks, newest first.</summary>
    private static readonly string[] Versions = ["2025-06-18", "2025-03-26", "2024-11-05"];

    private static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Version { get; init; } = "";
    public string Instructions { get; init; } = "";
    /// <summary>The envelope's marker property (kept for the tools; the server needs no more than status).</summary>
    public string EnvelopeKey { get; init; } = "";
    public IReadOnlyList<McpTool> Tools { get; init; } = [];
    public Func<string, JsonObject, JsonObject>? Call { get; init; }
    public Func<JsonObject, string>? Summarize { get; init; }

    /// <summary>Serves until the end of stdin; returns the exit code (0).</summary>
    public int Run(Stream stdin, Stream stdout)
    {
        using var reader = new StreamReader(stdin, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, 65536, leaveOpen: true);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var reply = Handle(line);
            if (reply is null) continue;
            var bytes = Encoding.UTF8.GetBytes(Serialize(reply) + "\n");
            stdout.Write(bytes);
            stdout.Flush();
        }
        return 0;
    }

    /// <summary>The reply to one line, or null when none is due (a notification or a client's reply).</summary>
    private JsonObject? Handle(string line)
    {
        JsonNode? message;
        try { message = JsonNode.Parse(line); }
        catch (JsonException) { return Error(null, -32700, "Parse error"); }

        if (message is not JsonObject request)
            return Error(null, -32600, "Invalid Request");
        var hasId = request.TryGetPropertyValue("id", out var idNode);
        var id = idNode is JsonValue iv && iv.GetValueKind() is JsonValueKind.String or JsonValueKind.Number ? iv.DeepClone() : null;
        if (hasId && id is null)
            return Error(null, -32600, "Invalid Request: id must be a string or a number");
        if (request["jsonrpc"] is not JsonValue jv || jv.GetValueKind() != JsonValueKind.String || jv.GetValue<string>() != "2.0")
            return Error(id, -32600, "Invalid Request: jsonrpc must be \"2.0\"");
        if (!request.TryGetPropertyValue("method", out var methodNode))
            // A reply to a request of ours (this server sends none) needs no answer.
            return request.ContainsKey("result") || request.ContainsKey("error") ? null : Error(id, -32600, "Invalid Request: no method");
        if (methodNode is not JsonValue mv || mv.GetValueKind() != JsonValueKind.String)
            return Error(id, -32600, "Invalid Request: method must be a string");
        var method = mv.GetValue<string>();

        // Notifications (no id) get no reply, whatever they are.
        if (!hasId) return null;

        var parameters = request["params"];
        if (parameters is not (null or JsonObject))
            return Error(id, -32602, "Invalid params: params must be an object");
        var p = parameters as JsonObject;
        try
        {
            return method switch
            {
                "initialize" => Result(id, Initialize(p)),
                "ping" => Result(id, new JsonObject()),
                "tools/list" => Result(id, new JsonObject { ["tools"] = new JsonArray(Tools.Select(Describe).ToArray<JsonNode?>()) }),
                "tools/call" => CallTool(id, p),
                _ => Error(id, -32601, "Method not found: " + method),
            };
        }
        catch (Exception e)
        {
            // A fault inside one tool must not end the server: the client hears of it and goes on.
            return Error(id, -32603, "Internal error: " + e.Message);
        }
    }

    private JsonObject Initialize(JsonObject? p)
    {
        var asked = p?["protocolVersion"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        return new JsonObject
        {
            ["protocolVersion"] = asked is not null && Versions.Contains(asked) ? asked : Versions[0],
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = Name, ["title"] = Title, ["version"] = Version },
            ["instructions"] = Instructions,
        };
    }

    private static JsonObject Describe(McpTool tool) => new()
    {
        ["name"] = tool.Name,
        ["title"] = tool.Title,
        ["description"] = tool.Description,
        ["inputSchema"] = tool.InputSchema.DeepClone(),
        ["annotations"] = new JsonObject { ["title"] = tool.Title, ["readOnlyHint"] = tool.ReadOnly },
    };

    private JsonObject CallTool(JsonNode? id, JsonObject? p)
    {
        if (p?["name"] is not JsonValue nv || nv.GetValueKind() != JsonValueKind.String)
            return Error(id, -32602, "Invalid params: name must be a string");
        var name = nv.GetValue<string>();
        if (!Tools.Any(t => t.Name == name))
            return Error(id, -32602, "Invalid params: unknown tool: " + name);
        var args = p["arguments"] switch
        {
            null => new JsonObject(),
            JsonObject o => (JsonObject)o.DeepClone(),
            _ => null,
        };
        if (args is null)
            return Error(id, -32602, "Invalid params: arguments must be an object");

        var envelope = Call!(name, args);
        var ok = envelope["status"] is JsonValue sv && sv.TryGetValue<string>(out var status) && status == "ok";
        return Result(id, new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Summarize?.Invoke(envelope) ?? "" }),
            ["structuredContent"] = envelope,
            ["isError"] = !ok,
        });
    }

    private static JsonObject Result(JsonNode? id, JsonNode result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["result"] = result,
    };

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    public static JsonArray Strings(params IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var v in values) array.Add(v);
        return array;
    }

    /// <summary>The compact JSON text exactly as the server sends it (UTF-8 characters kept as they are).</summary>
    public static string Serialize(JsonNode? node) => node?.ToJsonString(Compact) ?? "null";
}
