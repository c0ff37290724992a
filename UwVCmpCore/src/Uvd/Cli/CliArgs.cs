/*
 * Reads uvd's command line: two inputs (a file, a folder or "-" for standard input) and the
 * options that choose how they are compared and where the results go. Options with a value take
 * the next argument; an option that is not known is a usage error (ArgumentException, exit 2).
 * NewResult starts the result.json of -result, which the comparison fills and Program saves.
 */
using UwDiff.Core;

namespace Uvd.Cli;

/// <summary>How the inputs are read: encodings, and for tables the delimiter and quoting.</summary>
public sealed class InputFormat
{
    public FileEncoding? OldEncoding { get; internal set; }
    public FileEncoding? NewEncoding { get; internal set; }
    /// <summary>-d: the table delimiter byte; null detects it from the header line.</summary>
    public byte? Delimiter { get; internal set; }
    /// <summary>-quote: CSV quoting rules apply (on by default).</summary>
    public bool Quotes { get; internal set; } = true;
}

public sealed class CliArgs
{
    readonly List<string> _positional = [], _keys = [], _include = [], _exclude = [];

    public IReadOnlyList<string> Positional => _positional;
    /// <summary>-key: key columns by header name or #N, in order.</summary>
    public IReadOnlyList<string> Keys => _keys;
    /// <summary>-include / -exclude: the pattern lists as given, one entry per option.</summary>
    public IReadOnlyList<string> Include => _include;
    public IReadOnlyList<string> Exclude => _exclude;
    /// <summary>--ignore-file: a file of -exclude patterns, one per line.</summary>
    public string? IgnoreFile { get; private set; }
    public bool Help { get; private set; }
    public bool Open { get; private set; }
    public bool Unordered { get; private set; }
    public bool Quiet { get; private set; }
    public bool Raw { get; private set; }
    public bool StrictEol { get; private set; }
    public bool IgnoreSpaceChange { get; private set; }
    public bool IgnoreAllSpace { get; private set; }
    public bool IgnoreCase { get; private set; }
    /// <summary>-U: equal lines shown around each change.</summary>
    public int Context { get; private set; } = 3;
    /// <summary>-o: the diff output ("-" = standard output).</summary>
    public string? OutPath { get; private set; }
    public string? JsonPath { get; private set; }
    public string? ResultDir { get; private set; }
    public string? TempDir { get; private set; }
    public InputFormat Format { get; } = new();
    /// <summary>The result.json to write after the comparison, once NewResult has been called.</summary>
    public ResultPackage? Result { get; private set; }

    /// <summary>Starts the -result package of this comparison; the command fills its other fields.</summary>
    public ResultPackage NewResult(string mode, string resultFile)
    {
        string Full(string p) => p == "-" ? p : Path.GetFullPath(p);
        return Result = new ResultPackage
        {
            Mode = mode,
            Old = Full(Positional[0]),
            New = Full(Positional[1]),
            Keys = Keys,
            IgnoreSpaceChange = IgnoreSpaceChange,
            IgnoreAllSpace = IgnoreAllSpace,
            IgnoreCase = IgnoreCase,
            ResultFile = resultFile,
        };
    }

    public static CliArgs Parse(string[] args)
    {
        var a = new CliArgs();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{arg} の後に値が要ります");
            switch (arg)
            {
                case "-h" or "--help" or "-help": a.Help = true; break;
                case "-open": a.Open = true; break;
                case "-unordered": a.Unordered = true; break;
                case "-q": a.Quiet = true; break;
                case "-raw": a.Raw = true; break;
                case "-strict-eol": a.StrictEol = true; break;
                case "-b": a.IgnoreSpaceChange = true; break;
                case "-w": a.IgnoreAllSpace = true; break;
                case "-i": a.IgnoreCase = true; break;
                case "-o": a.OutPath = Value(); break;
                case "-json": a.JsonPath = Value(); break;
                case "-result": a.ResultDir = Value(); break;
                case "-tmp": a.TempDir = Value(); break;
                case "-U":
                    string u = Value();
                    a.Context = int.TryParse(u, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int c)
                        ? c : throw new ArgumentException($"-U は 0 以上の数です: {u}");
                    break;
                case "-enc": a.Format.OldEncoding = a.Format.NewEncoding = TextEncodings.Parse(Value()); break;
                case "-enc-old": a.Format.OldEncoding = TextEncodings.Parse(Value()); break;
                case "-enc-new": a.Format.NewEncoding = TextEncodings.Parse(Value()); break;
                case "-key":
                    a._keys.AddRange(Value().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "-d":
                    string d = Value();
                    a.Format.Delimiter = d switch
                    {
                        "," => (byte)',',
                        "tab" or "\t" or "\\t" => (byte)'\t',
                        ";" => (byte)';',
                        "|" => (byte)'|',
                        _ => throw new ArgumentException($"-d は , tab ; | のどれかです: {d}"),
                    };
                    break;
                case "-quote":
                    string q = Value();
                    a.Format.Quotes = q.ToLowerInvariant() switch
                    {
                        "on" or "true" => true,
                        "off" or "false" => false,
                        _ => throw new ArgumentException($"-quote は on か off です: {q}"),
                    };
                    break;
                case "-include": a._include.Add(Value()); break;
                case "-exclude": a._exclude.Add(Value()); break;
                case "--ignore-file" or "-ignore-file": a.IgnoreFile = Value(); break;
                // Tuning values that earlier versions took (memory, block size, threads, shards, the
                // detail limit). They are still accepted, so existing scripts keep working; this
                // engine sizes itself.
                case "-mem" or "-block" or "-workers" or "-shards" or "-detail": Value(); break;
                default:
                    if (arg is ['-', _, ..])
                        throw new ArgumentException($"知らないオプションです: {arg}（-h で使い方）");
                    a._positional.Add(arg);
                    break;
            }
        }
        return a;
    }
}
