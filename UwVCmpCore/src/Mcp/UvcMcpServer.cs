/*
 * Parses the arguments of the mcp subcommand into allowed folders and output limits, builds a
 * sandbox from them, and then runs a stdio MCP server whose tools come from UvcTools. Arguments
 * are read first, then allow files are expanded into folders, and the sandbox must end up with at
 * least one root before anything is served. Bad arguments or folders are reported on stderr with
 * exit code 2, and --help writes to stdout and returns 0; otherwise the server's own return value
 * is the exit code.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using UwView.Pro.Core.Mcp;
using UwVCmp.Core;

namespace UwVCmp.Core.Mcp;

/// <summary>
/// <c>uvc mcp</c> — AI（MCP クライアント）から <c>uvc</c> の比べる・調べるを呼ぶためのサーバー
/// （標準入出力で話す）。読む範囲は <see cref="UvgSandbox"/>、やり取りは <see cref="McpStdioServer"/> に任せ、
/// ここは引数の読み取りと <c>uvc</c> の道具（<see cref="UvcTools"/>）の組み立てを受け持つ。
/// </summary>
public static class UvcMcpServer
{
	/// <summary><c>uvc mcp …</c> として呼ぶ名前。</summary>
	public const string Command = "mcp";

	/// <summary><c>uvc mcp --help</c> の表示。</summary>
	public const string Help = """
		uvc mcp — AI（MCP クライアント）から 2 つのファイルを比べて結果を調べるためのサーバー（標準入出力で話す）

		  uvc mcp --allow <フォルダ> [--allow <フォルダ>…] [--allow-file <ファイル>] [--max-lines N] [--max-bytes N]

		  --allow <フォルダ>   読んでよいフォルダ（複数可。--allow か --allow-file のどちらかが要る）。その外は読まない（リンクで外へ出るものも断る）
		  --allow-file <ファイル>
		                       読んでよいフォルダの一覧（1 行 1 フォルダ・# で始まる行は読まない）。起動のたびに読む。
		                       設定の「MCP」タブが書く物（~/.config/uwvcmp/uvc-mcp-allow）。今は無いフォルダは飛ばし、
		                       1 つも無ければ空のフォルダを許可する（比べられるファイルはない）
		  --max-lines N        1 回に返す件数の上限（既定 200）
		  --max-bytes N        1 回に返す本文のバイト数の上限（既定 65536）

		ツール: uvc_compare（比べる）・uvc_summary（集計）・uvc_changes（明細）
		比べるのはこの PC の中で、返した抜粋だけが AI に渡ります。比べるファイルには何も書きません（結果はアプリのデータの下に保存）。
		反映（apply）は MCP にはありません（uvc apply で利用者が行う）。ライセンス（試用を含む）が要ります。
		""";

	/// <summary>
	/// 引数（<c>uvc mcp …</c> の残り）で <see cref="UvgSandbox"/> を作り、標準入出力で応える。
	/// 返り値は終了コード、<paramref name="stderr"/> には読めない引数・許可フォルダの問題を書く。
	/// </summary>
	public static int Run(string[] argv, Stream stdin, Stream stdout, TextWriter stderr, UvcEnvironment env)
	{
		var allow = new List<string>();
		var allowFiles = new List<string>();
		var maxLines = 200;
		var maxBytes = 64 * 1024;
		for (var i = 0; i < argv.Length; i++)
		{
			switch (argv[i])
			{
				case "--allow" when i + 1 < argv.Length:
					while (i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal))
					{
						allow.Add(argv[++i]);
					}
					break;
				case "--allow-file" when i + 1 < argv.Length:
					allowFiles.Add(argv[++i]);
					break;
				// A value outside 1..1,000,000, or one that is not a plain unsigned number, fails
				// the guard and falls through to default, which ends with exit code 2 instead of
				// keeping the default.
				case "--max-lines" when i + 1 < argv.Length && Number(argv[i + 1], 1, 1_000_000) is { } lines:
					maxLines = lines;
					i++;
					break;
				// The byte limit must lie between 1024 and 256 MiB, and a bad value falls through
				// to the error in the same way.
				case "--max-bytes" when i + 1 < argv.Length && Number(argv[i + 1], 1024, 256 * 1024 * 1024) is { } bytes:
					maxBytes = bytes;
					i++;
					break;
				case "--help" or "-h":
					// Help goes to stdout as UTF-8 without a byte-order mark and with LF line
					// endings; leaveOpen keeps the caller's stream open after the writer is
					// disposed.
					using (var w = new StreamWriter(stdout, new UTF8Encoding(false), 4096, leaveOpen: true) { NewLine = "\n" })
					{
						w.WriteLine(Help.ReplaceLineEndings("\n"));
					}
					return 0;
				default:
					stderr.WriteLine("uvc mcp: 知らない引数か、値が正しくありません: " + argv[i] + "（uvc mcp --allow <フォルダ> [--allow-file <ファイル>] [--max-lines N] [--max-bytes N]）");
					return 2;
			}
		}

		foreach (var file in allowFiles)
		{
			// Each allow file is read at every start, and folders it names that are missing are
			// reported on stderr and skipped.
			allow.AddRange(McpAllowFile.Read(file, folder => stderr.WriteLine("uvc mcp: 許可フォルダが見つからないので飛ばします: " + folder)));
		}
		// When allow files were given but yielded no folder, an empty folder is allowed so the
		// server still starts with nothing to compare; with neither option given, the root check
		// below stops with code 2.
		if (allowFiles.Count > 0 && allow.Count == 0)
		{
			allow.Add(McpAllowFile.EmptyFolder("uwvcmp"));
			stderr.WriteLine("uvc mcp: 許可フォルダがありません。UwVCmp の設定の「MCP」タブで足してください");
		}

		UvgSandbox sandbox;
		// Create throws ArgumentException for unusable folders, which is reported here with code
		// 2.
		try { sandbox = UvgSandbox.Create(allow); }
		catch (ArgumentException ex) { stderr.WriteLine("uvc mcp: " + ex.Message); return 2; }
		if (sandbox.Roots.Count == 0)
		{
			stderr.WriteLine("uvc mcp: 許可フォルダがありません。読んでよいフォルダを --allow <フォルダ> で渡してください");
			return 2;
		}

		// Console output is silenced before serving so that stray Console writes cannot mix into
		// the protocol replies written on stdout.
		Console.SetOut(TextWriter.Null);

		// The limits from the command line reach the tools through UvgLimits.
		var tools = new UvcTools(sandbox, env, new UvgLimits(maxLines, maxBytes));
		return new McpStdioServer
		{
			Name = "uvc",
			Title = "UwVCmp（uvc）",
			Version = UvcCli.Version,
			Instructions =
				"""
				UwVCmp（uvc）で、2 つのファイル（旧・新）を比べて、その結果を調べるツールです。比べるのは利用者の PC の中で、返した抜粋だけが AI に渡ります。
				使う順番:
				1. uvc_compare で比べる（旧・新のパス。表ならキー列）。比較 ID（compareId）と件数の概要が返る。同じ入力・同じ条件なら比べ直さず同じ ID を返す。
				2. uvc_summary で集計する（種別ごと・列ごと・キーの先頭の桁ごと・数値の列の増減率のしきい値・要確認）。
				3. uvc_changes で明細を見る（種別・列・キー・しきい値を超えたもの・要確認だけ、に絞れる）。
				決まり:
				- 件数・増減率・「しきい値を超えたか」は AI が自分で計算せず、uvc_summary・uvc_changes の値を使ってください。
				- 読めるのは許可フォルダの中のファイルだけです（平文の CSV・TSV・テキスト・圧縮・Excel・Word・PDF と、UwVGrep の .uwvz）。
				  .uwvz に複数のファイルが入っているときは oldFile・newFile で 1 本を選びます。
				- 表（mode: table）はキー列（keys）で行を対応付けます。キー列は推測で埋めず、分からなければ利用者に聞いてください。
				  キーが重複している（warnings.duplicateKeys が 0 でない）ときは、対応付けが当てにならないことを伝えてください。
				- 変更をファイルに反映することは、このツールではしません。反映は利用者が uvc apply（または画面）で行います。
				- stale: true は、保存したときから入力が変わっている印です（「前の比較」）。比べ直すには uvc_compare をもう一度呼びます。
				- 返す量には上限があります。続きがあるときは応答に nextCursor が付きます。それをそのまま uvc_next に渡すと続きが返ります
				  （nextCursor が無くなれば最後まで取り終わっています）。uvc_changes は hasMore が true のとき、nextOffset を offset に
				  （nextLineOffset があれば lineOffset にも）入れて呼び直しても同じです。total・groupCount・count は全部の件数です（返した分だけの数ではありません）。
				  contentTruncated が true なら、返した中に切り詰めた値・行（truncated・textTruncated の付いたもの）か、大きすぎて中身を省いた件（omitted）があります。
				  その続きは取れないので、「全部を読んだ」とは言わないでください。outputTruncated は hasMore か contentTruncated のどちらかが true のとき true です。
				- license_required が返ったら、UwVCmp のライセンス（試用を含む）が要ることと、UwVCmp の設定の「ライセンス」から登録できること（試用は購入ページで 7 日試用を選んで届いたキーを登録）を伝えてください。
				""",
			EnvelopeKey = "uvc",
			Tools = tools.Tools,
			Call = tools.Call,
			Summarize = UvcTools.Summarize,
		}.Run(stdin, stdout);
	}

	/// <summary><paramref name="text"/> を整数にする。<paramref name="min"/>～<paramref name="max"/> から外れる・読めないときは null。</summary>
	static int? Number(string text, int min, int max)
		=> int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max ? value : null;
}
