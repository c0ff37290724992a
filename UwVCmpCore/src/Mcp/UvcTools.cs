/*
 * Provides three MCP tools for comparing two files, plus one tool that follows paging cursors, and
 * routes each call by name after a license check. uvc_compare checks its arguments and resolves
 * both paths through the sandbox. It turns the options into a command-line argument list for
 * CompareStore.Run and returns a compare ID with counts. uvc_summary and uvc_changes reopen the
 * saved result by that ID, then aggregate it or page through its rows. Every response is a JSON
 * envelope marked with the "uvc" key, and failures come back as refusal envelopes rather than
 * exceptions. Fit, FitAll and Shrink cut output to the UvgLimits caps, continuation offsets go out
 * through McpCursor.Attach, and Summarize turns any envelope into one line of text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UwView.Pro.Core.Mcp;

namespace UwVCmp.Core.Mcp;

/// <summary>uvc_*（ファイル比較）。ファイルを書き換えるツールは持たない（比較は読むだけ。反映は利用者の操作）。</summary>
public sealed class UvcTools
{
    /// <summary>
    /// Property name that marks a response envelope (its value is "1"); the same key is passed to
    /// McpCursor.Tool when the cursor tool is registered.
    /// </summary>
    public const string EnvelopeKey = "uvc";
    /// <summary>
    /// This one name is both registered through McpCursor.Tool and matched in Call's switch, so a
    /// cursor call is routed back to this class.
    /// </summary>
    public const string NextTool = "uvc_next";

    /// <summary>
    /// Guidance text for the client, covering call order and the meaning of response fields such as
    /// stale, nextCursor, hasMore, nextOffset, contentTruncated and outputTruncated. If those field
    /// names change in the methods below, this text must change with them.
    /// </summary>
    public const string Instructions =
        "UwVCmp（uvc）で、2 つのファイル（旧・新）を比べて、その結果を調べるツールです。比べるのは利用者の PC の中で、返した抜粋だけが AI に渡ります。\n"
        + "使う順番:\n"
        + "1. uvc_compare で比べる（旧・新のパス。表ならキー列）。比較 ID（compareId）と件数の概要が返る。同じ入力・同じ条件なら比べ直さず同じ ID を返す。\n"
        + "2. uvc_summary で集計する（種別ごと・列ごと・キーの先頭の桁ごと・数値の列の増減率のしきい値・要確認）。\n"
        + "3. uvc_changes で明細を見る（種別・列・キー・しきい値を超えたもの・要確認だけ、に絞れる）。\n"
        + "決まり:\n"
        + "- 件数・増減率・「しきい値を超えたか」は AI が自分で計算せず、uvc_summary・uvc_changes の値を使ってください。\n"
        + "- 読めるのは許可フォルダの中のファイルだけです（平文の CSV・TSV・テキスト・圧縮・Excel・Word・PDF と、UwVGrep の .uwvz）。\n"
        + "  .uwvz に複数のファイルが入っているときは oldFile・newFile で 1 本を選びます。\n"
        + "- 表（mode: table）はキー列（keys）で行を対応付けます。キー列は推測で埋めず、分からなければ利用者に聞いてください。\n"
        + "  キーが重複している（warnings.duplicateKeys が 0 でない）ときは、対応付けが当てにならないことを伝えてください。\n"
        + "- 変更をファイルに反映することは、このツールではしません。反映は利用者が uvc apply（または画面）で行います。\n"
        + "- stale: true は、保存したときから入力が変わっている印です（「前の比較」）。比べ直すには uvc_compare をもう一度呼びます。\n"
        + "- 返す量には上限があります。続きがあるときは応答に nextCursor が付きます。それをそのまま uvc_next に渡すと続きが返ります\n"
        + "  （nextCursor が無くなれば最後まで取り終わっています）。uvc_changes は hasMore が true のとき、nextOffset を offset に\n"
        + "  （nextLineOffset があれば lineOffset にも）入れて呼び直しても同じです。total・groupCount・count は全部の件数です（返した分だけの数ではありません）。\n"
        + "  contentTruncated が true なら、返した中に切り詰めた値・行（truncated・textTruncated の付いたもの）か、大きすぎて中身を省いた件（omitted）があります。\n"
        + "  その続きは取れないので、「全部を読んだ」とは言わないでください。outputTruncated は hasMore か contentTruncated のどちらかが true のとき true です。\n"
        + "- license_required が返ったら、UwVCmp のライセンス（試用を含む）が要ることと、UwVCmp の設定の「ライセンス」から登録できること（試用は購入ページで 7 日試用を選んで届いたキーを登録）を伝えてください。";

    /// <summary>
    /// Built once per instance; it holds four tools: compare, summary, changes and the
    /// cursor-following tool.
    /// </summary>
    public IReadOnlyList<McpTool> Tools { get; } = BuildTools();

    /// <summary>
    /// Resolves requested paths and gives refusal text; it is used both when paths are first given
    /// and when a saved comparison is reopened.
    /// </summary>
    private readonly UvgSandbox _sandbox;
    /// <summary>
    /// Supplies the license checks and the data folder where saved comparisons are looked up.
    /// </summary>
    private readonly UvcEnvironment _env;
    /// <summary>
    /// Caps that bound top, limit and maxBytes, and the size of every summary response.
    /// </summary>
    private readonly UvgLimits _limits;

    public UvcTools(UvgSandbox sandbox, UvcEnvironment env, UvgLimits? limits = null)
    {
        _sandbox = sandbox;
        _env = env;
        // Without explicit limits, at most 200 lines or items and 64 KiB of serialized JSON per
        // response.
        _limits = limits ?? new UvgLimits(MaxLines: 200, MaxBytes: 64 * 1024);
    }

    /// <summary>
    /// Builds the JSON Schemas the client sees. The checks in each handler repeat these rules at
    /// run time, so both must be kept in step.
    /// </summary>
    private static IReadOnlyList<McpTool> BuildTools()
    {
        static JsonObject Str(string description) => new()
        {
            ["type"] = "string",
            ["description"] = description,
        };
        static JsonObject Bool(string description) => new()
        {
            ["type"] = "boolean",
            ["description"] = description,
        };
        static JsonObject StrList(string description) => new()
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["type"] = "string" },
            ["description"] = description,
        };
        // Shared by uvc_summary's thresholds and uvc_changes' filter.thresholds; ParseThresholds
        // enforces the same shape when a call arrives.
        static JsonObject Thresholds() => new()
        {
            ["type"] = "array",
            ["description"] = "数値の列の増減率のしきい値。例 [{\"column\":\"価格\",\"changePercent\":20}]（旧値から 20% 以上、増えたか減ったもの）",
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["column"] = Str("列の名前"),
                    ["changePercent"] = new JsonObject { ["type"] = "number", ["description"] = "増減率（%）の大きさ" },
                },
                ["required"] = McpStdioServer.Strings("column", "changePercent"),
                ["additionalProperties"] = false,
            },
        };

        // Only uvc_compare is marked ReadOnly: false, because it stores a result on the local
        // machine; none of the four tools writes to the compared files.
        return
        [
            new McpTool(
                Name: "uvc_compare",
                Title: "2 つのファイルを比べる",
                Description:
                    "旧と新を比べて、比較 ID と件数の概要（追加・削除・変更・同じ）を返す。"
                    + "mode は text（行の並びを保つテキストの比較）か table（キー列で行を対応付ける表の比較）。"
                    + "使うとき: 2 つの版の違いを調べ始めるとき（商品マスターの新旧・設定ファイルの新旧・ログの昨日と今日）。"
                    + "使わないとき: もう比較 ID を持っていて、集計や明細が欲しいだけのとき（uvc_summary・uvc_changes を使う。比べ直さない）。"
                    + "結果は利用者の PC の中に保存する（比べるファイルには何も書かない）。",
                InputSchema: Schema(new JsonObject
                {
                    ["old"] = Str("旧のファイルのパス（許可フォルダの中。平文か .uwvz）"),
                    ["new"] = Str("新のファイルのパス（許可フォルダの中。平文か .uwvz）"),
                    ["oldFile"] = Str("旧が .uwvz で複数のファイルが入っているとき、比べる 1 本の名前"),
                    ["newFile"] = Str("新が .uwvz で複数のファイルが入っているとき、比べる 1 本の名前"),
                    ["mode"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = McpStdioServer.Strings("text", "table"),
                        ["description"] = "比べ方。省くと、keys があれば table・無ければ text",
                    },
                    ["keys"] = StrList("表のキー列（見出しの名前か #1 のような列番号。複数可）。table のとき必須"),
                    ["ignoreColumns"] = StrList("集計・明細で見ない列（更新日時など、変わって当たり前の列）"),
                    ["numericColumns"] = StrList("数値として増減率を見る列（uvc_summary の要確認〔旧値ゼロ・数として読めない〕の対象）"),
                    ["ignoreSpaceChange"] = Bool("テキスト: 空白の量の違いを無視する"),
                    ["ignoreAllSpace"] = Bool("テキスト: 空白・タブをすべて無視する"),
                    ["ignoreCase"] = Bool("テキスト: 英字の大文字・小文字を区別しない"),
                    ["strictEol"] = Bool("テキスト: 改行コード（\\r\\n と \\n）の違いも違いとみなす"),
                    ["delimiter"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = McpStdioServer.Strings("auto", ",", "tab", ";", "|"),
                        ["description"] = "表の区切り（既定 auto）",
                    },
                    ["quote"] = Bool("表の引用符（\"）を CSV の決まりどおり扱うか（既定 true。引用符を使わない TSV は false）"),
                    ["encoding"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = McpStdioServer.Strings("auto", "utf8", "cp932", "eucjp", "utf16le", "utf16be"),
                        ["description"] = "文字コード（既定 auto）",
                    },
                }, required: ["old", "new"]),
                ReadOnly: false),

            new McpTool(
                Name: "uvc_summary",
                Title: "比較結果を集計する",
                Description:
                    "保存した比較結果（compareId）を集計する。groupBy は kind（種別ごと）・column（列ごとの変更件数）・"
                    + "keyPrefix:<キー列>:<桁数>（キーの先頭の桁ごと）。"
                    + "thresholds で数値の列の増減率がしきい値以上の件数と上位を返す。"
                    + "要確認（キーの重複・旧値ゼロ・数として読めない）の件数と例も返す。"
                    + "使うとき: 「どの列が多く変わったか」「価格が 20% 以上動いたのは何件か」「どの商品分類に変更が集中しているか」。"
                    + "使わないとき: 1 件ずつの中身を読みたいとき（uvc_changes）。"
                    + "計算はすべてこのツールが行う。グループの続きがあれば nextCursor が付く（uvc_next に渡す）。"
                    + "しきい値を超えたものの全部は uvc_changes の filter.thresholds で取る。読むだけ。",
                InputSchema: Schema(new JsonObject
                {
                    ["compareId"] = Str("uvc_compare が返した比較 ID"),
                    ["groupBy"] = Str("kind・column・keyPrefix:<キー列>:<桁数>（既定 kind）"),
                    ["thresholds"] = Thresholds(),
                    ["top"] = Int("", 1),
                    ["offset"] = Int("", 0),
                }, required: ["compareId"]),
                ReadOnly: true),

            new McpTool(
                Name: "uvc_changes",
                Title: "比較結果の明細",
                Description:
                    "保存した比較結果（compareId）の明細を返す。表: キー・列・旧値・新値・増減率。テキスト: 旧・新の行番号と行。"
                    + "filter で絞れる。使うとき: 集計で見つけた所の中身を確かめるとき・根拠の行を示すとき。"
                    + "使わないとき: 件数だけ知りたいとき（uvc_summary）。"
                    + "返す量には上限があり、hasMore: true なら nextOffset を offset に"
                    + "（テキストで nextLineOffset があれば lineOffset にも）入れて続きを取る。"
                    + "上限より長い 1 行・1 件は切り詰めて textTruncated・truncated を付け、応答全体に contentTruncated: true を付ける"
                    + "（切り詰めた分の続きは取れない）。読むだけ。",
                InputSchema: Schema(new JsonObject
                {
                    ["compareId"] = Str("uvc_compare が返した比較 ID"),
                    ["filter"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["description"] = "絞り込み（省くと全部）",
                        ["properties"] = new JsonObject
                        {
                            ["kind"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["enum"] = McpStdioServer.Strings("added", "deleted", "changed"),
                                ["description"] = "種別",
                            },
                            ["column"] = Str("表: この列の変更だけ"),
                            ["key"] = Str("表: キーの値がこれに一致する行だけ（キー列が複数なら、どれかに一致）"),
                            ["thresholds"] = Thresholds(),
                            ["needsReview"] = Bool("表: 要確認（旧値ゼロ・数として読めない）だけ。numericColumns か thresholds の列が対象"),
                        },
                        ["additionalProperties"] = false,
                    },
                    ["limit"] = Int("", 1),
                    ["maxBytes"] = Int("", 1024),
                    ["offset"] = Int("", 0),
                    ["lineOffset"] = Int("", 0),
                }, required: ["compareId"]),
                ReadOnly: true),

            McpCursor.Tool(NextTool, EnvelopeKey),
        ];
    }

    /// <summary>
    /// The minimum set here matches the min the handlers pass to ToolArgs.Int for the same argument
    /// (for example 1 for top and limit, 1024 for maxBytes).
    /// </summary>
    internal static JsonObject Int(string description, int min = 0) => new()
    {
        ["type"] = "integer",
        ["minimum"] = min,
        ["description"] = description,
    };

    /// <summary>
    /// additionalProperties: false lets the schema reject unknown names; each handler also passes
    /// its allowed names to ToolArgs.
    /// </summary>
    internal static JsonObject Schema(JsonObject props, params string[] required) => new()
    {
        ["type"] = "object",
        ["properties"] = props,
        ["required"] = McpStdioServer.Strings(required),
        ["additionalProperties"] = false,
    };

    /// <summary>
    /// Entry point for every tool. The license is rechecked on every call, cursor calls included,
    /// because Follow re-enters through this method. Known exception types become refusal
    /// envelopes; any other exception type propagates to the caller.
    /// </summary>
    public JsonObject Call(string name, JsonObject arguments)
    {
        try
        {
            // RevalidateLicense runs before the Licensed() check, so the check sees a freshly
            // revalidated state.
            _env.RevalidateLicense();
            if (!_env.Licensed())
                throw new ToolRefusedException(
                    "license_required",
                    UvcLicense.Needed("MCP から比べる", "Comparing from MCP"));
            // McpCursor.Follow receives Pageable and this method as its callback; a null result
            // means the cursor could not be used and becomes an invalid_input refusal.
            return name switch
            {
                "uvc_compare" => Compare(arguments),
                "uvc_summary" => Summary(arguments),
                "uvc_changes" => Changes(arguments),
                NextTool => McpCursor.Follow(arguments, Pageable, Call)
                    ?? Refused(name, "invalid_input", "cursor が読めません。前の応答の nextCursor をそのまま渡してください"),
                _ => Refused(name, "invalid_input", $"知らないツールです: {name}"),
            };
        }
        catch (ToolRefusedException e)
        {
            // ToolRefusedException carries its own status (for example missing_parameters) and an
            // optional list of missing argument names.
            return Refused(name, e.Status, e.Message, e.Missing);
        }
        catch (FileNotFoundException e)
        {
            // A missing file is reported as a caller error, not as a failure, and the message
            // names the file.
            return Refused(name, "invalid_input", $"ファイルが見つかりません: {e.FileName}");
        }
        catch (ArgumentException e)
        {
            // Argument errors (including the rethrown compare message from CompareWith) are shown
            // to the user as invalid_input with their text unchanged.
            return Refused(name, "invalid_input", e.Message);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException
                                       or NotSupportedException or UnauthorizedAccessException)
        {
            // I/O, data-format, state and permission errors become status "failed"; the exception
            // message goes into error.
            return Refused(name, "failed", e.Message);
        }
    }

    /// <summary>
    /// Every response, success or refusal, starts with these three fields; Summarize relies on tool
    /// and status.
    /// </summary>
    private static JsonObject Envelope(string tool, string status) => new()
    {
        [EnvelopeKey] = "1",
        ["tool"] = tool,
        ["status"] = status,
    };

    /// <summary>拒否の応答。error は AI がそのまま読んで利用者へ伝える文。</summary>
    private static JsonObject Refused(string tool, string status, string message,
        IReadOnlyList<string>? missing = null)
    {
        // The envelope's tool field is the tool name that was asked for, even when that name is
        // unknown.
        var o = Envelope(tool, status);
        o["error"] = message;
        if (missing != null)
            o["missing"] = McpStdioServer.Strings(missing);
        return o;
    }

    // ===================== 比べる =====================

    private JsonObject Compare(JsonObject arguments)
    {
        // Lists every argument name uvc_compare accepts, matching the schema in BuildTools.
        var a = new ToolArgs(arguments, "uvc_compare", "old", "new", "oldFile", "newFile", "mode", "keys",
            "ignoreColumns", "numericColumns", "ignoreSpaceChange", "ignoreAllSpace", "ignoreCase",
            "strictEol", "delimiter", "quote", "encoding");

        // Holds the disposables returned by UwvzInputs.Pin. They are kept until CompareWith has
        // returned and are disposed in the finally block whether the comparison succeeds or
        // throws.
        var pins = new List<IDisposable>();
        try
        {
            // old is resolved before new, so a bad old path is reported first.
            var oldSpec = Input(a, "old", "oldFile", pins);
            var newSpec = Input(a, "new", "newFile", pins);
            return CompareWith(a, oldSpec, newSpec);
        }
        finally
        {
            foreach (var p in pins)
                p.Dispose();
        }
    }

    /// <summary>
    /// Checks mode and keys, builds the command-line argument list, runs the comparison with stderr
    /// captured, and assembles the response from the resulting CompareEntry.
    /// </summary>
    private JsonObject CompareWith(ToolArgs a, string oldSpec, string newSpec)
    {
        var keys = a.Strings("keys") ?? [];
        // When mode is omitted it follows keys. For example, keys ["商品コード"] with no mode gives
        // "table", and no keys gives "text".
        var mode = a.Str("mode") ?? (keys.Count > 0 ? "table" : "text");
        if (mode is not ("text" or "table"))
            throw a.Invalid("mode は text か table です");
        // The refusal names "keys" in missing, which Refused copies into the response, so the
        // client can ask the user rather than guess.
        if (mode == "table" && keys.Count == 0)
            throw new ToolRefusedException("missing_parameters",
                "uvc_compare: 表の比較にはキー列（keys）が要ります。推測で埋めず、利用者に確かめてください",
                ["keys"]);
        // Keys in text mode are rejected rather than silently ignored.
        if (mode == "text" && keys.Count > 0)
            throw a.Invalid("keys は mode: table のときに書きます");

        // The two positional specs come first, then the flags. For example, keys [A, B] with
        // ignoreCase gives [old, new, -key, A, -key, B, -i].
        var cli = new List<string> { oldSpec, newSpec };
        foreach (var k in keys)
        {
            cli.Add("-key");
            cli.Add(k);
        }
        if (a.Bool("ignoreSpaceChange")) cli.Add("-b");
        if (a.Bool("ignoreAllSpace")) cli.Add("-w");
        if (a.Bool("ignoreCase")) cli.Add("-i");
        if (a.Bool("strictEol")) cli.Add("-strict-eol");
        // Absent or "auto" adds no -d flag, leaving the default to the comparison code.
        var delim = a.Str("delimiter");
        if (delim is not null and not "auto")
        {
            cli.Add("-d");
            cli.Add(delim);
        }
        // -quote off is added only when quote is present and false; an absent quote keeps CSV
        // quoting on.
        if (a.Has("quote") && !a.Bool("quote"))
        {
            cli.Add("-quote");
            cli.Add("off");
        }
        // Like delimiter, "auto" or absent leaves the encoding choice to the comparison code.
        var enc = a.Str("encoding");
        if (enc is not null and not "auto")
        {
            cli.Add("-enc");
            cli.Add(enc);
        }

        CompareEntry entry;
        // Console.Error is swapped for a buffer during Run so its messages can be turned into the
        // refusal text. The original writer is restored in the finally block on every path.
        var captured = new StringWriter();
        var saved = Console.Error;
        Console.SetError(captured);
        try
        {
            entry = CompareStore.Run(cli.ToArray(), new UvcCli.Own(), _env,
                ignoreColumns: a.Strings("ignoreColumns"), numericColumns: a.Strings("numericColumns"));
        }
        catch (InvalidOperationException)
        {
            // Uses the last non-empty trimmed line written to stderr, or a fixed fallback text
            // when nothing was written.
            var msg = captured.ToString()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault() ?? "比べられませんでした";
            // Rethrown as ArgumentException so Call reports invalid_input. A 5-character "uvd: "
            // or "uvc: " prefix is removed, so "uvc: キー列がありません" becomes "キー列がありません".
            throw new ArgumentException(
                msg.StartsWith("uvd: ", StringComparison.Ordinal) || msg.StartsWith("uvc: ", StringComparison.Ordinal)
                    ? msg[5..] : msg);
        }
        finally
        {
            Console.SetError(saved);
        }

        // Response fields: identity and staleness from Describe, whether a saved result was
        // reused, the conditions used, overall counts, and warnings.
        var o = Envelope("uvc_compare", "ok");
        Describe(o, entry);
        o["reused"] = entry.Reused;
        // DeepClone is needed because a System.Text.Json node can belong to only one parent;
        // attaching the entry's own node would tie it to this response.
        o["conditions"] = entry.Conditions.DeepClone();
        o["summary"] = OverallSummary(entry);
        o["warnings"] = Warnings(entry);
        return o;
    }

    /// <summary>old・new は許可フォルダの中のパス。.uwvz は *File で 1 本選ぶ。</summary>
    private string Input(ToolArgs a, string name, string fileName, List<IDisposable> pins)
    {
        // Resolves one input: it must be inside the sandbox and be an existing file. Only for a
        // .uwvz can an inner entry be chosen.
        var requested = a.Required(name);
        // A null Resolve result means the path is refused, and the refusal text comes from the
        // sandbox itself.
        var path = _sandbox.Resolve(requested)
                   ?? throw a.Invalid(_sandbox.Refusal(requested));
        // A folder is checked for first, so passing a folder gets its own message rather than
        // "file not found".
        if (Directory.Exists(path))
            throw a.Invalid($"{name} はファイルを渡してください（フォルダどうしの比較はこのツールにはありません）: {requested}");
        if (!File.Exists(path))
            throw a.Invalid($"ファイルがありません: {requested}");

        // With no entry name the resolved path itself is the spec; a .uwvz without oldFile/newFile
        // goes through unchanged.
        var entry = a.Str(fileName);
        if (string.IsNullOrEmpty(entry))
            return path;
        // The extension check ignores case, so ".UWVZ" is accepted too.
        if (!path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase))
            throw a.Invalid($"{fileName} は {name} が .uwvz のときに書きます");
        // Pin yields the spec for the chosen entry and a disposable that Compare releases after
        // the comparison.
        pins.Add(UwvzInputs.Pin(path, entry, out var spec));
        return spec;
    }

    /// <summary>
    /// Shared by all three tools, so compare, summary and changes responses carry the same identity
    /// and staleness fields.
    /// </summary>
    private static void Describe(JsonObject o, CompareEntry entry)
    {
        o["compareId"] = entry.Id;
        o["mode"] = entry.Mode;
        // The null-conditional chain leaves old/new/createdAt null when the saved metadata lacks
        // them, rather than throwing.
        o["old"] = entry.Meta["inputs"]?["old"]?["spec"]?.DeepClone();
        o["new"] = entry.Meta["inputs"]?["new"]?["spec"]?.DeepClone();
        o["createdAt"] = entry.Meta["createdAt"]?.DeepClone();
        o["stale"] = entry.Stale;
        if (entry.Stale)
            o["notice"] = "前の比較です（保存したときから入力が変わっています）。比べ直すには uvc_compare をもう一度呼んでください";
    }

    /// <summary>
    /// Reads a count whatever numeric form is stored: long first, then int, then double (truncated
    /// toward zero, so 12.9 gives 12). A missing node, null counts or a non-number gives 0.
    /// </summary>
    private static long Count(JsonObject? counts, string name)
        => counts?[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n
           : counts?[name] is JsonValue v2 && v2.TryGetValue<int>(out var i) ? i
           : counts?[name] is JsonValue v3 && v3.TryGetValue<double>(out var d) ? (long)d
           : 0;

    /// <summary>比較全体の要約（mode で形が違う。counts から）。</summary>
    private static JsonObject OverallSummary(CompareEntry entry)
    {
        // Exit 0 is taken to mean the inputs are the same. Text and table results use different
        // count names, so the summary's shape depends on mode.
        var counts = entry.Counts;
        return entry.Mode == "text"
            ? new JsonObject
            {
                ["same"] = entry.Exit == 0,
                ["oldLines"] = Count(counts, "oldLines"),
                ["newLines"] = Count(counts, "newLines"),
                ["addedLines"] = Count(counts, "inserted"),
                ["deletedLines"] = Count(counts, "deleted"),
                ["changedPlaces"] = Count(counts, "changes"),
                ["sameLines"] = Count(counts, "equal"),
            }
            : new JsonObject
            {
                ["same"] = entry.Exit == 0,
                ["oldRows"] = Count(counts, "oldRows"),
                ["newRows"] = Count(counts, "newRows"),
                ["addedRows"] = Count(counts, "added"),
                ["deletedRows"] = Count(counts, "deleted"),
                ["changedRows"] = Count(counts, "changedRows"),
                ["changedCells"] = Count(counts, "changedCells"),
                ["sameRows"] = Count(counts, "same"),
            };
    }

    /// <summary>
    /// duplicateKeys is always present for tables, even as zeros. The only-in-one-side column lists
    /// appear only when non-empty, and transcoded appears only when it is true.
    /// </summary>
    private static JsonObject Warnings(CompareEntry entry)
    {
        var counts = entry.Counts;
        var o = new JsonObject();
        if (entry.Mode != "text")
        {
            o["duplicateKeys"] = new JsonObject { ["old"] = Count(counts, "oldDupKeys"), ["new"] = Count(counts, "newDupKeys") };
            foreach (var name in new[] { "oldOnlyColumns", "newOnlyColumns" })
            {
                if (counts?[name] is JsonArray cols && cols.Count > 0)
                    o[name] = cols.DeepClone();
            }
        }
        if (counts?["transcoded"] is JsonValue t && t.TryGetValue<bool>(out var tc) && tc)
            o["transcoded"] = true;
        return o;
    }

    // ===================== 集計・明細 =====================

    /// <summary>compareId から保存した比較結果を開く（無い・古い ID は復元しない＝取り違えない）。</summary>
    private CompareReader Open(ToolArgs a)
    {
        // compareId is required; a missing or unknown ID gives invalid_input.
        var id = a.Required("compareId");
        // Only an already-saved result is loaded; nothing is re-run here.
        var entry = CompareStore.LoadSaved(_env.DataFolder, id)
                    ?? throw a.Invalid($"比較 ID {id} の結果がありません（消えたか、ID が違う）。uvc_compare で比べ直してください");
        var real = CompareStore.RealInputPaths(entry);
        // Exactly two recorded real paths are required; a result without them cannot be checked
        // against the current sandbox, so it is refused.
        if (real.Count != 2)
            throw a.Invalid($"比較 ID {id} の結果には、比べたときに読んだファイルの実際の場所の記録がありません"
                            + "（前の版で保存したもの）。uvc_compare で比べ直してください");
        // 許可フォルダの外のファイルは読まない。
        if (real.Any(path => !string.Equals(_sandbox.Resolve(path), path, StringComparison.Ordinal)))
            throw a.Invalid(
                $"比較 ID {id} の旧・新は、今の許可フォルダの外です（比べたときと許可フォルダが違う）。"
                + $"許可フォルダの中のファイルで uvc_compare から比べ直してください。"
                + $"許可フォルダ: {string.Join("・", _sandbox.Roots)}");
        // Staleness is recomputed at every open through IsStale, and the with-expression puts it
        // on a copy of the entry given to the reader.
        return new CompareReader(entry with { Stale = CompareStore.IsStale(entry) });
    }

    /// <summary>
    /// One threshold: a column name and a change size in percent, compared against the absolute
    /// change.
    /// </summary>
    private sealed record Threshold(string Column, double Percent);

    /// <summary>
    /// An absent thresholds argument gives an empty list. Each element must be an object with a
    /// non-empty column and a numeric changePercent of at least 0. Positions in messages count from
    /// 1.
    /// </summary>
    private static List<Threshold> ParseThresholds(ToolArgs a)
    {
        var list = new List<Threshold>();
        var arr = a.Array("thresholds");
        if (arr is null)
            return list;
        for (var i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject o)
                throw a.Invalid($"thresholds の {i + 1} 番目は {{ column, changePercent }} で渡してください");
            var ta = new ToolArgs(o, $"thresholds の {i + 1} 番目", "column", "changePercent");
            if (ta.Str("column") is not { Length: > 0 } column)
                throw ta.Invalid("column が要ります");
            // The check is written as !(percent >= 0) so that NaN fails it as well as negative
            // numbers.
            if (o["changePercent"] is not JsonValue { } v || !v.TryGetValue<double>(out var percent) || !(percent >= 0))
                throw ta.Invalid("changePercent は 0 以上の数で渡してください");
            list.Add(new Threshold(column, percent));
        }
        return list;
    }

    /// <summary>増減率を小数 2 桁までの形にする。</summary>
    private static string Fixed(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Pairs key values with key column names by position and stops at the shorter of the two. A
    /// repeated column name keeps only its last value.
    /// </summary>
    private static JsonObject KeyOf(CompareReader reader, TableChange row)
    {
        var o = new JsonObject();
        for (var i = 0; i < row.Keys.Length && i < reader.KeyColumns.Count; i++)
            o[reader.KeyColumns[i]] = row.Keys[i];
        return o;
    }

    /// <summary>uvc_summary: GroupBy で集計し、thresholds の超過と、要確認（重複キー・旧値ゼロ・数として読めない）を返す（計算はここ。AI に明細を渡して数えさせない）。</summary>
    private JsonObject Summary(JsonObject arguments)
    {
        // Lists every argument name uvc_summary accepts.
        var a = new ToolArgs(arguments, "uvc_summary", "compareId", "groupBy", "thresholds", "top", "offset");
        // offset pages only column and keyPrefix groups; kind output has a fixed shape.
        var offset = a.Int("offset", 0) ?? 0;
        var reader = Open(a);
        var entry = reader.Entry;
        // top defaults to 10 and is capped at MaxLines. For example, top 500 with default limits
        // becomes 200.
        var top = Math.Min(a.Int("top", 1) ?? 10, _limits.MaxLines);
        // Without groupBy, rows are grouped by kind.
        var groupBy = a.Str("groupBy") ?? "kind";
        var thresholds = ParseThresholds(a);

        var o = Envelope("uvc_summary", "ok");
        Describe(o, entry);
        o["overall"] = OverallSummary(entry);
        o["warnings"] = Warnings(entry);

        // Text comparisons allow only kind grouping and no thresholds. Added and deleted come from
        // the saved counts, and the hunk count is found by enumerating all hunks.
        if (entry.Mode == "text")
        {
            if (groupBy != "kind")
                throw a.Invalid("テキストの比較の groupBy は kind だけです");
            if (thresholds.Count > 0)
                throw a.Invalid("thresholds は表の比較（mode: table）で使います");
            var hunkCount = reader.TextHunks().LongCount();
            o["groupBy"] = "kind";
            o["groups"] = new JsonArray
            {
                new JsonObject { ["group"] = "added", ["count"] = Count(entry.Counts, "inserted") },
                new JsonObject { ["group"] = "deleted", ["count"] = Count(entry.Counts, "deleted") },
            };
            o["hunks"] = hunkCount;
            // No lists are passed, so if this is over budget Shrink falls back to the minimal
            // envelope.
            Shrink(o, [], _limits.MaxBytes);
            return o;
        }

        // groupBy: kind / column / keyPrefix:<キー列>:<桁数>
        string? prefixKey = null;
        var prefixLen = 0;
        // Parses keyPrefix:<key column>:<digits>. For example, "keyPrefix:商品コード:2" gives the key
        // column 商品コード and length 2.
        if (groupBy.StartsWith("keyPrefix:", StringComparison.Ordinal))
        {
            var parts = groupBy.Split(':');
            // Exactly three parts are required, so a column name containing ':' is rejected.
            // NumberStyles.None rejects signs and spaces, and a length of 0 is rejected.
            if (parts.Length != 3 || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out prefixLen) || prefixLen < 1)
                throw a.Invalid("groupBy の keyPrefix は keyPrefix:<キー列>:<桁数> の形で書いてください（例 keyPrefix:商品コード:2）");
            prefixKey = parts[1];
        }
        else if (groupBy is not ("kind" or "column"))
            throw a.Invalid("groupBy は kind・column・keyPrefix:<キー列>:<桁数> のどれかです");

        // The ignored columns are the ones stored with the comparison, not per-call arguments.
        var ignore = entry.List("ignoreColumns").ToHashSet(StringComparer.Ordinal);
        // Numeric columns are the union of the saved numericColumns and the threshold columns, so
        // a threshold column is checked for review even if it was not declared at compare time.
        var numericCols = entry.List("numericColumns").Concat(thresholds.Select(t => t.Column)).ToHashSet(StringComparer.Ordinal);
        long added = 0, deleted = 0, cells = 0;
        // Distinct changed rows are found by joining keys with U+001F, so ["A","BC"] and
        // ["AB","C"] stay apart.
        var changedRows = new HashSet<string>(StringComparer.Ordinal);
        // Each group holds a three-slot counter indexed by kindIndex: 0 added, 1 deleted, 2
        // changed cells.
        var groups = new Dictionary<string, long[]>(StringComparer.Ordinal);   // [added, deleted, changedCells]
        // Keyed by column; ToDictionary throws ArgumentException on a repeated threshold column,
        // which Call reports as invalid_input.
        var thHits = thresholds.ToDictionary(t => t.Column, _ => new List<(double Pct, TableChange Row)>(), StringComparer.Ordinal);
        var thTotal = thresholds.ToDictionary(t => t.Column, _ => 0L, StringComparer.Ordinal);

        long oldValueZero = 0, notNumeric = 0;
        var zeroExamples = new JsonArray();
        var numericExamples = new JsonArray();
        // The prefix key column is looked up on the first row only, so when there are no rows an
        // unknown column name is not reported.
        var keyCol = -1;
        foreach (var row in reader.TableRows())
        {
            if (prefixKey is not null && keyCol < 0)
            {
                keyCol = reader.KeyColumns.ToList().IndexOf(prefixKey);
                if (keyCol < 0)
                    throw a.Invalid($"groupBy の {prefixKey} はキー列ではありません（キー列: {string.Join("・", reader.KeyColumns)}）");
            }
            // Changed cells in ignored columns are dropped from every count; added and deleted
            // rows are never dropped.
            if (row.Kind == "changed" && ignore.Contains(row.Column))
                continue;

            // Any kind other than added or deleted counts as a changed cell.
            var kindIndex = row.Kind switch { "added" => 0, "deleted" => 1, _ => 2 };
            if (kindIndex == 0) added++;
            else if (kindIndex == 1) deleted++;
            else
            {
                cells++;
                changedRows.Add(string.Join('\u001F', row.Keys));
            }

            // column groups only changed cells; keyPrefix takes the first prefixLen characters of
            // the chosen key. For example, prefixLen 2 maps "A1234" to "A1" and leaves "7" as "7".
            // kind needs no per-row group.
            string? group = groupBy switch
            {
                "column" => kindIndex == 2 ? row.Column : null,
                _ when prefixKey is not null => row.Keys[keyCol].Length <= prefixLen ? row.Keys[keyCol] : row.Keys[keyCol][..prefixLen],
                _ => null,      // kind は最後に固定形で出す（追加・削除・変更の順）
            };
            if (group is not null)
            {
                // The counter array is created on a group's first row and then updated in place.
                if (!groups.TryGetValue(group, out var c))
                    groups[group] = c = [0, 0, 0];
                c[kindIndex]++;
            }

            // The numeric checks apply only to changed cells in numeric columns.
            if (kindIndex == 2 && numericCols.Contains(row.Column))
            {
                var ov = CompareReader.Number(row.Old);
                var nv = CompareReader.Number(row.New);
                // If either side cannot be read as a number the cell counts as notNumeric; at most
                // three examples are kept, but the count covers them all.
                if (ov is null || nv is null)
                {
                    notNumeric++;
                    if (numericExamples.Count < 3)
                        numericExamples.Add(Item(reader, row, null));
                }
                else if (ov == 0)
                {
                    // A zero old value leaves the percentage undefined, so the cell is counted for
                    // review rather than checked against thresholds.
                    oldValueZero++;
                    if (zeroExamples.Count < 3)
                        zeroExamples.Add(Item(reader, row, null));
                }
                else
                {
                    // The percentage is relative to the absolute old value. For example, 100→125
                    // gives 25, and -50→-40 gives 10/50×100 = 20.
                    var pct = (nv.Value - ov.Value) / Math.Abs(ov.Value) * 100;
                    // Every threshold on this column whose size the absolute change reaches counts
                    // the cell as a hit.
                    foreach (var t in thresholds)
                        if (t.Column == row.Column && Math.Abs(pct) >= t.Percent)
                        {
                            // The total counts every hit, even those later trimmed from the top
                            // list.
                            thTotal[t.Column]++;
                            var hits = thHits[t.Column];
                            hits.Add((pct, row));
                            // Once the list holds more than 4×top hits, it is sorted by absolute
                            // change and cut back to top. With top 10, the 41st hit trims it to
                            // 10. This bounds memory; the total is kept separately.
                            if (hits.Count > top * 4)       // メモリ上限（上位に入らないものを持ち続けない）
                            {
                                hits.Sort((x, y) => Math.Abs(y.Pct).CompareTo(Math.Abs(x.Pct)));
                                hits.RemoveRange(top, hits.Count - top);
                            }
                        }
                }
            }
        }

        // Counts as recomputed here, after ignored columns are dropped, so they can differ from
        // the saved overall counts.
        o["counted"] = new JsonObject
        {
            ["addedRows"] = added,
            ["deletedRows"] = deleted,
            ["changedRows"] = changedRows.Count,
            ["changedCells"] = cells,
            ["ignoredColumns"] = McpStdioServer.Strings(ignore),
        };
        o["groupBy"] = groupBy;
        var rows = new JsonArray();
        // kind always gives three groups in fixed order, with no groupCount and no paging.
        if (groupBy == "kind")
        {
            rows.Add(new JsonObject { ["group"] = "added", ["count"] = added });
            rows.Add(new JsonObject { ["group"] = "deleted", ["count"] = deleted });
            rows.Add(new JsonObject { ["group"] = "changed", ["count"] = cells, ["rows"] = changedRows.Count });
        }
        else
        {
            // Groups are ordered by total count, largest first, with ordinal key order for ties so
            // pages are stable between calls; then offset and top are applied.
            foreach (var (g, c) in groups
                         .OrderByDescending(g => g.Value.Sum())
                         .ThenBy(g => g.Key, StringComparer.Ordinal)
                         .Skip(offset)
                         .Take(top))
                rows.Add(groupBy == "column"
                    ? new JsonObject { ["group"] = g, ["changedCells"] = c[2] }
                    : new JsonObject { ["group"] = g, ["added"] = c[0], ["deleted"] = c[1], ["changedCells"] = c[2], ["total"] = c.Sum() });
            // groupCount is the number of all groups, not only those returned.
            o["groupCount"] = groups.Count;
        }
        o["groups"] = rows;

        // For each threshold, reports its full hit count and the top hits by absolute change, each
        // with its percentage.
        if (thresholds.Count > 0)
        {
            var thArr = new JsonArray();
            foreach (var t in thresholds)
            {
                var topArr = new JsonArray();
                foreach (var (pct, row) in thHits[t.Column].OrderByDescending(x => Math.Abs(x.Pct)).Take(top))
                    topArr.Add(Item(reader, row, pct));
                thArr.Add(new JsonObject
                {
                    ["column"] = t.Column,
                    ["changePercent"] = t.Percent,
                    ["count"] = thTotal[t.Column],
                    ["top"] = topArr,
                });
            }
            o["thresholds"] = thArr;
        }
        // Review counts: duplicate keys from the saved counts, zero old values and non-numbers
        // from this pass, and the numeric columns used.
        o["needsReview"] = new JsonObject
        {
            ["duplicateKeys"] = new JsonObject { ["old"] = Count(entry.Counts, "oldDupKeys"), ["new"] = Count(entry.Counts, "newDupKeys") },
            ["oldValueZero"] = new JsonObject { ["count"] = oldValueZero, ["examples"] = zeroExamples },
            ["notNumeric"] = new JsonObject { ["count"] = notNumeric, ["examples"] = numericExamples },
            ["columns"] = McpStdioServer.Strings(numericCols),
        };

        // 上限（足りないときは各件を先に縮め、次にリストを減らし、最後は counts だけを返す）
        var fitParts = new List<JsonObject>();
        // Collects every item object in the response so FitAll can shorten their strings in place
        // before any list is cut.
        fitParts.AddRange(rows.OfType<JsonObject>());
        fitParts.AddRange(zeroExamples.OfType<JsonObject>());
        fitParts.AddRange(numericExamples.OfType<JsonObject>());
        if (o["thresholds"] is JsonArray thOut)
            foreach (var one in thOut.OfType<JsonObject>())
                if (one["top"] is JsonArray ta)
                    fitParts.AddRange(ta.OfType<JsonObject>());
        // Strings are shortened first; only if the response is still too large does Shrink remove
        // list entries.
        FitAll(o, fitParts, _limits.MaxBytes);
        // These names become keys in the omitted object, showing which list lost how many entries.
        var namedLists = new List<(string Name, JsonArray List)>
        {
            ("groups", rows),
            ("oldValueZero", zeroExamples),
            ("notNumeric", numericExamples),
        };
        if (o["thresholds"] is JsonArray thl)
            foreach (var one in thl.OfType<JsonObject>())
                if (one["top"] is JsonArray ta)
                    namedLists.Add(($"thresholds:{one["column"]?.GetValue<string>()}", ta));
        // Shrink may remove whole lists' entries, or as a last step replace the response with a
        // minimal one.
        Shrink(o, namedLists, _limits.MaxBytes);
        // 続き（kind は形が固定で少ない。offset がある形＝column・keyPrefix で続ける）
        if (groupBy != "kind" && o["groups"] is JsonArray groupArr && o["groupCount"] is not null)
        {
            // Paging applies to column and keyPrefix only. groupCount is gone if Shrink fell back
            // to the minimal response, and then no cursor is attached.
            o["offset"] = offset;
            // 続きがあれば nextCursor を付ける。上限に入らないときはグループを末尾から減らし、
            // 1 件も残らなければ nextCursor は付けない。
            while (offset + groupArr.Count < groups.Count && groupArr.Count > 0)
            {
                // The cursor is attached before the size check, because the cursor itself adds
                // bytes. For example, with 10 of 25 groups returned, nextOffset is 10; if that is
                // still too big, one group is dropped and nextOffset becomes 9.
                o["nextOffset"] = offset + groupArr.Count;
                McpCursor.Attach(o, "uvc_summary", arguments, ("offset", offset + groupArr.Count));
                if (Size(o) <= _limits.MaxBytes)
                    break;
                groupArr.RemoveAt(groupArr.Count - 1);
                o["outputTruncated"] = true;
                // When every group has been dropped, nextCursor is removed and the loop ends.
                if (groupArr.Count == 0)
                    o.Remove("nextCursor");
            }
        }
        return o;
    }

    /// <summary>明細 1 件（種別・キー。変更なら列・旧値・新値と、渡された増減率）。</summary>
    private static JsonObject Item(CompareReader reader, TableChange row, double? percent)
    {
        // Builds one detail object; column, old, new and the optional percentage appear only for
        // changed cells.
        var o = new JsonObject { ["kind"] = row.Kind, ["key"] = KeyOf(reader, row) };
        if (row.Kind == "changed")
        {
            o["column"] = row.Column;
            o["old"] = row.Old;
            o["new"] = row.New;
            // The percentage is rounded to at most two decimals through Fixed and parsed back, so
            // 12.3456 becomes 12.35 as a JSON number.
            if (percent is { } p)
                o["changePercent"] = double.Parse(Fixed(p), CultureInfo.InvariantCulture);
        }
        return o;
    }

    /// <summary>uvc_changes: 明細（limit / maxBytes で区切る。切ったら nextOffset を返す）。</summary>
    private JsonObject Changes(JsonObject arguments)
    {
        // Lists every argument name uvc_changes accepts.
        var a = new ToolArgs(arguments, "uvc_changes", "compareId", "filter", "limit", "maxBytes", "offset", "lineOffset");
        var reader = Open(a);
        var entry = reader.Entry;
        // limit defaults to MaxLines and never exceeds it; it counts lines in text mode and items
        // in table mode.
        var limit = Math.Min(a.Int("limit", 1) ?? _limits.MaxLines, _limits.MaxLines);
        // The byte budget defaults to MaxBytes and is capped by it. It is spent as lines or items
        // are added, and it is what stops the page.
        var budget = Math.Min(a.Int("maxBytes", 1024) ?? _limits.MaxBytes, _limits.MaxBytes);
        var offset = a.Int("offset", 0) ?? 0;
        var lineOffset = a.Int("lineOffset", 0) ?? 0;

        // A missing filter means no filtering; any non-object filter is refused.
        var filter = arguments["filter"] switch
        {
            null => new JsonObject(),
            JsonObject fo => fo,
            _ => throw a.Invalid("filter はオブジェクトで渡してください"),
        };
        // The filter gets its own ToolArgs so unknown filter names and bad values are reported
        // under "filter".
        var f = new ToolArgs(filter, "filter", "kind", "column", "key", "thresholds", "needsReview");
        var kind = f.Str("kind");
        if (kind is not (null or "added" or "deleted" or "changed"))
            throw f.Invalid("kind は added・deleted・changed のどれかです");

        var o = Envelope("uvc_changes", "ok");
        Describe(o, entry);
        var items = new JsonArray();
        long total = 0, returned = 0;
        var hasMore = false;
        var truncated = false;
        (long Offset, int LineOffset)? continuation = null;

        // In text mode each hunk with at least one selected line is one item, numbered by total.
        // offset chooses the first item, and lineOffset chooses the starting line within that item
        // only.
        if (entry.Mode == "text")
        {
            if (f.Has("column") || f.Has("key") || f.Has("thresholds") || f.Has("needsReview"))
                throw f.Invalid("テキストの比較で使える絞り込みは kind（added・deleted）だけです");
            if (kind == "changed")
                throw f.Invalid("テキストの比較の kind は added か deleted です");
            // linesLeft bounds lines across all hunks; chunkLines counts the lines returned and is
            // reported as returnedLines.
            var linesLeft = (long)limit;
            long chunkLines = 0;
            // cut is set once a hunk ends exactly at the limit or budget; the next matching hunk
            // then becomes the continuation point.
            var cut = false;
            foreach (var hunk in reader.TextHunks())
            {
                var selected = new List<(char Op, string Text, long OldLine, long NewLine)>();
                // Line counters start at the hunk's starts. Old advances on lines other than '+',
                // new on lines other than '-', and each line records the numbers from before its
                // own step. With starts 10/12 and lines ' ','-','+', the '-' line is old 11 and
                // the '+' line is new 13.
                var oldLine = hunk.OldStart;
                var newLine = hunk.NewStart;
                foreach (var (op, text) in hunk.Lines)
                {
                    var o0 = oldLine;
                    var n0 = newLine;
                    if (op != '+') oldLine++;
                    if (op != '-') newLine++;
                    // Lines left out by kind still advance the counters, so line numbers stay
                    // correct.
                    if ((kind == "added" && op != '+') || (kind == "deleted" && op != '-'))
                        continue;
                    selected.Add((op, text, o0, n0));
                }

                // Hunks with no selected line are not counted in total and take no index.
                if (selected.Count == 0)
                    continue;
                // total keeps counting past the page and past the continuation, so it is the full
                // number of matching hunks.
                var itemIndex = total++;
                if (itemIndex < offset || continuation is not null)
                    continue;
                if (cut)
                {
                    // The first matching hunk after a cut becomes the continuation, starting at
                    // its first line.
                    continuation = (itemIndex, 0);
                    continue;
                }
                var start = itemIndex == offset ? lineOffset : 0;
                // A lineOffset that reaches past the hunk's selected lines is refused rather than
                // giving an empty item.
                if (start >= selected.Count)
                    throw a.Invalid($"lineOffset {lineOffset} は、このまとまり（offset {offset}）の行数 {selected.Count} 以上です");

                var lines = new JsonArray();
                var i = start;
                for (; i < selected.Count; i++)
                {
                    var (op, text, oLine, nLine) = selected[i];
                    if (linesLeft <= 0)
                        break;
                    // A line larger than the remaining budget ends the page if lines were already
                    // returned. Only when it would be the first line is it cut to fit and marked.
                    var bytes = Encoding.UTF8.GetByteCount(text);
                    var textTruncated = false;
                    if (bytes > budget)
                    {
                        if (chunkLines > 0 || budget <= 0)
                            break;
                        text = CutToBytes(text, budget);
                        textTruncated = true;
                    }
                    linesLeft--;
                    chunkLines++;
                    // A cut line uses up the whole remaining budget, so nothing else follows it on
                    // this page.
                    budget -= textTruncated ? budget : bytes;
                    var line = new JsonObject
                    {
                        ["op"] = op switch { '+' => "added", '-' => "deleted", _ => "same" },
                        ["text"] = text,
                    };
                    // oldLine is set only for lines on the old side and newLine only for lines on
                    // the new side, so an added line has no oldLine.
                    if (op != '+') line["oldLine"] = oLine;
                    if (op != '-') line["newLine"] = nLine;
                    if (textTruncated)
                    {
                        line["textTruncated"] = true;
                        // textBytes gives the line's full UTF-8 size before cutting.
                        line["textBytes"] = bytes;
                        truncated = true;
                    }
                    lines.Add(line);
                    if (textTruncated)
                    {
                        // The cut line is stepped past, so the continuation starts at the next
                        // line; the cut-off rest of the line cannot be fetched.
                        i++;
                        break;
                    }
                }
                // A hunk whose lines were all held back adds no item, but it can still become the
                // continuation.
                if (lines.Count > 0)
                {
                    var item = new JsonObject
                    {
                        ["oldStart"] = hunk.OldStart,
                        ["newStart"] = hunk.NewStart,
                        ["lines"] = lines,
                    };
                    // fromLine tells the client this item starts partway through the hunk.
                    if (start > 0)
                        item["fromLine"] = start;
                    if (i < selected.Count)
                        item["linesTruncated"] = true;
                    items.Add(item);
                    returned++;
                }
                // A partly returned hunk continues at line i. A fully returned hunk that used up
                // the limit or budget sets cut. If no matching hunk follows, hasMore stays false.
                if (i < selected.Count)
                    continuation = (itemIndex, i);
                else if (linesLeft <= 0 || budget <= 0)
                    cut = true;
            }
            // hasMore for text is true exactly when a continuation point was found.
            hasMore = continuation is not null;
            o["returnedLines"] = chunkLines;
            o["unit"] = "hunks";
        }
        else
        {
            // Thresholds here come from the filter object, so error messages refer to the filter.
            var thresholds = ParseThresholds(f);
            var needsReview = f.Bool("needsReview");
            var columnFilter = f.Str("column");
            var keyFilter = f.Str("key");
            var ignore = entry.List("ignoreColumns").ToHashSet(StringComparer.Ordinal);
            var numericCols = entry.List("numericColumns").Concat(thresholds.Select(t => t.Column)).ToHashSet(StringComparer.Ordinal);
            // needsReview needs at least one numeric column, either saved with the comparison or
            // taken from the filter's thresholds.
            if (needsReview && numericCols.Count == 0)
                throw f.Invalid("needsReview を使うには、uvc_compare の numericColumns か、filter の thresholds で数値の列を示してください");

            // Filters apply in order: ignored columns, kind, column, key, thresholds, review. Only
            // rows passing all of them count toward total.
            foreach (var row in reader.TableRows())
            {
                if (row.Kind == "changed" && ignore.Contains(row.Column))
                    continue;
                if (kind is not null && row.Kind != kind) continue;
                // A column filter keeps only changed cells in that column; added and deleted rows
                // are dropped.
                if (columnFilter is not null && (row.Kind != "changed" || row.Column != columnFilter)) continue;
                // The key filter matches when any key value equals it exactly (ordinal), so with
                // several key columns it is an OR.
                if (keyFilter is not null && !row.Keys.Contains(keyFilter, StringComparer.Ordinal)) continue;

                // pct is computed only for changed cells in numeric columns; review mode keeps the
                // changed numeric cells whose pct is null.
                var pct = row.Kind == "changed" && numericCols.Contains(row.Column)
                    ? CompareReader.ChangePercent(row.Old, row.New) : null;
                if (thresholds.Count > 0)
                {
                    if (pct is null) continue;   // 数にならない値はしきい値で決められない（要確認で見る）
                    var p = pct.Value;
                    if (!thresholds.Any(t => t.Column == row.Column && Math.Abs(p) >= t.Percent)) continue;
                }
                if (needsReview)
                {
                    if (!(row.Kind == "changed" && numericCols.Contains(row.Column) && pct is null)) continue;
                }

                // total counts every matching row, including those before offset and those after
                // the page fills.
                if (total++ < offset) continue;
                // After the page fills, the loop goes on only to finish counting total.
                if (hasMore) continue;
                var item = Item(reader, row, pct);
                // The reason is notNumeric if either side cannot be read as a number; otherwise it
                // is oldValueZero.
                if (needsReview)
                    item["reason"] = CompareReader.Number(row.Old) is null || CompareReader.Number(row.New) is null
                        ? "notNumeric" : "oldValueZero";
                var size = Size(item);
                // 件数か残りのバイト数を超えたら続きにする。最初の 1 件だけは切り詰めてでも返す
                if (returned >= limit || size > budget && returned > 0)
                    hasMore = true;
                else
                {
                    // Only the first item can be over budget. It is cut by Fit, and if it still
                    // does not fit it is replaced by a placeholder giving its zero-based match
                    // index and full size.
                    if (size > budget)
                    {
                        var full = size;
                        item = Fit(item, budget);
                        if (Size(item) > budget)
                            item = new JsonObject { ["kind"] = row.Kind, ["index"] = total - 1, ["truncated"] = true, ["omitted"] = true, ["bytes"] = full };
                        size = Size(item);
                        truncated = true;
                    }
                    // The item's final size is taken from the budget, so later items see the
                    // remaining budget.
                    budget -= size;
                    items.Add(item);
                    returned++;
                }
            }
            // unit tells the client whether offsets count hunks or rows.
            o["unit"] = "rows";
            o["keyColumns"] = McpStdioServer.Strings(reader.KeyColumns);
        }

        // total, offset and returned are the same fields in both modes, so Summarize and cursors
        // need not know the mode.
        o["total"] = total;
        o["offset"] = offset;
        o["returned"] = returned;
        o["items"] = items;
        o["hasMore"] = hasMore;
        o["contentTruncated"] = truncated;
        // outputTruncated combines paging (hasMore) and value cutting (contentTruncated).
        o["outputTruncated"] = hasMore || truncated;
        if (entry.Mode == "text")
        {
            // The text continuation carries both offsets; the cursor is given lineOffset 0 when
            // the next item starts at its beginning.
            if (continuation is { } cont)
            {
                o["nextOffset"] = cont.Offset;
                if (cont.LineOffset > 0)
                    o["nextLineOffset"] = cont.LineOffset;
                McpCursor.Attach(o, "uvc_changes", arguments, ("offset", cont.Offset), ("lineOffset", cont.LineOffset));
            }
        }
        else if (hasMore)
        {
            // For tables the next offset is offset plus returned items. For example, offset 0 with
            // 50 returned gives 50.
            o["nextOffset"] = offset + returned;
            McpCursor.Attach(o, "uvc_changes", arguments, ("offset", offset + returned));
        }
        return o;
    }

    /// <summary>JSON にしたときの UTF-8 バイト数。</summary>
    private static int Size(JsonNode? node) => Encoding.UTF8.GetByteCount(McpStdioServer.Serialize(node));

    /// <summary>先頭から bytes バイト以内（UTF-8）。サロゲートの途中で切らない。</summary>
    private static string CutToBytes(string text, int bytes)
    {
        // Every UTF-16 char takes at least one UTF-8 byte, so the search starts at min(length,
        // bytes) and steps back until the prefix fits. For example, "あいう" with 7 bytes: 3 chars
        // take 9 bytes, 2 take 6, giving "あい".
        if (bytes <= 0)
            return "";
        var hi = Math.Min(text.Length, bytes);
        while (hi > 0 && Encoding.UTF8.GetByteCount(text.AsSpan(0, hi)) > bytes)
            hi--;
        // Dropping a trailing high surrogate keeps a surrogate pair from being split in the
        // returned prefix.
        if (hi > 0 && char.IsHighSurrogate(text[hi - 1]))
            hi--;
        return text[..hi];
    }

    /// <summary>1 件が予算を超えるときに、長い値（文字列）を切って、切ったのが分かる印をつける（切るだけ）。</summary>
    private static JsonObject Fit(JsonObject item, long budget)
    {
        // If the item fits, it is returned as is; otherwise a deep copy is cut so the original
        // stays whole.
        if (Size(item) <= budget)
            return item;
        var copy = (JsonObject)item.DeepClone();
        var leaves = new List<(JsonObject Obj, string Key, string Text)>();
        // Recurses only into nested objects; strings inside arrays and all non-string values stay
        // as they are.
        void Collect(JsonObject o)
        {
            foreach (var (k, v) in o.ToList())
            {
                if (v is JsonObject so)
                    Collect(so);
                else if (v is JsonValue sv && sv.TryGetValue<string>(out var str))
                    leaves.Add((o, k, str));
            }
        }
        Collect(copy);
        // truncated is set even when there are no strings to cut, so callers can see that fitting
        // was tried.
        copy["truncated"] = true;
        if (leaves.Count == 0)
            return copy;
        // The budget is split evenly across the strings and halved until the copy fits or reaches
        // 0. Each pass cuts from the original text. For example, 300 bytes over 3 strings gives
        // 100 each, then 50, then 25.
        var per = (int)Math.Clamp(budget / leaves.Count, 0, int.MaxValue);
        while (true)
        {
            foreach (var (o, k, str) in leaves)
                o[k] = CutToBytes(str, per);
            // At per 0 the copy is returned even if still over budget; callers check its size
            // again.
            if (Size(copy) <= budget || per == 0)
                return copy;
            per /= 2;
        }
    }

    /// <summary>上限を超えるとき、集計の各件の長い値を一律に切り詰める。</summary>
    private static void FitAll(JsonObject o, List<JsonObject> parts, long budget)
    {
        // Does nothing if there are no items or the response already fits.
        if (parts.Count == 0 || Size(o) <= budget)
            return;
        // Overhead is the response size minus the items' sizes, and each item gets an equal share
        // of what is left, never below 64 bytes. For example, budget 65536, overhead 5536 and 100
        // items give 600 each.
        var overhead = Size(o) - parts.Sum(p => Size(p));
        var each = Math.Max(64, (budget - overhead) / parts.Count);
        foreach (var p in parts)
        {
            if (Size(p) <= each)
                continue;
            // The cut copy's fields are moved into the original object, so the arrays that already
            // hold it keep the same node. Each field is removed from the copy first because a node
            // cannot have two parents.
            var small = Fit(p, each);
            p.Clear();
            foreach (var (k, v) in small.ToList())
            {
                small.Remove(k);
                p[k] = v;
            }
        }
        // Set whenever cutting was needed, even if some items were already small enough.
        o["outputTruncated"] = true;
    }

    /// <summary>上限内に入るまで、いちばん大きいリストの末尾から減らし、削った数を omitted に残す。</summary>
    private static void Shrink(JsonObject o, List<(string Name, JsonArray List)> lists, long budget)
    {
        // Returns at once if the response fits; otherwise it marks outputTruncated and adds an
        // omitted object that counts what was removed.
        if (Size(o) <= budget)
            return;
        o["outputTruncated"] = true;
        var omitted = new JsonObject();
        o["omitted"] = omitted;
        while (Size(o) > budget)
        {
            // Each round removes the last entry of the list whose serialized size is currently
            // largest, so the biggest lists shrink first.
            var target = lists.Where(l => l.List.Count > 0).OrderByDescending(l => Size(l.List)).FirstOrDefault();
            // When every list is empty the loop stops, and the later steps take over.
            if (target.List is null) break;
            target.List.RemoveAt(target.List.Count - 1);
            omitted[target.Name] = (omitted[target.Name]?.GetValue<int>() ?? 0) + 1;
        }
        // If removing list entries was enough, the lighter fallbacks below are skipped.
        if (Size(o) <= budget) return;
        // 一覧をすべて落としても入らないときは、必要な印だけを残す（壊れた JSON を返さない）
        foreach (var (owner, name) in new[]
                 {
                     ("counted", "ignoredColumns"), ("needsReview", "columns"),
                     ("warnings", "oldOnlyColumns"), ("warnings", "newOnlyColumns"),
                 })
            if (o[owner] is JsonObject oo && oo[name] is JsonArray list && list.Count > 0)
            {
                // These column lists are removed one at a time, stopping as soon as the response
                // fits; each removal is counted under "owner.name".
                omitted[$"{owner}.{name}"] = list.Count;
                oo.Remove(name);
                if (Size(o) <= budget)
                    return;
            }
        // Last step: keep only the envelope marks, identity, staleness and counts, so the client
        // still gets valid JSON it can act on.
        var min = new JsonObject();
        foreach (var key in new[] { EnvelopeKey, "tool", "status", "compareId", "mode", "stale", "counted", "overall" })
            if (o[key] is { } v)
                min[key] = v.DeepClone();
        min["outputTruncated"] = true;
        min["notice"] = "上限に入らないため、件数だけを返しました（--max-bytes を上げるか、groupBy・thresholds を減らしてください）";
        // If even that is too large, both count objects are dropped as well, leaving the envelope
        // and the notice.
        if (Size(min) > budget)
        {
            min.Remove("overall");
            min.Remove("counted");
        }
        // The response object is refilled in place so the caller's reference stays valid; each
        // field is removed from min before being added.
        o.Clear();
        foreach (var (k, v) in min.ToList())
        {
            min.Remove(k);
            o[k] = v;
        }
    }

    // ===================== 1 行サマリ =====================

    /// <summary>uvc_compare / uvc_summary / uvc_changes の応答を 1 行にする。拒否は状態ごとの決まった文に error を添える。</summary>
    public static string Summarize(JsonObject envelope)
    {
        // Any status other than ok gets a fixed prefix for its kind plus the error text; unknown
        // statuses are treated as failures.
        var status = StrOf(envelope["status"]);
        return status != "ok"
            ? status switch
            {
                "license_required" => $"ライセンスが要ります: {StrOf(envelope["error"])}",
                "missing_parameters" => $"引数が足りません（推測で埋めず、利用者に確かめてください）: {StrOf(envelope["error"])}",
                "invalid_input" => $"引数の誤り: {StrOf(envelope["error"])}",
                _ => $"失敗: {StrOf(envelope["error"])}",
            }
            : SummarizeOk(envelope);
    }

    /// <summary>
    /// The tools McpCursor.Follow may re-invoke; uvc_compare is left out, so a cursor never runs a
    /// new comparison.
    /// </summary>
    private static readonly string[] Pageable = ["uvc_summary", "uvc_changes"];

    /// <summary>
    /// Chooses the line format by the envelope's tool field; an unknown tool gives just its status.
    /// </summary>
    private static string SummarizeOk(JsonObject e) => StrOf(e["tool"]) switch
    {
        "uvc_compare" => CompareLine(e),
        "uvc_summary" => SummaryLine(e),
        "uvc_changes" => ChangesLine(e),
        _ => StrOf(e["status"]),
    };

    /// <summary>
    /// Builds one line of counts in the mode's units. It adds a duplicate-key warning when old plus
    /// new duplicates exceed zero, and a stale notice.
    /// </summary>
    private static string CompareLine(JsonObject e)
    {
        var stale = BoolOf(e["stale"]) ? "（前の比較です。入力が変わっています）" : "";
        var overall = e["summary"];
        var same = BoolOf(overall?["same"]);
        var diff = same
            ? "同じです。"
            : StrOf(e["mode"]) == "text"
                ? $"追加 {LongOf(overall?["addedLines"]):N0} 行・削除 {LongOf(overall?["deletedLines"]):N0} 行・変更の箇所 {LongOf(overall?["changedPlaces"]):N0}。"
                : $"追加 {LongOf(overall?["addedRows"]):N0} 行・削除 {LongOf(overall?["deletedRows"]):N0} 行・変更 {LongOf(overall?["changedRows"]):N0} 行（{LongOf(overall?["changedCells"]):N0} セル）。";
        var dup = LongOf(e["warnings"]?["duplicateKeys"]?["old"]) + LongOf(e["warnings"]?["duplicateKeys"]?["new"]);
        return $"比較 ID {StrOf(e["compareId"])}（{(BoolOf(e["reused"]) ? "保存済みの結果" : "比べました")}）: {diff}"
               + (dup > 0 ? $"キーの重複が {dup:N0} 個あります（対応付けが当てにならない行がある）。" : "")
               + stale;
    }

    /// <summary>
    /// Shows at most five groups. Their values come from count (kind), total (keyPrefix) or
    /// changedCells (column), whichever is present first.
    /// </summary>
    private static string SummaryLine(JsonObject e)
    {
        var groups = (e["groups"] as JsonArray ?? new JsonArray()).Take(5)
            .Select(g => $"{StrOf(g?["group"])}={LongOf(g?["count"] ?? g?["total"] ?? g?["changedCells"]):N0}");
        var text = $"{StrOf(e["groupBy"])} ごと: {string.Join("、", groups)}。";
        // Adds one sentence per threshold with its full hit count.
        if (e["thresholds"] is JsonArray th)
            text += string.Join("", th.Select(t => $"{StrOf(t?["column"])} が {t?["changePercent"]}% 以上動いたのは {LongOf(t?["count"]):N0} 件。"));
        return text + (BoolOf(e["stale"]) ? "（前の比較です。入力が変わっています）" : "");
    }

    /// <summary>
    /// Reports the returned count and start offset, the next offsets when present, and notes for
    /// cut values and stale results.
    /// </summary>
    private static string ChangesLine(JsonObject e) =>
        $"{LongOf(e["returned"]):N0} 件を返しました（{LongOf(e["offset"]):N0} 件目から）。"
        + (e["nextOffset"] is { } n
            ? $"続きは offset={LongOf(n)}"
              + (e["nextLineOffset"] is { } l ? $"・lineOffset={LongOf(l)}" : "")
              + "。"
            : "")
        + (BoolOf(e["contentTruncated"]) ? "上限に入らない値・行は切り詰めました（その続きは取れません）。" : "")
        + (BoolOf(e["stale"]) ? "（前の比較です。入力が変わっています）" : "");

    /// <summary>
    /// A missing or non-string node gives an empty string.
    /// </summary>
    internal static string StrOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// Reads long, then int; unlike Count, a double or any other node gives 0.
    /// </summary>
    internal static long LongOf(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : 0
        : 0;
    /// <summary>
    /// True only when the node holds a boolean true.
    /// </summary>
    internal static bool BoolOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
