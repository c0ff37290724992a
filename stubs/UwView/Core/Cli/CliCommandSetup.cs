/*
 * Stand-in for the maker's shared library (UwView.Core.Cli): makes the command that ships beside
 * the app callable by name from a terminal, or says why it cannot. On Linux and macOS it links
 * ~/.local/bin/<name> to the command; on Windows it adds the app's folder to the user PATH.
 */
namespace UwView.Core.Cli;

public enum CliCommandState
{
    Missing,
    NotInPlace,
    NotInstalled,
    Installed,
    OtherPresent,
}

/// <summary>Location: the link (Windows: the folder put on PATH); Launcher: the command beside the
/// app; Existing: what already stands at Location when it is not this command.</summary>
public sealed record CliCommandStatus(CliCommandState State, string Location, string Launcher, string Existing);

public sealed record CliCommandResult(bool Ok, bool Cancelled, string Error, string? InstalledAt);

public static class CliCommandSetup
{
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static CliCommandStatus Inspect(string name)
    {
        string dir = AppContext.BaseDirectory;
        string launcher = Path.Combine(dir, OperatingSystem.IsWindows() ? name + ".exe" : name);
        if (OperatingSystem.IsWindows())
        {
            string folder = Path.TrimEndingDirectorySeparator(dir);
            if (!File.Exists(launcher)) return new(CliCommandState.Missing, folder, launcher, "");
            return new(UserPath().Contains(folder, StringComparer.OrdinalIgnoreCase)
                ? CliCommandState.Installed : CliCommandState.NotInstalled, folder, launcher, "");
        }
        string link = Path.Combine(Home, ".local", "bin", name);
        if (!File.Exists(launcher)) return new(CliCommandState.Missing, link, launcher, "");
        // Started from a mounted disk image (or a translocated copy of one), a link would break.
        if (OperatingSystem.IsMacOS() && (dir.StartsWith("/Volumes/") || dir.Contains("/AppTranslocation/")))
            return new(CliCommandState.NotInPlace, link, launcher, "");
        var there = new FileInfo(link);
        if (there.LinkTarget is { } target)
        {
            string full = Path.GetFullPath(target, Path.GetDirectoryName(link)!);
            return full == launcher
                ? new(CliCommandState.Installed, link, launcher, "")
                : new(CliCommandState.OtherPresent, link, launcher, link + " → " + full);
        }
        return there.Exists || Directory.Exists(link)
            ? new(CliCommandState.OtherPresent, link, launcher, link)
            : new(CliCommandState.NotInstalled, link, launcher, "");
    }

    public static Task<CliCommandResult> InstallAsync(CliCommandStatus status) => Task.FromResult(Do(status, () =>
    {
        if (OperatingSystem.IsWindows())
        {
            var parts = UserPath();
            if (!parts.Contains(status.Location, StringComparer.OrdinalIgnoreCase))
                SetUserPath([.. parts, status.Location]);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(status.Location)!);
        // Reinstall and replace both put the link afresh; a folder of that name is not removed.
        var old = new FileInfo(status.Location);
        if (old.Exists || old.LinkTarget is not null) old.Delete();
        File.CreateSymbolicLink(status.Location, status.Launcher);
    }, installed: true));

    public static Task<CliCommandResult> UninstallAsync(CliCommandStatus status) => Task.FromResult(Do(status, () =>
    {
        if (OperatingSystem.IsWindows())
        {
            SetUserPath(UserPath().Where(p => !string.Equals(p, status.Location, StringComparison.OrdinalIgnoreCase)));
            return;
        }
        // Only a link to this command is taken away.
        if (new FileInfo(status.Location).LinkTarget is { } target
            && Path.GetFullPath(target, Path.GetDirectoryName(status.Location)!) == status.Launcher)
            File.Delete(status.Location);
    }, installed: false));

    static CliCommandResult Do(CliCommandStatus status, Action work, bool installed)
    {
        if (status.State is CliCommandState.Missing or CliCommandState.NotInPlace)
            return new(false, false, status.Launcher, null);
        try { work(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return new(false, false, e.Message, null); }
        return new(true, false, "", installed ? status.Location : null);
    }

    static string[] UserPath() =>
        (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => Path.TrimEndingDirectorySeparator(p)).ToArray();

    static void SetUserPath(IEnumerable<string> parts) =>
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, parts), EnvironmentVariableTarget.User);
}
