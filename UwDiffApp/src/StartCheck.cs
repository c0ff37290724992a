/*
 * Decides at startup whether a window can be shown, and formats the messages for when it cannot.
 * It also routes files the system hands over to the window. StartupFiles drops later arrivals that
 * only repeat the launch arguments within a time window. HookFileActivation gathers rapid arrivals
 * into one call, and Place decides which side each file fills and whether the comparison starts.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace UwDiff.App;

/// <summary>
/// What the window must know before it may be shown, and how a file that
/// arrives later is received.
/// </summary>
internal static class StartCheck
{
    /// <summary>
    /// Launch arguments the window has not received again yet. Within ten
    /// seconds of startup, a later arriving file matching one of them is
    /// dropped, one for one; after that every file passes.
    /// </summary>
    public sealed class StartupFiles
    {
        /// <summary>
        /// Holds the full paths of launch arguments not yet matched. Each match removes one entry,
        /// so a path given twice at launch absorbs two arrivals.
        /// </summary>
        private readonly List<string> _left;
        private readonly DateTime _untilUtc;

        public StartupFiles(IEnumerable<string> args, DateTime startedUtc,
            TimeSpan? window = null)
        {
            // Arguments that cannot be made full are dropped here, so they never suppress an
            // arrival.
            _left = args.Select(Full).OfType<string>().ToList();
            _untilUtc = startedUtc + (window ?? TimeSpan.FromSeconds(10));
        }

        public IReadOnlyList<string> Without(IReadOnlyList<string> files, DateTime nowUtc)
        {
            // Once the window has passed, the list is emptied for good, so every later call
            // returns its input unchanged.
            if (nowUtc > _untilUtc)
                _left.Clear();
            if (_left.Count == 0)
                return files;
            var rest = new List<string>();
            foreach (var f in files)
            {
                var full = Full(f);
                // A file whose path cannot be made full is never matched and is always kept. For
                // example, after launching with a.txt, an arrival of [a.txt, b.txt] within ten
                // seconds returns [b.txt], and the same arrival again returns both.
                var i = full is not null
                    ? _left.FindIndex(x => string.Equals(x, full, Comparison))
                    : -1;
                if (i >= 0)
                    _left.RemoveAt(i);
                else
                    rest.Add(f);
            }
            // Kept files are returned as they were given, not in their full form.
            return rest;
        }

        /// Paths compare by their full form: case-sensitive on Linux,
        /// case-insensitive elsewhere.
        private static StringComparison Comparison =>
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        /// The full path, or null for a blank path or one that cannot be
        /// made full.
        private static string? Full(string path)
        {
            try
            {
                // The path is trimmed before resolving, so surrounding spaces do not prevent a
                // match. Relative paths resolve against the current directory.
                return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
            }
            catch (Exception e) when (e is ArgumentException or IOException
                or NotSupportedException or System.Security.SecurityException)
            {
                return null;
            }
        }
    }

    /// null when a window can be shown; otherwise the message is written
    /// to standard error and 1 is returned as the exit code.
    public static int? Run(string app, string cli)
    {
        // Only Linux without DISPLAY counts as having no display, so other systems always get
        // null.
        if (!Missing(OperatingSystem.IsLinux(), Environment.GetEnvironmentVariable("DISPLAY")))
            return null;
        Console.Error.WriteLine(NoDisplay(app, cli, Loc.Ja));
        return 1;
    }

    public static bool Missing(bool linux, string? display) =>
        linux && string.IsNullOrEmpty(display);

    public static string NoDisplay(string app, string cli, bool ja) => ja
        ? app + ": 画面を出す先（DISPLAY）がありません。画面の無い所では CLI の " + cli + " を使ってください。"
        : app + ": no display (DISPLAY is not set). Use the " + cli + " command where there is no screen.";

    public static string MissingLibraryMessage(string app, string cli, bool ja, string detail) => ja
        ? $"{app}: 画面に要るライブラリが入っていないため、起動できません（{detail}）。画面の無い所では CLI の {cli} を使ってください。"
        : $"{app}: cannot start the app because a library it needs for the screen is not installed ({detail}). " +
          $"Use the {cli} command where there is no screen.";

    /// <summary>
    /// The detail of a DllNotFoundException in the exception chain — its
    /// "cannot open shared object file" line, else its first line — or
    /// null when there is none.
    /// </summary>
    public static string? MissingLibrary(Exception e)
    {
        // Follows InnerException links, so a DllNotFoundException wrapped by other exceptions is
        // still found. Only the first one met is reported.
        var x = e;
        while (x is not null)
        {
            if (x is DllNotFoundException)
            {
                // The message is split on \n only, and Trim removes any \r left at a line end.
                foreach (var l in x.Message.Split('\n'))
                    if (l.Contains("cannot open shared object file", StringComparison.Ordinal))
                        return l.Trim();
                return x.Message.Split('\n')[0].Trim();
            }
            x = x.InnerException;
        }
        return null;
    }

    /// <summary>
    /// Passes files the system asks the app to open on to
    /// <paramref name="open"/>, gathering those that arrive within 300 ms
    /// into one call.
    /// </summary>
    public static void HookFileActivation(Application app, Action<IReadOnlyList<string>> open)
    {
        // Without an activatable lifetime no hook is installed, and files handed over after launch
        // are not received.
        if (app.TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime lifetime)
            return;
        var pending = new List<string>();
        lifetime.Activated += (_, e) =>
        {
            if (e is not FileActivatedEventArgs fileArgs)
                return;
            var files = fileArgs.Files.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
            if (files.Count == 0)
                return;
            // Only the first arrival of a quiet period starts the timer. Arrivals within the next
            // 300 ms join pending and go out with it.
            var first = pending.Count == 0;
            pending.AddRange(files);
            if (!first)
                return;
            DispatcherTimer.RunOnce(() =>
            {
                // The list is copied before clearing, since open keeps this batch while pending is
                // reused for the next one.
                var batch = pending.ToList();
                pending.Clear();
                open(batch);
            }, TimeSpan.FromMilliseconds(300));
        };
    }

    public static (string Old, string New, bool Autostart) Place(
        IReadOnlyList<string> files, string? oldText, string? newText)
    {
        var o = oldText ?? "";
        var n = newText ?? "";
        // Two or more files fill both sides and start, and any extra files are ignored. A single
        // file goes to Old if Old is blank, starting only if New already has text. Otherwise it
        // replaces New and starts. For example, Old "a", New "" and file b give (a, b, true).
        return files.Count == 0 ? (o, n, false)
            : files.Count >= 2 ? (files[0], files[1], true)
            : string.IsNullOrWhiteSpace(o) ? (files[0], n, !string.IsNullOrWhiteSpace(n))
            : (o, files[0], true);
    }
}
