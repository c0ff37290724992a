/*
 * Sets up uvc's MCP server and skill in the AI tools on this PC, for McpSetupPanel. Each tool keeps
 * its MCP servers in a user config file: Install writes one entry named after the command (the uvc
 * beside the app, run as `mcp --allow-file <AllowFile>`), keeping a .bak-<time> copy of a file it
 * rewrites, and puts a SKILL.md where the tool reads user skills; Remove takes out only what
 * Install wrote. JSON configs are edited with System.Text.Json, Codex's config.toml only in its own
 * table, as text. Every path is worked out from the home folder at each call.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace UwDiff.App;

public sealed class AiToolSetup
{
    public static IReadOnlyList<AiTool> AllTools { get; } = Enum.GetValues<AiTool>();
    public static bool IsSupported => true;
    public static string DisplayName(AiTool tool) => tool switch
    {
        AiTool.Claude => "Claude Code",
        AiTool.ClaudeDesktop => "Claude Desktop",
        AiTool.Codex => "Codex",
        AiTool.Gemini => "Gemini CLI",
        _ => "VS Code",
    };
    public static bool HasSkill(AiTool tool) => tool != AiTool.ClaudeDesktop;

    public string CommandName => "uvc";
    /// <summary>Where the app keeps what it sets up (the allowed-folder list).</summary>
    public string DataDir => Path.Combine(Home, ".config", "uwvcmp");
    /// <summary>The file `uvc mcp --allow-file` reads (UvcMcpServer.Help).</summary>
    public string AllowFile => Path.Combine(DataDir, "uvc-mcp-allow");
    /// <summary>The language of the output of InstallAsync and RemoveAsync.</summary>
    public bool English { get; set; }
    public string AllowedMissingMessage =>
        $"許可フォルダの一覧が要ります。先に MCP の許可フォルダを足してください（{AllowFile} にフォルダがありません）。どの AI ツールにも書いていません。";

    /// <summary>True when no allowed folder is stored (or the list cannot be read).</summary>
    public bool AllowedMissing()
    {
        try { return LoadAllowed().Count == 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>One folder a line; blank lines and lines starting with # are skipped.</summary>
    public List<string> LoadAllowed() => File.Exists(AllowFile)
        ? File.ReadAllLines(AllowFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList()
        : [];

    public void SaveAllowed(IEnumerable<string> folders)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(AllowFile, "# uvc mcp --allow-file が読む、読んでよいフォルダ（1 行 1 フォルダ）\n"
            + string.Concat(folders.Distinct().Select(f => f + "\n")));
    }

    public Task<IReadOnlyDictionary<AiTool, AiToolState>> StatusAsync()
        => Task.FromResult<IReadOnlyDictionary<AiTool, AiToolState>>(AllTools.ToDictionary(t => t, State));

    public Task<(bool Ok, string Output)> InstallAsync(AiTool tool) => Task.FromResult(Run(tool, install: true));

    public Task<(bool Ok, string Output)> RemoveAsync(AiTool tool) => Task.FromResult(Run(tool, install: false));

    /// <summary>The command that ships beside the app.</summary>
    internal static string CommandPath(string name)
        => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    static string Home => Environment.GetEnvironmentVariable(OperatingSystem.IsWindows() ? "USERPROFILE" : "HOME") is { Length: > 0 } h
        ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Where desktop apps keep their per-user settings.</summary>
    static string AppConfig => OperatingSystem.IsWindows()
        ? Environment.GetEnvironmentVariable("APPDATA") is { Length: > 0 } a ? a : Path.Combine(Home, "AppData", "Roaming")
        : OperatingSystem.IsMacOS() ? Path.Combine(Home, "Library", "Application Support") : Path.Combine(Home, ".config");

    /// <summary>The folder that tells the tool is on this PC, its config file and its user skill folder.</summary>
    static (string Folder, string Config, string Skills) Where(AiTool tool) => tool switch
    {
        AiTool.Claude => (Path.Combine(Home, ".claude"), Path.Combine(Home, ".claude.json"), Path.Combine(Home, ".claude", "skills")),
        AiTool.ClaudeDesktop => (Path.Combine(AppConfig, "Claude"), Path.Combine(AppConfig, "Claude", "claude_desktop_config.json"), ""),
        AiTool.Codex => (Path.Combine(Home, ".codex"), Path.Combine(Home, ".codex", "config.toml"), Path.Combine(Home, ".codex", "skills")),
        AiTool.Gemini => (Path.Combine(Home, ".gemini"), Path.Combine(Home, ".gemini", "settings.json"), Path.Combine(Home, ".gemini", "skills")),
        _ => (Path.Combine(AppConfig, "Code", "User"), Path.Combine(AppConfig, "Code", "User", "mcp.json"), Path.Combine(Home, ".copilot", "skills")),
    };

    string T(string ja, string en) => English ? en : ja;

    AiToolState State(AiTool tool)
    {
        var (folder, config, _) = Where(tool);
        if (!Directory.Exists(folder) && !File.Exists(config)) return AiToolState.Missing;
        try
        {
            if (!File.Exists(config)) return AiToolState.Available;
            string text = File.ReadAllText(config);
            return (tool == AiTool.Codex ? TomlOurs(text) : JsonOurs(tool, text)) switch
            {
                null => AiToolState.Available,
                true => AiToolState.Installed,
                false => AiToolState.HandRegistered,
            };
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return AiToolState.Unreadable; }
    }

    (bool Ok, string Output) Run(AiTool tool, bool install)
    {
        var (folder, config, _) = Where(tool);
        var log = new List<string>();
        try
        {
            var state = State(tool);
            if (state == AiToolState.Missing) return (false, T("この PC に見つかりません: ", "Not found on this PC: ") + folder);
            if (state == AiToolState.Unreadable)
                return (false, T("設定ファイルが読めないので、書き換えません: ", "The config file cannot be read, so it is left as is: ") + config);
            if (install && !File.Exists(CommandPath(CommandName)))
                return (false, T("アプリの横に見つかりません: ", "Not found beside the app: ") + CommandPath(CommandName));
            if (state == AiToolState.HandRegistered)
            {
                log.Add(T($"手で登録した {CommandName} があるので、書き換えません: ", $"{CommandName} is registered by hand, so it is left as is: ") + config);
                if (install) return (false, log[0]);
            }
            else if (install || state == AiToolState.Installed) EditConfig(tool, config, install, log);
            if (HasSkill(tool)) Skill(tool, install, log);
            return (true, string.Join("\n", log));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Add(e.Message);
            return (false, string.Join("\n", log));
        }
    }

    void EditConfig(AiTool tool, string config, bool install, List<string> log)
    {
        string? old = File.Exists(config) ? File.ReadAllText(config) : null;
        string text = tool == AiTool.Codex ? EditToml(old ?? "", install) : EditJson(tool, old, install);
        if (old is not null) log.Add(T("元の物の控え: ", "The original is kept as: ") + Backup(config));
        else Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, text);
        log.Add((install ? T("書きました: ", "Wrote: ") : T("外しました: ", "Removed from: ")) + config);
    }

    static string Backup(string file)
    {
        string stem = file + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), bak = stem;
        for (int n = 2; File.Exists(bak); n++) bak = stem + "-" + n;
        File.Copy(file, bak);
        return bak;
    }

    // ---- JSON configs (mcpServers; VS Code: servers) ---------------------------

    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string ServersKey(AiTool tool) => tool == AiTool.VsCode ? "servers" : "mcpServers";

    /// <summary>Null for no text; comments and trailing commas are allowed (VS Code writes them).</summary>
    static JsonObject? ParseJson(string? text)
    {
        if (text is null) return null;
        if (text.Trim().Length == 0) return new JsonObject();
        return JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            as JsonObject ?? throw new JsonException("not a JSON object");
    }

    JsonObject Entry(AiTool tool)
    {
        var e = new JsonObject();
        if (tool is AiTool.Claude or AiTool.VsCode) e["type"] = "stdio";
        e["command"] = CommandPath(CommandName);
        e["args"] = new JsonArray("mcp", "--allow-file", AllowFile);
        return e;
    }

    /// <summary>Null when there is no entry of the command's name; true when Install wrote it.</summary>
    bool? JsonOurs(AiTool tool, string text)
    {
        var servers = ParseJson(text)![ServersKey(tool)];
        if (servers is null) return null;
        if (servers is not JsonObject o) throw new JsonException(ServersKey(tool) + " is not an object");
        if (o[CommandName] is not { } entry) return null;
        return entry["args"] is JsonArray a && a.Select(x => x?.ToString()).SequenceEqual(["mcp", "--allow-file", AllowFile]);
    }

    string EditJson(AiTool tool, string? old, bool install)
    {
        var root = ParseJson(old) ?? new JsonObject();
        if (root[ServersKey(tool)] is not JsonObject servers) root[ServersKey(tool)] = servers = new JsonObject();
        if (install) servers[CommandName] = Entry(tool);
        else servers.Remove(CommandName);
        return root.ToJsonString(Pretty) + "\n";
    }

    // ---- Codex config.toml: only the [mcp_servers.<command>] table -------------

    static string TomlString(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    string ArgsLine => $"args = [\"mcp\", \"--allow-file\", {TomlString(AllowFile)}]";

    /// <summary>From the table's header to the next table, without the blank lines at its end.</summary>
    (int Start, int End)? TomlSection(List<string> lines)
    {
        string n = Regex.Escape(CommandName);
        var header = new Regex($@"^\s*\[\s*mcp_servers\s*\.\s*(""{n}""|'{n}'|{n})\s*\]\s*(#.*)?$");
        int i = lines.FindIndex(l => header.IsMatch(l));
        if (i < 0) return null;
        int j = i + 1;
        while (j < lines.Count && !lines[j].TrimStart().StartsWith('[')) j++;
        while (j > i + 1 && lines[j - 1].Trim().Length == 0) j--;
        return (i, j);
    }

    bool? TomlOurs(string text)
    {
        var lines = text.Split('\n').ToList();
        return TomlSection(lines) is { } s ? lines.Skip(s.Start).Take(s.End - s.Start).Any(l => l.Trim() == ArgsLine) : null;
    }

    string EditToml(string text, bool install)
    {
        string nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(nl).ToList();
        string ours = $"[mcp_servers.{CommandName}]{nl}command = {TomlString(CommandPath(CommandName))}{nl}{ArgsLine}";
        if (TomlSection(lines) is { } s)
        {
            lines.RemoveRange(s.Start, s.End - s.Start);
            if (install) lines.Insert(s.Start, ours);
            // Install put a blank line before the table it added.
            else if (s.Start > 0 && lines[s.Start - 1].Trim().Length == 0) lines.RemoveAt(s.Start - 1);
            return string.Join(nl, lines);
        }
        if (!install) return text;
        if (text.Length > 0 && !text.EndsWith('\n')) text += nl;
        return text + (text.Length > 0 ? nl : "") + ours + nl;
    }

    // ---- the skill --------------------------------------------------------------

    const string SkillMark = "<!-- UwVCmp の「MCP の設定」が置いたスキル";

    string SkillText => $"""
        ---
        name: {CommandName}
        description: 2 つのファイル・フォルダ（テキスト、CSV・TSV・Excel の表、Word、PDF など）の違いを調べるときに、{CommandName} の MCP ツールで比べる。Compare two files with {CommandName}'s MCP tools.
        ---
        {SkillMark}（解除で消えます） -->

        # {CommandName} で比べる

        2 つのファイル（旧・新）の違いを調べるときは、両方を読んで見比べずに、MCP サーバー {CommandName} のツールを使う。

        1. uvc_compare で比べる（旧・新のパス。表ならキー列）。比較 ID（compareId）と件数の概要が返る。
        2. uvc_summary で集計する（種別ごと・列ごとなど）。
        3. uvc_changes で明細を見る（種別・列・キーで絞れる）。

        読めるのは許可フォルダの中だけ。断られたら、UwVCmp の「ヘルプ ＞ MCP の設定…」で許可フォルダを足すよう利用者に伝える。

        """;

    void Skill(AiTool tool, bool install, List<string> log)
    {
        string file = Path.Combine(Where(tool).Skills, CommandName, "SKILL.md");
        bool there = File.Exists(file), ours = there && File.ReadAllText(file).Contains(SkillMark);
        if (install)
        {
            if (there && !ours) { log.Add(T("別のスキルがあるので、置きません: ", "Another skill is there, so it is left as is: ") + file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, SkillText);
            log.Add(T("スキルを置きました: ", "Put the skill: ") + file);
        }
        else if (ours)
        {
            File.Delete(file);
            if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)!).Any()) Directory.Delete(Path.GetDirectoryName(file)!);
            log.Add(T("スキルを外しました: ", "Removed the skill: ") + file);
        }
    }
}
