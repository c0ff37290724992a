/*
 * Holds fixed translucent brushes for each kind of change and maps the command's kind labels to
 * them. Mono resolves a monospace font chain for the result grids. It is built on first read and
 * cached, so BundledMono only takes effect if it is set before that read.
 */
using Avalonia.Media;

namespace UwDiff.App;

/// <summary>
/// The colours the result shows: green for added, red for deleted,
/// yellow for changed. An explicit palette rather than theme resources,
/// so a status colour means the same in a light theme and a dark one.
/// </summary>
public static class Palette
{
    /// <summary>
    /// The monospace family for the result grids: <see cref="BundledMono"/>
    /// when set, followed by the first installed of the known monospace
    /// families; otherwise that installed family alone, or the default.
    /// </summary>
    public static FontFamily Mono => s_mono ??= BundledMono is { Length: > 0 } bundled
        ? new FontFamily(PickMonoName() is { } alt ? bundled + ", " + alt : bundled)
        : PickMono();

    /// <summary>
    /// A family name put ahead of the chain by <see cref="Mono"/>, or null.
    /// Set once, before anything reads <see cref="Mono"/>.
    /// </summary>
    public static string? BundledMono { get; set; }

    /// <summary>
    /// Stays null until Mono is first read. After that, changes to BundledMono or to the installed
    /// fonts are no longer seen.
    /// </summary>
    private static FontFamily? s_mono;
    private static FontFamily PickMono()
    {
        var pick = PickMonoName();
        return pick is null ? FontFamily.Default : new FontFamily(pick);
    }

    /// <summary>
    /// The first of <see cref="MonoNames"/> installed, or null.
    /// </summary>
    private static string? PickMonoName()
    {
        try
        {
            // Names are compared ignoring case, so an installed "consolas" matches the listed
            // "Consolas".
            var present = new HashSet<string>(
                FontManager.Current.SystemFonts.Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
            // The order of MonoNames is the preference order. The first listed family that is
            // installed wins, whatever order the system lists its fonts in.
            return MonoNames.FirstOrDefault(present.Contains);
        }
        catch (Exception)
        {
            // Any failure while listing system fonts counts as none installed, leaving Mono with
            // the bundled name alone or FontFamily.Default.
            return null;
        }
    }

    /// <summary>
    /// Earlier entries win over later ones when several are installed.
    /// </summary>
    private static readonly string[] MonoNames =
    {
        "Menlo", "Consolas", "Cascadia Mono", "DejaVu Sans Mono",
        "Liberation Mono", "Noto Sans Mono", "Noto Mono", "Ubuntu Mono",
        "Source Code Pro", "JetBrains Mono", "Hack",
        "Noto Sans Mono CJK JP", "FreeMono", "Courier New",
    };

    /// <summary>
    /// Colours are #AARRGGBB. The plain brushes have alpha 0x40 and the Strong ones 0x90, so each
    /// Strong variant is more opaque over the same hue.
    /// </summary>
    public static readonly IBrush Deleted = new SolidColorBrush(Color.Parse("#40F05050"));
    public static readonly IBrush Inserted = new SolidColorBrush(Color.Parse("#4040B040"));
    public static readonly IBrush DeletedStrong = new SolidColorBrush(Color.Parse("#90F05050"));
    public static readonly IBrush InsertedStrong = new SolidColorBrush(Color.Parse("#9040B040"));
    /// <summary>
    /// Changed is lighter at alpha 0x30, and Fold at 0x20 is the faintest tint.
    /// </summary>
    public static readonly IBrush Changed = new SolidColorBrush(Color.Parse("#30E0A020"));
    public static readonly IBrush Fold = new SolidColorBrush(Color.Parse("#20808080"));
    /// <summary>
    /// Muted has no alpha byte, so unlike the background brushes it is fully opaque.
    /// </summary>
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#888888"));

    /// A cell there is no content to compare for.
    public static readonly IBrush NotComparable = new SolidColorBrush(Color.Parse("#40808080"));

    /// The status colour of a kind (null for any other kind).
    public static IBrush? OfKind(string kind) => kind switch
    {
        "追加" or "新だけ" => Inserted,
        "削除" or "旧だけ" => Deleted,
        "変更" or "違う" => Changed,
        "比べられない" => NotComparable,
        _ => null,
    };
}
