/*
 * The start of the UwVCmp app: the crash log first, then the saved language, then the check that a
 * window can be shown at all, and only then the Avalonia start, wrapped so that failures are
 * written to the crash log, and a missing screen library or a screen that cannot be opened gets a
 * plain message.
 */
using Avalonia;
using UwVCmp.Core;

namespace UwDiff.App;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        CrashLog.Install(Loc.SettingsFolder, Brand.Name, Brand.Version);
        Loc.Load();
        if (StartCheck.Run(Brand.Name, Brand.Cli) is { } code) return code;
        App.StartArgs = args;
        UvcRunner.Environment = new UvcEnvironment();
        try
        {
            return CrashLog.Run(() => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args));
        }
        catch (Exception e) when (StartCheck.MissingLibrary(e) is { } detail)
        {
            Console.Error.WriteLine(StartCheck.MissingLibraryMessage(Brand.Name, Brand.Cli, Loc.Ja, detail));
            return 1;
        }
        catch (Exception e) when (e.Message.Contains("XOpenDisplay", StringComparison.Ordinal))
        {
            // DISPLAY is set but names no screen that can be opened; CrashLog.Run lets this through.
            Console.Error.WriteLine(StartCheck.NoDisplay(Brand.Name, Brand.Cli, Loc.Ja));
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
