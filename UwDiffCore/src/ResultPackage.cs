/*
 * The result folder of one comparison (-result DIR): result.json names the mode, the inputs, the
 * conditions, the summary lines and the result file, plus, for text, the encodings and the saved
 * line indexes. The comparison writes result.json last, so a folder without it holds no result.
 * Files inside the folder are stored by name and read back as full paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UwDiff.Core;

public sealed class ResultPackage
{
    public const string FileName = "result.json";

    public string Mode { get; init; } = "text";
    public string Old { get; init; } = "";
    public string New { get; init; } = "";
    public IReadOnlyList<string> Keys { get; init; } = [];
    public bool IgnoreSpaceChange { get; init; }
    public bool IgnoreAllSpace { get; init; }
    public bool IgnoreCase { get; init; }
    /// <summary>The summary lines the comparison printed.</summary>
    public IEnumerable<string> Summary { get; set; } = [];
    /// <summary>Full path of the result file (hunks.bin, diff.csv or the folder CSV), or null.</summary>
    public string? ResultFile { get; init; }
    public string? OldEncoding { get; set; }
    public string? NewEncoding { get; set; }
    public string? OldIndex { get; set; }
    public string? NewIndex { get; set; }

    /// <summary>Makes a new, empty folder for one result under tempDir (the system temp folder when null).</summary>
    public static string NewFolder(string? tempDir)
    {
        string dir = Path.Combine(tempDir ?? Path.GetTempPath(), $"result-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes dir/result.json (call it after every other file of the result).</summary>
    public void Save(string dir)
    {
        string? Inside(string? path) => path is null ? null
            : string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal)
                ? Path.GetFileName(path) : Path.GetFullPath(path);
        var o = new JsonObject
        {
            ["mode"] = Mode,
            ["old"] = Old,
            ["new"] = New,
            ["keys"] = new JsonArray(Keys.Select(k => (JsonNode?)k).ToArray()),
            ["ignoreSpaceChange"] = IgnoreSpaceChange,
            ["ignoreAllSpace"] = IgnoreAllSpace,
            ["ignoreCase"] = IgnoreCase,
            ["oldEncoding"] = OldEncoding,
            ["newEncoding"] = NewEncoding,
            ["summary"] = new JsonArray(Summary.Select(k => (JsonNode?)k).ToArray()),
            ["resultFile"] = Inside(ResultFile),
            ["oldIndex"] = Inside(OldIndex),
            ["newIndex"] = Inside(NewIndex),
        };
        OutputGuard.WriteAllText(Path.Combine(dir, FileName), o.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }) + "\n");
    }

    /// <summary>Reads dir/result.json; throws IOException, InvalidDataException or JsonException.</summary>
    public static ResultPackage Load(string dir)
    {
        string file = Path.Combine(dir, FileName);
        if (!File.Exists(file)) throw new FileNotFoundException($"{FileName} がありません（比較の結果の置き場ではありません）: {dir}", file);
        if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o || o["mode"] is not JsonValue || o["old"] is not JsonValue || o["new"] is not JsonValue)
            throw new InvalidDataException($"{FileName} の形が違います: {file}");
        string? Str(string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        bool Flag(string name) => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        IReadOnlyList<string> List(string name) => o[name] is JsonArray a ? a.Select(x => x?.ToString() ?? "").ToList() : [];
        string? Full(string? name) => name is null ? null : Path.Combine(dir, name);
        return new ResultPackage
        {
            Mode = Str("mode")!,
            Old = Str("old")!,
            New = Str("new")!,
            Keys = List("keys"),
            IgnoreSpaceChange = Flag("ignoreSpaceChange"),
            IgnoreAllSpace = Flag("ignoreAllSpace"),
            IgnoreCase = Flag("ignoreCase"),
            Summary = List("summary"),
            ResultFile = Full(Str("resultFile")),
            OldEncoding = Str("oldEncoding"),
            NewEncoding = Str("newEncoding"),
            OldIndex = Full(Str("oldIndex")),
            NewIndex = Full(Str("newIndex")),
        };
    }
}
