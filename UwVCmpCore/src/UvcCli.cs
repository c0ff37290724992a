/*
 * Runs the uvc command line. Run routes standard error through a writer that rewrites a leading
 * "uvd: " to "uvc: ", saves the shared input resolver, and turns the listed exception types into
 * exit code 2, restoring both on the way out. RunCore answers help, version and the mcp, cache and
 * license subcommands itself. Otherwise it separates uvc-only options from uvd ones with SplitOwn,
 * checks the display and the license, and rewrites the two positional arguments with
 * ReplacePositionals. Compare installs the .uwvz input handler for a single comparison, then takes
 * either the block-skipping text path chosen by FastText or uvd's own run. UvcEnvironment gathers
 * the streams, license checks, data folder and viewer launcher so tests can substitute them.
 */
using System.Globalization;
using System.Text;

using Uvd.Cli;

using UwDiff.Core;

using UwVCmp.Core.Mcp;

namespace UwVCmp.Core;

/// <summary>
/// uvc が使う標準入出力・ライセンス・画面の起動など（テストは差し替える）。
/// </summary>
public sealed class UvcEnvironment
{
    /// <summary>
    /// 標準入力の読み先（既定は本物の標準入力。mcp はこれを使う）。
    /// </summary>
    public Stream? StdIn { get; init; }

    /// <summary>
    /// 標準出力の書き先（既定は本物の標準出力）。
    /// </summary>
    public Stream? StdOut { get; init; }

    /// <summary>環境変数 UVC_DATA_DIR、無ければライセンスの設定フォルダ。</summary>
    public static string DefaultDataFolder
        => Environment.GetEnvironmentVariable("UVC_DATA_DIR") is { Length: > 0 } home ? home
            : UvcLicense.SettingsFolder;

    /// <summary>ライセンスが有効か（既定は実際の確認）。</summary>
    public Func<bool> Licensed { get; init; } = UvcLicense.IsUnlocked;

    /// <summary>ライセンスの再確認（特権を使う前に、期限が近ければ確かめ直す）。</summary>
    public Action RevalidateLicense { get; init; } = () => UvcLicense.RevalidateIfDue();

    /// <summary>保存した比較結果などを置く場所（既定は <see cref="DefaultDataFolder"/>）。</summary>
    public string DataFolder { get; init; } = DefaultDataFolder;

    /// <summary>
    /// <c>-open</c> で開く画面の起動。引数は結果フォルダ（<c>--result</c>）、null は <c>uvc -open</c>（画面を開くだけ）。
    /// 戻り値は起動したか。テストは記録して差し替える。
    /// </summary>
    public Func<string?, bool> OpenGui { get; init; } = UvcGui.Launch;

    /// <summary>
    /// 画面を出す先が無いか。
    /// 画面を出す <c>-open</c> はここが真のとき使えない。
    /// </summary>
    public bool NoDisplay { get; init; }
}

/// <summary>
/// UwVCmp の CLI（uvc）。uvd の比較に .uwvz の入力・比較結果の保存・mcp・ライセンスを足す。
/// .uwvz・--keep・mcp にはライセンス（試用を含む）が要る。
/// </summary>
public static class UvcCli
{
    /// <summary>uvd の使い方の後ろに付くもの。</summary>
    public const string Extra = """

uvc（UwVCmp）だけの機能:
  旧・新に .uwvz（UwVGrep が作った索引）を書ける。平文に書き出さずに比べる（結果は平文どうしを比べたときと同じ）
  --file 名前          .uwvz に複数のファイルが入っているとき、比べる 1 本を選ぶ（旧・新の両方）
  --old-file / --new-file  片方だけ
  -noskip              .uwvz どうしのテキストの比較で、同じブロックが続く所も読んで比べる（既定は読まずに飛ばす）
  -minrun N            続いた同じブロックが N 個以上のときだけ飛ばす（既定 2）
  --keep               比較結果を保存して比較 ID を出す（同じ入力・同じ条件なら比べ直さない）
  uvc cache list|clear 保存した比較結果の一覧・全部消す
  uvc mcp --allow <フォルダ>…  AI（MCP クライアント）から比較結果を調べるサーバー（uvc mcp --help）
  uvc license [status|activate <キー>|validate|deactivate [キーの末尾] [--local]]
                       ライセンスの状態・キーの登録（Polar）・オンラインで確かめ直す・解除
                       （試用は購入ページで 7 日試用を選び、届いたキーを activate で登録）
  .uwvz・--keep・mcp にはライセンス（試用を含む）が要る。平文のファイルどうし・フォルダどうしは uvd と同じに動く。
  -open                結果を UwVCmp の画面で開く（画面はもう一度比べない。uvc -open だけなら画面を開く）
                       画面は uvc と同じフォルダの UwVCmp（環境変数 UVC_GUI で別の場所も指定できる）
""";

    /// <summary>
    /// 使い方（uvd の使い方の名前を uvc・UwVCmp に直し、uvc の機能を足したもの）。
    /// </summary>
    public static string Usage
        => Uvd.Cli.Program.Usage
            .Replace("uvd", "uvc").Replace("UwDiff", "UwVCmp")
            .ReplaceLineEndings("\n")
            + "\n\n" + Extra.ReplaceLineEndings("\n").TrimStart('\n');

    /// <summary>版（uvd と同じ版）。</summary>
    public static string Version => Uvd.Cli.Program.Version;

    /// <summary>-version に出す行。</summary>
    public static string VersionLine
        => $"uvc (UwVCmp) {Uvd.Cli.Program.Version} (build {Uvd.Cli.Program.BuildNumber})";

    /// <param name="environment">設定しない（null）と本物の環境を使う。</param>
    /// <returns>0 同じ／1 違う／2 使いかた・入出力の誤り。</returns>
    public static int Run(string[] args, UvcEnvironment? environment = null)
    {
        // 表示の先が無ければ -open は使えない
        var env = environment ?? new UvcEnvironment { NoDisplay = Uvd.Cli.DisplayCheck.Missing() };
        // uvd が出す「uvd: 」で始まる誤りの文は、端末には uvc に直して出す
        var savedError = Console.Error;
        // InputFile.Resolver is static state that Compare replaces. Saving it here and restoring
        // it in finally leaves a failed run with the resolver it started with.
        var savedResolver = InputFile.Resolver;
        // Console.SetError swaps the process-wide writer, so every later Console.Error write in
        // this run goes through ProductErrorWriter, including writes made by uvd.
        Console.SetError(new ProductErrorWriter(savedError));
        try
        {
            return RunCore(args, env);
        }
        catch (Exception e) when (e is ArgumentException or IOException or InvalidDataException
            or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
        {
            // Only the exception types in the filter become exit code 2. Any other exception
            // leaves Run after the finally block has restored the writer and the resolver.
            Console.Error.WriteLine("uvc: " + e.Message);
            return 2;
        }
        finally
        {
            // Flushes through the wrapper to the original writer before that writer is put back.
            Console.Error.Flush();
            Console.SetError(savedError);
            InputFile.Resolver = savedResolver;
        }
    }

    /// <summary>
    /// Subcommands are picked from the first argument before SplitOwn runs, so options after
    /// "cache", "license" or "mcp" reach those handlers untouched.
    /// </summary>
    private static int RunCore(string[] args, UvcEnvironment env)
    {
        // uvc が自分で受ける（uvd には渡さない）——引数なしもいつもと同じ使い方に倒す
        if (args.Length == 0 || args is ["-h" or "--help"])
        {
            Console.Out.WriteLine(Usage);
            // With no arguments the usage is printed but the exit code is 2, a usage error. An
            // explicit -h or --help exits 0.
            return args.Length == 0 ? 2 : 0;
        }

        // Matches only when the version flag is the sole argument. Otherwise it goes on to
        // argument parsing.
        if (args is ["--version" or "-version"])
        {
            Console.Out.WriteLine(VersionLine);
            return 0;
        }

        switch (args[0])
        {
            case "mcp":
                // The license is revalidated before the server starts. The server receives env,
                // and falls back to the real standard streams when StdIn or StdOut is null.
                env.RevalidateLicense();
                return UvcMcpServer.Run(args[1..],
                    env.StdIn ?? Console.OpenStandardInput(), env.StdOut ?? Console.OpenStandardOutput(),
                    Console.Error, env);
            case "cache":
                // Unlike mcp, the cache and license subcommands do not revalidate the license
                // here.
                return CompareStore.Command(args[1..], env.DataFolder, Console.Out, Console.Error);
            case "license":
                return UvcLicense.Command(args[1..], Console.Out, Console.Error);
            case "index":
                // Run turns this ArgumentException into exit code 2.
                throw new ArgumentException(
                    "横置きの索引（uvc index）は試作のもので、この版には入っていません");
        }

        // Example: ["a.uwvz","b.uwvz","--file","x.txt","-o","d.txt"] gives OldEntry = NewEntry =
        // "x.txt" and rest ["a.uwvz","b.uwvz","-o","d.txt"].
        var (own, rest) = SplitOwn(args);
        if (rest is ["apply", ..])
        {
            // Only rest is passed on, so any uvc-only options given with apply are dropped.
            return Uvd.Cli.Program.Run(rest); // apply は uvd にそのまま渡す
        }

        var cli = Uvd.Cli.CliArgs.Parse(rest);
        // Catches -h or --help when they appear among other arguments. The earlier check covered
        // only a lone help flag.
        if (cli.Help)
        {
            Console.Out.WriteLine(Usage);
            return 0;
        }
        // -open は画面のいる起動——画面を出す先が無い所ではここで言う
        if (cli.Open && env.NoDisplay)
        {
            Console.Error.WriteLine("uvc: 画面を出す先（DISPLAY）がありません。-open は画面のある所で使ってください");
            return 2;
        }
        // -open with no files only launches the viewer. The exit code is 0 when it started and 2
        // when it did not.
        if (cli.Open && cli.Positional.Count == 0)
        {
            return env.OpenGui(null) ? 0 : 2; // 画面だけ開く（旧・新が無い）
        }

        if (cli.Positional.Count != 2)
        {
            throw new ArgumentException(
                "使い方: uvc 旧 新 [-key 列名] [-o 差分]（-h で詳しく）");
        }

        // WithEntry attaches the --file or --old-file / --new-file choice to each side before any
        // .uwvz check.
        var old = WithEntry(cli.Positional[0], own.OldEntry);
        var cur = WithEntry(cli.Positional[1], own.NewEntry);
        var viaUwvz = UwvzInputs.IsUwvz(old) || UwvzInputs.IsUwvz(cur);
        if (viaUwvz || own.Keep)
        {
            env.RevalidateLicense(); // 試用の期限を過ぎていたら特権を使わせない
        }
        // Revalidation runs first so an expired trial shows up here. Plain-file comparisons
        // without --keep never check the license.
        if (viaUwvz && !env.Licensed())
        {
            throw new InvalidOperationException(
                UvcLicense.Needed(".uwvz を比べる", "Comparing .uwvz files"));
        }
        if (own.Keep && !env.Licensed())
        {
            throw new InvalidOperationException(
                UvcLicense.Needed("比較結果を保存する（--keep）", "Saving the comparison result (--keep)"));
        }
        // Output paths are checked before anything is compared or written.
        GuardOutputs(cli, old, cur);

        // The positionals in rest are replaced with the entry-qualified specs, so uvd and the
        // .uwvz resolver see the chosen entry.
        string[] uvdArgs = ReplacePositionals(rest, old, cur);
        if (cli.Open)
        {
            // -open goes first. CompareAndOpen rejects it when combined with --keep.
            return CompareAndOpen(cli, uvdArgs, own, env);
        }

        if (own.Keep)
        {
            return CompareStore.KeepFromCli(uvdArgs, own, env, Console.Out);
        }

        return Compare(uvdArgs, own, env);
    }

    /// <summary>
    /// 比べて、結果を画面（UwVCmp）で開く。画面はもう一度比べない——出した結果がそのまま見える。
    /// </summary>
    private static int CompareAndOpen(Uvd.Cli.CliArgs cli, string[] uvdArgs, Own own, UvcEnvironment env)
    {
        if (own.Keep)
        {
            // Run reports this as exit code 2.
            throw new ArgumentException("-open と --keep は一緒に使えません");
        }

        // Uses the folder given with -result, or else a new folder created under cli.TempDir.
        string dir = cli.ResultDir ?? ResultPackage.NewFolder(cli.TempDir);
        var withResult = uvdArgs.Where(s => s != "-open").ToList();
        if (cli.ResultDir == null)
        {
            // -result is added only when the user gave none, so the arguments never carry two of
            // them.
            withResult.AddRange(["-result", dir]);
        }

        // The arguments now always hold -result, so FastText declines and the block-skipping path
        // is never used with -open.
        int code = Compare(withResult.ToArray(), own, env);
        // The viewer is opened only when result.json exists. The exit code is the comparison's,
        // whether or not the viewer started.
        if (File.Exists(Path.Combine(dir, "result.json")))
        {
            env.OpenGui(dir);
        }

        return code;
    }

    /// <summary>
    /// 比較の本体（旧新は .uwvz もありうる）。
    /// </summary>
    internal static int Compare(string[] uvdArgs, Own own, UvcEnvironment env)
    {
        // Parses the arguments again because the caller may have changed them, as CompareAndOpen
        // does when it adds -result.
        var cli = Uvd.Cli.CliArgs.Parse(uvdArgs);
        var savedResolver = InputFile.Resolver;
        // The .uwvz handler is installed only for this call and removed in finally. License checks
        // read env.Licensed when the handler runs.
        UwvzInputs.Install(env.Licensed);
        try
        {
            // .uwvz のテキストどうしで、キー比較・順序を問わない比較がなく、変換が要らなければ、同じブロックを飛ばす
            if (FastText(cli, own) is var (oldEntry, newEntry))
            {
                return UwvzTextCommand.Run(cli, oldEntry, newEntry, own);
            }

            return Uvd.Cli.Program.Run(uvdArgs);
        }
        finally
        {
            InputFile.Resolver = savedResolver;
        }
    }

    /// <summary>
    /// .uwvz どうしのテキストの比較で、全部を読む必要がないとき（飛ばす・速い路線）だけ立てる。
    /// </summary>
    private static (UwvzEntry Old, UwvzEntry New)? FastText(Uvd.Cli.CliArgs cli, Own own)
    {
        // Declines the fast path for -noskip, -key, unordered comparison or a result folder. Each
        // of these goes through uvd's full comparison.
        if (own.NoSkip || cli.Keys.Count > 0 || cli.Unordered || cli.ResultDir != null)
        {
            return null;
        }

        // Whitespace, case and end-of-line options also go to uvd's full comparison.
        if (cli.IgnoreSpaceChange || cli.IgnoreAllSpace || cli.IgnoreCase || cli.StrictEol)
        {
            return null;
        }

        // An explicit encoding for either side also sends the comparison to uvd.
        if (cli.Format.OldEncoding is not null || cli.Format.NewEncoding is not null)
        {
            return null;
        }

        // Both sides must be .uwvz. A mixed pair goes to uvd through the installed resolver.
        if (!UwvzInputs.IsUwvz(cli.Positional[0]) || !UwvzInputs.IsUwvz(cli.Positional[1]))
        {
            return null;
        }

        var old = UwvzInputs.Describe(cli.Positional[0]);
        var cur = UwvzInputs.Describe(cli.Positional[1]);
        // Chosen only when Describe reports Whole for both sides.
        return old.Whole && cur.Whole ? (old, cur) : null;
    }

    /// <summary>--file が付いたら、.uwvz の指定に収録ファイルを足す（収録ファイルを既に選んだ指定は誤り）。</summary>
    private static string WithEntry(string spec, string? entry)
    {
        // A null or empty entry leaves the spec unchanged, so --file "" acts as if no --file was
        // given.
        if (string.IsNullOrEmpty(entry))
        {
            return spec;
        }

        // Split returns null for specs that are not .uwvz. A non-null Entry means the spec already
        // names an entry, so adding another is rejected.
        var parts = UwvzInputs.Split(spec);
        if (parts is null || parts.Value.Entry != null)
        {
            throw new ArgumentException("--file は .uwvz に付けます（収録ファイルを選ぶ）: " + spec);
        }

        return UwvzInputs.Join(parts.Value.File, entry);
    }

    /// <summary>出力先の検査（差分・要約の書き出し先に、比べる .uwvz を渡してはならない）。</summary>
    private static void GuardOutputs(Uvd.Cli.CliArgs cli, string oldSpec, string newSpec)
    {
        // Collects the archive path (File) of each .uwvz side. Plain-file sides give null and are
        // dropped.
        string?[] bad = new[] { oldSpec, newSpec }
            .Select(s => UwvzInputs.Split(s)?.File).Where(p => p != null).ToArray();
        // "-" means the diff goes to standard output, so there is no file to check.
        OutputGuard.Check(cli.OutPath == "-" ? null : cli.OutPath, "差分（-o）", bad!);
        OutputGuard.Check(cli.JsonPath, "要約（-json）", bad!);
    }

    /// <summary>
    /// uvc-only options filled by SplitOwn. Compare, FastText and UwvzTextCommand (MinRun) read
    /// them, and KeepFromCli receives them.
    /// </summary>
    internal sealed class Own
    {
        public string? OldEntry;
        public string? NewEntry;
        public bool NoSkip;
        public bool Keep;

        /// <summary>飛ばしてよい続いた同じブロックの最小個数。</summary>
        public int MinRun = 2;
    }

    /// <summary>uvc が受ける引数を分ける（それ以外は uvd に渡す。値を取る uvd の引数は値ごと渡す）。</summary>
    internal static (Own Own, string[] RestArgs) SplitOwn(string[] args)
    {
        var own = new Own();
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Next advances i, so the value is consumed and never read as an argument. A missing
            // value throws, which Run reports as exit code 2.
            string Next() => i + 1 < args.Length ? args[++i]
                : throw new ArgumentException($"{arg} の後に値が要ります");

            switch (arg)
            {
                case "--file":
                    // The last option wins per side. Example: "--file a --new-file b" gives
                    // OldEntry "a" and NewEntry "b".
                    own.OldEntry = own.NewEntry = Next();
                    break;
                case "--old-file":
                    own.OldEntry = Next();
                    break;
                case "--new-file":
                    own.NewEntry = Next();
                    break;
                case "-noskip":
                    own.NoSkip = true;
                    break;
                case "--keep":
                    own.Keep = true;
                    break;
                case "-minrun":
                    // Values below 1 become 1. Example: -minrun 0 or -minrun -3 gives MinRun 1. A value
                    // that is not a whole number in int's range is a usage error (exit 2).
                    string run = Next();
                    own.MinRun = int.TryParse(run, NumberStyles.Integer, CultureInfo.InvariantCulture, out int min)
                        ? Math.Max(1, min) : throw new ArgumentException($"-minrun は数です: {run}");
                    break;
                case "-mode":
                    // The value is checked and then dropped. -mode and its value are never
                    // forwarded.
                    _ = Next() is "auto" or "blocks"
                        ? 0 : throw new ArgumentException(
                            "-mode は auto だけです（chunks・lines は試作のもので、この版には入っていません）");

                    break;
                default:
                    rest.Add(arg);
                    // A uvd option that takes a value is copied together with its value, so a
                    // value such as "--keep" after -key is not taken as a uvc option. If the
                    // option is last, it is forwarded alone.
                    if (WithValue.Contains(arg) && i + 1 < args.Length)
                    {
                        rest.Add(args[++i]);
                    }

                    break;
            }
        }

        return (own, rest.ToArray());
    }

    /// <summary>値を取る uvd の引数（位置引数と混ざらないよう飛ばす）。</summary>
    private static readonly HashSet<string> WithValue = new()
    {
        "-enc", "-enc-old", "-enc-new", "-d", "-quote", "-key", "-o", "-json", "-mem", "-tmp", "-detail",
        "-include", "-exclude", "--ignore-file", "-ignore-file", "-block", "-workers", "-shards", "-U",
        "-result",
    };

    /// <summary>旧新の引数（旧・新の順の2つ）を uvd に渡す指定へ置き換える。</summary>
    internal static string[] ReplacePositionals(string[] rest, string oldSpec, string newSpec)
    {
        // Works on a clone, so the caller's array is left unchanged.
        var replaced = (string[])rest.Clone();
        int seen = 0;
        for (int i = 0; i < replaced.Length; i++)
        {
            string arg = replaced[i];
            if (WithValue.Contains(arg))
            {
                i++; // 後ろの値は位置引数ではない
                continue;
            }

            // Two or more characters starting with '-' form an option, while a lone "-" counts as
            // a positional.
            if (arg is ['-', _, ..])
            {
                continue; // 単独の - は位置引数（標準入力）
            }

            // The first positional becomes oldSpec and every later one becomes newSpec. Example:
            // ["-o","d.txt","a","b"] skips -o and d.txt, then a becomes oldSpec and b becomes
            // newSpec.
            replaced[i] = seen++ == 0 ? oldSpec : newSpec;
        }

        return replaced;
    }

    /// <summary>標準エラーへ出す文の「uvd: 」を「uvc: 」に直す。</summary>
    private sealed class ProductErrorWriter : TextWriter
    {
        /// <summary>
        /// The writer that was Console.Error before Run replaced it.
        /// </summary>
        private readonly TextWriter inner;

        public ProductErrorWriter(TextWriter inner)
        {
            this.inner = inner;
        }

        public override Encoding Encoding => inner.Encoding;

        /// <summary>
        /// Single characters pass through unchanged. Only whole strings given to Write or WriteLine
        /// are rewritten.
        /// </summary>
        public override void Write(char value) => inner.Write(value);

        public override void Write(string? value) => inner.Write(Fix(value));

        public override void WriteLine(string? value) => inner.WriteLine(Fix(value));

        public override void WriteLine() => inner.WriteLine();

        public override void Flush() => inner.Flush();

        /// <summary>
        /// Example: "uvd: bad input" becomes "uvc: bad input". Substring(5) removes the
        /// five-character "uvd: ".
        /// </summary>
        private static string? Fix(string? s)
            => s == null || !s.StartsWith("uvd: ", StringComparison.Ordinal) ? s : "uvc: " + s.Substring(5);
    }
}
